using System.IO;
using Xunit;

namespace DomainService.Tests
{
    /// <summary>
    /// Instances, shared users and the domain keys, against the directory and LSA stand-ins.
    /// </summary>
    public class InstanceTests
    {
        private const string Guid1 = "11111111-2222-3333-4444-555555555555";
        private const string Guid2 = "66666666-2222-3333-4444-555555555555";

        private static string PrivateKey(ProgramRunner program, params string[] instance)
        {
            var args = new System.Collections.Generic.List<string>(instance) { "showdomainprivatekey" };
            string output = program.Run(args.ToArray());
            // Takes the text between the first and second "-----" markers: output containing
            // "-----K2-----" gives "K2", and a cleared key gives "".
            return output.Split(new[] { "-----" }, System.StringSplitOptions.None)[1].Trim();
        }

        [Fact]
        public void EachInstanceKeepsItsOwnDomainKey()
        {
            using (var program = new ProgramRunner())
            {
                // the key stays out of the logged command line whatever the option's letter case
                Assert.DoesNotContain("K1", program.Run("SetDomainPrivateKey", "K1"));
                // Instance X gets its own domain guid and key in a single run, next to the default
                // instance's key K1.
                program.Run("instance", "X", "domainguid", Guid2, "setdomainprivatekey", "K2");

                Assert.Equal("K1", PrivateKey(program));
                Assert.Equal("K2", PrivateKey(program, "instance", "X"));
                Assert.Contains("DomainPrivateKey is set", program.Run("show"));
                Assert.True(Directory.GetFiles(Path.Combine(program.Folder, "winapi"), "*", SearchOption.AllDirectories).Length >= 2);
            }
        }

        [Fact]
        public void SysprepClearsKeysAndDomainGuidsEverywhere()
        {
            using (var program = new ProgramRunner())
            {
                File.WriteAllText(program.AccountStore, "user\tscope=machine\tsAMAccountName=shared\tenabled=true\n");
                program.Run("domainguid", Guid1, "setdomainprivatekey", "K1");
                program.Run("instance", "X", "domainguid", Guid2, "setdomainprivatekey", "K2");
                // A third key, K3, is stored for the shared user, so sysprep must clear the
                // default instance, an instance and a shared user.
                program.Run("shareduser", "shared", "domainguid", Guid2, "setdomainprivatekey", "K3");

                string sysprep = program.Run("sysprep");
                string show = program.Run("show");

                Assert.Contains("sysprep for SharedUser: shared", sysprep);
                Assert.DoesNotContain("DomainGuid", show);
                Assert.DoesNotContain("ExistanceConfirmed", show);
                Assert.DoesNotContain("DomainPrivateKey is set", show);
                // sysprep keeps the shared user's user name while clearing its guid, confirmation
                // and key.
                Assert.Contains("(UserName, shared)", show);
                Assert.Equal("", PrivateKey(program, "instance", "X"));
            }
        }

        [Fact]
        public void ResetAllClearsEverythingOnlyWhenAnsweredYes()
        {
            using (var program = new ProgramRunner())
            {
                program.Run("clientguid", Guid1, "setdomainprivatekey", "K1");
                program.Run("instance", "X", "ou", "Techs");

                // Any answer other than y leaves the client guid and the key in place.
                program.RunWithInput("n\n", "reset_all");
                Assert.Contains("(ClientGuid, " + Guid1 + ")", program.Run("show"));
                Assert.Equal("K1", PrivateKey(program));

                program.RunWithInput("y\n", "reset_all");
                string show = program.Run("show");
                Assert.DoesNotContain("ClientGuid", show);
                // The instance was created as "X" but show lists it in lower case.
                Assert.DoesNotContain("Instance: x", show);
                Assert.Equal("", PrivateKey(program));
            }
        }

        [Fact]
        public void SharedUserMustExistInTheDirectory()
        {
            using (var program = new ProgramRunner())
            {
                File.WriteAllText(program.AccountStore, "user\tscope=machine\tsAMAccountName=shared\tenabled=true\n");

                // The account store lists only "shared", so the second name fails the lookup.
                Assert.Contains("Found user (shared)", program.Run("shareduser", "shared"));
                Assert.Contains("User (missing) does not exist", program.Run("shareduser", "missing"));
                string show = program.Run("show");
                Assert.Contains("(ExistanceConfirmed, Yes)", show);
                // The missing user is still listed in show with its options, even though its
                // existence was not confirmed.
                Assert.Contains("Options for SharedUser: missing", show);
            }
        }

        [Fact]
        public void RemovedInstancesAndSharedUsersLeaveShow()
        {
            using (var program = new ProgramRunner())
            {
                program.Run("instance", "X", "ou", "Techs");
                program.Run("shareduser", "shared");
                Assert.Contains("Instance: x", program.Run("show"));

                // Both removals are given in one run.
                program.Run("removeinstance", "X", "removeshareduser", "shared");

                string show = program.Run("show");
                Assert.DoesNotContain("Instance: x", show);
                Assert.DoesNotContain("SharedUser: shared", show);
            }
        }
    }
}
