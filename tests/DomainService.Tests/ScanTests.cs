using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using Telreria;
using Xunit;

namespace DomainService.Tests
{
    /// <summary>
    /// One scan of the default instance (technician accounts) against the central host, directory
    /// and Windows API stand-ins.
    /// </summary>
    public class ScanTests : CentralHostTestBase
    {
        [Fact]
        public void ScanCreatesAccountsAndSendsEachPasswordEncryptedForItsTechnician()
        {
            Scan("passwordlength", "24");

            // An account name is the technician's Name plus "." plus UserNameAddon, for example
            // "asmith" + "msp" gives "asmith.msp".
            foreach (var (id, sam) in new[] { (1, "jdoe.msp"), (2, "asmith.msp"), (3, "bwong.msp") })
            {
                var account = program.Account(sam);
                Assert.Equal("true", account["enabled"]);
                Assert.Equal(WordList.Hash(PasswordAtHost(id)), account["passwordSha256"]);
                Assert.Equal("enable", (string)AccountInfo(id)["Status"]);
            }
            Assert.Equal(24, PasswordAtHost(1).Length);
            // Technician 1's Administrators group shows in the store as a member field.
            Assert.Contains("member=jdoe.msp", File.ReadAllText(program.AccountStore));
            string show = program.Run("show");
            Assert.Contains("(DomainGuid, ", show);
            Assert.Contains("DomainPrivateKey is set", show);
        }

        [Fact]
        public void AccountsOfTechniciansRemovedOrDisabledAreDisabledAndGroupsFollowTheHost()
        {
            Scan();
            string removedHash = program.Account("bwong.msp")["passwordSha256"];
            // RemoveAt(2) drops technician 3; Tech(2) is still at index 1 and is technician 2.
            techs.RemoveAt(2);
            Tech(2)["Status"] = "disable";
            Tech(1)["ADGroups"] = new JsonArray();

            Scan("force");

            Assert.Equal("true", program.Account("jdoe.msp")["enabled"]);
            Assert.DoesNotContain("member=jdoe.msp", File.ReadAllText(program.AccountStore));
            Assert.Equal("false", program.Account("asmith.msp")["enabled"]);
            Assert.Equal("disable", (string)AccountInfo(2)["Status"]);
            Assert.Equal("false", program.Account("bwong.msp")["enabled"]);
            // The removed technician's account is disabled and also gets a new password.
            Assert.NotEqual(removedHash, program.Account("bwong.msp")["passwordSha256"]);
        }

        [Fact]
        public void TechniciansWhoseNamesClashAreRefused()
        {
            // Technician 3 now has the same first name as technician 1, so the pattern below gives
            // both the same account name.
            Tech(3)["FirstName"] = "John";

            Scan("username", "{first}.{company}");

            Assert.Null(program.Account("John.msp"));
            Assert.NotNull(program.Account("Anna.msp"));
            Assert.Contains("non-unique", host.State().ToJsonString());
        }

        [Fact]
        public void JustInTimeEnablesOnlyTechniciansWithAnActiveRequest()
        {
            // Technician 1's request window started an hour ago and ends in an hour; technician
            // 2's ended an hour ago. "s" is the sortable date-time format with no zone.
            client["JITRequests"] = new JsonArray
            {
                new JsonObject { ["Username"] = "jdoe", ["EnableCentralHostDateTime"] = DateTime.Now.AddHours(-1).ToString("s"), ["DisableCentralHostDateTime"] = DateTime.Now.AddHours(1).ToString("s") },
                new JsonObject { ["Username"] = "asmith", ["EnableCentralHostDateTime"] = DateTime.Now.AddHours(-2).ToString("s"), ["DisableCentralHostDateTime"] = DateTime.Now.AddHours(-1).ToString("s") }
            };

            Scan("jit");

            Assert.Equal("true", program.Account("jdoe.msp")["enabled"]);
            Assert.Equal("jit.enable", (string)AccountInfo(1)["Status"]);
            // No account is created for the ended request, and the host receives an empty password
            // for it.
            Assert.Null(program.Account("asmith.msp"));
            Assert.Equal("jit.disable", (string)AccountInfo(2)["Status"]);
            Assert.Equal("", (string)AccountInfo(2)["EncryptedPassword"]);
        }

        [Fact]
        public void PasswordsRotateOnlyInTheHourToRun()
        {
            int hour = DateTime.Now.Hour;
            Scan("usewordlistpassword");
            string first = PasswordAtHost(1);

            // (hour + 1) % 24 is never the current hour, for example 23 becomes 0, so with
            // runinwindow this scan must keep the password.
            Scan("runinwindow", "hourtorun", ((hour + 1) % 24).ToString(), "resetlastchecked");
            string outside = PasswordAtHost(1);
            Scan("hourtorun", hour.ToString(), "resetlastchecked");

            // The word-list password contains "-" and has at least 16 characters.
            Assert.Contains("-", first);
            Assert.True(first.Length >= 16);
            Assert.Equal(first, outside);
            Assert.NotEqual(first, PasswordAtHost(1));
            Assert.Equal(WordList.Hash(PasswordAtHost(1)), program.Account("jdoe.msp")["passwordSha256"]);
        }

        [Fact]
        public void UnreachableHostGivesEmptyAnswersAfterTheSkippedCalls()
        {
            // Port 1 on the loopback address is not expected to answer; the client starts already
            // marked as disconnected.
            var client = new RESTClient("http://127.0.0.1:1/", 2, true) { connected = false, connection_skip_count = 200 };

            Assert.Equal("", client.Get("/management/time"));
            Assert.False(client.connected);
        }

        [Fact]
        public void InstanceScanRegistersItsOwnDomainWithInstanceUserNames()
        {
            Where = new[] { "instance", "X" };

            Scan();

            // In instance X each account name gets the prefix "X.", and the default instance's
            // account is not created.
            Assert.Equal("true", program.Account("X.jdoe.msp")["enabled"]);
            Assert.Equal(WordList.Hash(PasswordAtHost(1)), program.Account("X.jdoe.msp")["passwordSha256"]);
            Assert.Null(program.Account("jdoe.msp"));
            foreach (var domain in host.State()["Domains"].AsObject())
                Assert.EndsWith("\\X", (string)domain.Value["Info"]["Name"]);
        }
    }
}
