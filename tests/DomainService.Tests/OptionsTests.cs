/*
 * Checks that options set on the command line are stored and listed by show, and that values
 * outside their rules are refused and not stored. Also checks that donotrun ends a scan before any
 * host is used, and the version and help commands.
 */
using Xunit;

namespace DomainService.Tests
{
    public class OptionsTests
    {
        [Fact]
        public void OptionsGivenOnTheCommandLineAreListedByShow()
        {
            using (var program = new ProgramRunner())
            {
                // The client guid is given with braces but listed without them, and HourToRun
                // takes a comma-separated list of hours.
                program.Run("clientguid", "{3f2504e0-4f89-11d3-9a0c-0305e82c3301}", "ou", "Techs", "passwordlength", "24", "hourtorun", "3,15");
                string show = program.Run("show");

                Assert.Contains("(ClientGuid, 3f2504e0-4f89-11d3-9a0c-0305e82c3301)", show);
                Assert.Contains("(OU, Techs)", show);
                Assert.Contains("(PasswordLength, 24)", show);
                Assert.Contains("(HourToRun, 3,15)", show);
                Assert.Contains("DomainPrivateKey is NOT set", show);
            }
        }

        /// <summary>
        /// Each row gives an option, a value just outside its rule, the expected message, and the
        /// name that must then be missing from show: 7 is below and 129 above the 8 to 128 length
        /// range, 24 is past hour 23, and a distinguished name is refused for OU.
        /// </summary>
        [Theory]
        [InlineData("passwordlength", "7", "outside acceptable range (8-128)", "PasswordLength")]
        [InlineData("passwordlength", "129", "outside acceptable range (8-128)", "PasswordLength")]
        [InlineData("hourtorun", "3,24", "outside acceptable range (0-23)", "HourToRun")]
        [InlineData("ou", "OU=Techs,DC=corp", "OU appears to be of the wrong format", "OU")]
        [InlineData("clientguid", "not-a-guid", "Bad {ClientGuid}", "ClientGuid")]
        public void OptionOutsideItsRulesIsRefusedAndNotStored(string option, string value, string message, string name)
        {
            using (var program = new ProgramRunner())
            {
                Assert.Contains(message, program.Run(option, value));
                Assert.DoesNotContain("(" + name + ",", program.Run("show"));
            }
        }

        [Fact]
        public void DoNotRunStopsTheScanAtOnce()
        {
            using (var program = new ProgramRunner())
            {
                program.Run("clientguid", "3f2504e0-4f89-11d3-9a0c-0305e82c3301", "donotrun");

                string scan = program.Run("scan");

                Assert.Contains("Not running", scan);
                // The absence of "using host" shows that the scan stopped before any host was
                // contacted.
                Assert.DoesNotContain("using host", scan);
            }
        }

        [Fact]
        public void VersionAndHelp()
        {
            using (var program = new ProgramRunner())
            {
                Assert.Equal(Telreria.Consts.Version, program.Run("version").Trim());
                Assert.Equal(Telreria.Consts.Version, program.Run("build_version").Trim());
                // help output includes the full path of the executable.
                Assert.Contains(ProgramRunner.ExePath, program.Run("help"));
            }
        }
    }
}
