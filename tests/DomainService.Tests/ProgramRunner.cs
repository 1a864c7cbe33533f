using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace DomainService.Tests
{
    /// <summary>
    /// Runs the built DomainService.exe under Mono as a user would, with its own registry and
    /// stand-in state in a temporary folder.
    /// </summary>
    public class ProgramRunner : IDisposable
    {
        public static readonly string ExePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DomainService.exe");
        /// <summary>
        /// "N" formats the guid as 32 hex digits with no hyphens, so each runner gets a unique
        /// folder name.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "ds-test-" + Guid.NewGuid().ToString("N"));
        public readonly Dictionary<string, string> Environment = new Dictionary<string, string>();

        public string AccountStore
        {
            get { return Path.Combine(Folder, "accounts.txt"); }
        }

        public ProgramRunner()
        {
            Directory.CreateDirectory(Folder);
            Environment["MONO_REGISTRY_PATH"] = Path.Combine(Folder, "registry");
            Environment["DS_ACCOUNT_STORE"] = AccountStore;
            Environment["DS_WINAPI_STATE"] = Path.Combine(Folder, "winapi");
        }

        public Process Start(string fileName, string arguments)
        {
            var psi = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
            };
            // These entries are added to the inherited environment and replace any inherited
            // values with the same names.
            foreach (var pair in Environment)
                psi.EnvironmentVariables[pair.Key] = pair.Value;
            return Process.Start(psi);
        }

        public string RunWithInput(string input, params string[] args)
        {
            // Each argument is wrapped in double quotes, so a value with spaces stays one
            // argument.
            using (var process = Start(ExePath, string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\""))))
            {
                // Standard error is drained in the background while standard output is read to its
                // end, so a full error pipe cannot block the child.
                var error = process.StandardError.ReadToEndAsync();
                if (input != null)
                    process.StandardInput.Write(input);
                // Standard input is closed even when there is no input, so a prompt gets end of
                // input instead of waiting.
                process.StandardInput.Close();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Standard error is appended after standard output, so assertions see messages
                // from both.
                return output + error.Result;
            }
        }

        public string Run(params string[] args)
        {
            return RunWithInput(null, args);
        }

        /// <summary>
        /// The attributes of an account in the directory stand-in's store, null when absent.
        /// </summary>
        public Dictionary<string, string> Account(string samName)
        {
            // With no store file there are no lines, and the result is null.
            foreach (string line in File.Exists(AccountStore) ? File.ReadAllLines(AccountStore) : new string[0])
            {
                var fields = new Dictionary<string, string>();
                foreach (string field in line.Split('\t'))
                    if (field.Contains("="))
                        fields[field.Substring(0, field.IndexOf('=')).Replace(":int", "")] = field.Substring(field.IndexOf('=') + 1);
                // Only "user" records match, and sAMAccountName is compared ignoring case.
                if (line.StartsWith("user\t") && string.Equals(fields["sAMAccountName"], samName, StringComparison.OrdinalIgnoreCase))
                    return fields;
            }
            return null;
        }

        public void Dispose()
        {
            // IOException is ignored, so a folder that cannot be deleted does not fail the test.
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
