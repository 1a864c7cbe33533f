using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DomainService.Tests
{
    /// <summary>
    /// Starts the central host stand-in (stubs/CentralHost) on a free port of 127.0.0.1 with a data
    /// file written by the test; stops it when disposed.
    /// </summary>
    public class CentralHostRunner : IDisposable
    {
        public readonly string Address;
        public readonly string DataFile;
        public readonly string StateFile;
        private readonly Process process;

        public CentralHostRunner(string folder, JsonObject data)
        {
            DataFile = Path.Combine(folder, "host-data.json");
            StateFile = Path.Combine(folder, "host-state.json");
            WriteData(data);

            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Address = "http://127.0.0.1:" + port + "/";

            process = Process.Start(new ProcessStartInfo("dotnet", string.Format("\"{0}\" {1} \"{2}\" \"{3}\"", HostDll(), port, DataFile, StateFile))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            });
            string line = process.StandardOutput.ReadLine();
            if (line == null || !line.StartsWith("listening"))
                throw new Exception("central host stand-in did not start: " + line);
        }

        private static string HostDll()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up one parent at a time from the test binaries until a folder containing
            // "stubs" is found; TrimEnd is needed because GetDirectoryName of ".../bin/Debug/"
            // would return ".../bin/Debug" rather than ".../bin".
            while (!Directory.Exists(Path.Combine(folder, "stubs")))
                folder = Path.GetDirectoryName(folder.TrimEnd('/'));
            // When several builds of the DLL exist under bin, the one written most recently is
            // chosen.
            return Directory.GetFiles(Path.Combine(folder, "stubs", "CentralHost", "bin"), "CentralHostStandIn.dll", SearchOption.AllDirectories)
                .OrderByDescending(File.GetLastWriteTime).First();
        }

        public void WriteData(JsonObject data)
        {
            File.WriteAllText(DataFile, data.ToJsonString());
            // Dates the file one second ahead of the current time rather than leaving the time of
            // the write itself.
            File.SetLastWriteTime(DataFile, DateTime.Now.AddSeconds(1));
        }

        public JsonNode State()
        {
            return JsonNode.Parse(File.ReadAllText(StateFile));
        }

        public void Dispose()
        {
            // Kill throws InvalidOperationException when the process has already exited; that case
            // is ignored so the handle is still released.
            try { process.Kill(); } catch (InvalidOperationException) { }
            process.Dispose();
        }
    }
}
