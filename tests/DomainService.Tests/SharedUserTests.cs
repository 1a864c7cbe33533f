using System;
using System.IO;
using System.Text.Json.Nodes;
using Telreria;
using Xunit;

namespace DomainService.Tests
{
    /// <summary>
    /// The scan of a shared account (shareduser NAME scan) against the stand-ins.
    /// </summary>
    public class SharedUserTests : CentralHostTestBase
    {
        public SharedUserTests()
        {
            // Technician 1 gets ReadLAPS and technician 2 readshareduser in place of their
            // previous groups, and technician 3 keeps no group.
            Where = new[] { "shareduser", "shared" };
            File.AppendAllText(program.AccountStore, "user\tscope=machine\tsAMAccountName=shared\tenabled=true\n");
            Tech(1)["ADGroups"] = new JsonArray("ReadLAPS");
            Tech(2)["ADGroups"] = new JsonArray("readshareduser");
        }

        private string RegistryKey(string path)
        {
            // The Mono registry file that holds the values of a key under Winlogon.
            return Path.Combine(program.Folder, "registry", "LocalMachine", "software", "microsoft", "windows nt", "currentversion", "winlogon", path, "values.xml");
        }

        private void SetWinlogon(string user)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(RegistryKey("")));
            // Turns on automatic logon for the given user, with the machine name as the domain.
            File.WriteAllText(RegistryKey(""), "<values>\n<value name=\"AutoAdminLogon\" type=\"string\">1</value>\n<value name=\"DefaultUserName\" type=\"string\">" + user +
                "</value>\n<value name=\"DefaultDomainName\" type=\"string\">" + Environment.MachineName + "</value>\n</values>\n");
        }

        private string WinApiState(string path)
        {
            path = Path.Combine(program.Folder, "winapi", path);
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }

        private string PasswordHash()
        {
            return program.Account("shared")["passwordSha256"];
        }

        [Fact]
        public void SharedPasswordGoesToEachReaderAndChangesWhenTheReadersChange()
        {
            SetWinlogon("shared");
            Directory.CreateDirectory(Path.Combine(program.Folder, "winapi", "services"));
            File.WriteAllText(Path.Combine(program.Folder, "winapi", "services", "SVC"), "");

            string scan = Scan("autologon", "servicename", "SVC", "hideonloginscreen");
            string password = PasswordAtHost(1);

            Assert.Equal(WordList.Hash(password), PasswordHash());
            // Both readers get the same password, each encrypted with their own key; technician 3
            // is in no reader group and gets no entry.
            Assert.Equal(password, PasswordAtHost(2));
            Assert.Null(AccountInfo(3));
            Assert.Equal(password, WinApiState("lsa/defaultpassword"));
            Assert.Contains("password=" + password, WinApiState("services/SVC"));
            // Mono cannot start a service, and the password change says so
            Assert.Contains("Error setting service password for (SVC)", scan);
            // hideonloginscreen lists the account under SpecialAccounts\UserList.
            Assert.Contains("name=\"shared\"", File.ReadAllText(RegistryKey("specialaccounts/userlist")));

            // A rescan with the same readers keeps the password.
            Scan();
            Assert.Equal(WordList.Hash(password), PasswordHash());

            // RemoveAt(1) removes technician 2, a reader, so the password changes and technician
            // 2's entry disappears; showonloginscreen removes the account from the list.
            techs.RemoveAt(1);
            Scan("showonloginscreen");
            Assert.NotEqual(WordList.Hash(password), PasswordHash());
            Assert.Equal(WordList.Hash(PasswordAtHost(1)), PasswordHash());
            Assert.Null(AccountInfo(2));
            Assert.DoesNotContain("shared", File.ReadAllText(RegistryKey("specialaccounts/userlist")));
        }

        [Fact]
        public void PasswordThatCouldNotBeSavedIsSetOnTheNextScan()
        {
            // A 20-character minimum makes setting the default-length password fail, and nothing
            // is sent to the host.
            File.AppendAllText(program.AccountStore, "policy\tminPasswordLength=20\n");
            Scan();
            Assert.Null(AccountInfo(1));

            // Removes the policy line so the next scan can set the password.
            File.WriteAllText(program.AccountStore, File.ReadAllText(program.AccountStore).Replace("policy\tminPasswordLength=20\n", ""));
            Scan();

            Assert.Equal(WordList.Hash(PasswordAtHost(1)), PasswordHash());
        }

        [Fact]
        public void ReadersNeedAReaderGroupAndAnEnabledStatus()
        {
            // Technician 4 has a reader group but an ended request, technician 2 is disabled, and
            // technician 3 has an open request but no reader group.
            AddTech(4, "dlee", "Dan", "Lee", "ReadLAPS");
            Tech(2)["Status"] = "disable";
            var open = new JsonObject { ["EnableCentralHostDateTime"] = DateTime.Now.AddHours(-1).ToString("s"), ["DisableCentralHostDateTime"] = DateTime.Now.AddHours(1).ToString("s") };
            var ended = new JsonObject { ["EnableCentralHostDateTime"] = DateTime.Now.AddHours(-2).ToString("s"), ["DisableCentralHostDateTime"] = DateTime.Now.AddHours(-1).ToString("s") };
            client["JITRequests"] = new JsonArray(Request("jdoe", open), Request("asmith", open), Request("bwong", open), Request("dlee", ended));

            Scan("jit");

            Assert.Equal("jit.enable", (string)AccountInfo(1)["Status"]);
            Assert.Equal(WordList.Hash(PasswordAtHost(1)), PasswordHash());
            Assert.Null(AccountInfo(2));
            Assert.Null(AccountInfo(3));
            Assert.Equal("jit.disable", (string)AccountInfo(4)["Status"]);
            Assert.Equal("", (string)AccountInfo(4)["EncryptedPassword"]);
        }

        private static JsonObject Request(string user, JsonObject times)
        {
            // Each request is a copy made through a JSON round trip, because a System.Text.Json
            // node cannot be added under two parents.
            var request = (JsonObject)JsonNode.Parse(times.ToJsonString());
            request["Username"] = user;
            return request;
        }

        [Fact]
        public void AutoLogonPasswordIsSetOnlyForTheAccountThatLogsOn()
        {
            SetWinlogon("someoneelse");

            string scan = Scan("autologon");

            // The Winlogon user is not the shared account, so no LSA default password is written,
            // but the host still receives the password.
            Assert.Contains("AutoLogon values don't match", scan);
            Assert.Null(WinApiState("lsa/defaultpassword"));
            Assert.NotNull(AccountInfo(1));
        }
    }
}
