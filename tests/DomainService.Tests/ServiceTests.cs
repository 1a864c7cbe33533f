using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace DomainService.Tests
{
    public class ServiceTests : CentralHostTestBase
    {
        [Fact]
        public void CmdlineScansEachInstanceInItsOwnProcessUntilAKeyIsPressed()
        {
            File.AppendAllText(program.AccountStore, "user\tscope=machine\tsAMAccountName=shared\tenabled=true\n");
            host = new CentralHostRunner(program.Folder, data);
            // Each "host" option applies to the scope selected before it: first the default
            // instance, then shared user "shared", then instance x.
            program.Run("clientguid", ClientGuid, "host", host.Address, "shareduser", "shared", "host", host.Address, "instance", "x", "host", host.Address);

            // script gives the program a terminal, where Console.ReadKey waits for a key.
            var service = program.Start("script", "-qfec \"mono '" + ProgramRunner.ExePath + "' cmdline\" /dev/null");
            var output = new StringBuilder();
            // The reader runs on a task so the wait below can give up after four minutes; it
            // returns true only once the instance scan's final line is seen.
            var cycle = Task.Run(() =>
            {
                string line;
                while ((line = service.StandardOutput.ReadLine()) != null)
                {
                    output.AppendLine(line);
                    if (line.Contains("Done with scan ds x"))
                        return true;
                }
                return false;
            });
            // The output collected so far is used as the failure message.
            Assert.True(cycle.Wait(TimeSpan.FromMinutes(4)) && cycle.Result, output.ToString());

            // Writing "q" to the terminal is the key press that ends the loop.
            service.StandardInput.Write("q");
            service.StandardInput.Flush();
            Assert.True(service.WaitForExit(60000));
            output.Append(service.StandardOutput.ReadToEnd());

            string log = output.ToString();
            // "Done with scan" followed directly by a newline marks the default instance's scan
            // and does not match "Done with scan su shared". The instance is located by its
            // starting line.
            int main = log.IndexOf("Done with scan" + Environment.NewLine), shared = log.IndexOf("Done with scan su shared"), instance = log.IndexOf("Starting scan ds x");
            // A missing line gives IndexOf -1, which also fails the ordering check.
            Assert.True(0 <= main && main < shared && shared < instance, log);
            Assert.Contains("Service Stopped", log);
            Assert.NotNull(program.Account("jdoe.msp"));
            Assert.NotNull(program.Account("x.jdoe.msp"));
            Assert.NotNull(AccountInfo(1));
        }
    }
}
