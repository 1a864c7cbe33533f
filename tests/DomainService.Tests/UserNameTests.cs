/*
 * Checks how User builds the account name, display name and description from a technician record,
 * stored format strings and static User settings. Because User reads shared static state, the
 * constructor resets the data store and these settings before each test, and Dispose clears them
 * afterwards. The static constructor points the registry path variable at a fresh temp folder for
 * each run.
 */
using System;
using System.IO;
using Telreria;
using Xunit;

namespace DomainService.Tests
{
    /// <summary>
    /// The account names that User builds from a technician and the name format options.
    /// </summary>
    public class UserNameTests : IDisposable
    {
        static UserNameTests()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "ds-test-names-" + Guid.NewGuid().ToString("N")));
        }

        public UserNameTests()
        {
            LocalDataStore.ResetBaseCategory();
            // These settings make a machine account on PC1, and the default test expects no
            // @domain suffix for it.
            User.AD_Domain_cached = true;
            User.AD_MachineAccount = true;
            User.AD_Domain = "PC1";
            User.ForceShortNames = false;
        }

        public void Dispose()
        {
            // Clears stored values and restores ForceShortNames, which is static and is set to
            // true by one test.
            LocalDataStore.RemoveCategoryValues("");
            User.ForceShortNames = false;
        }

        private static User NewUser(string name, string first = "John", string last = "Smith")
        {
            // UserNameAddon "msp" supplies the {company} part of every expected name.
            return new User(new RESTData.Tech() { Name = name, FirstName = first, LastName = last, UserNameAddon = "msp", Status = Consts.TechStatus.active });
        }

        [Fact]
        public void DefaultFormatIsUserDotCompany()
        {
            var user = NewUser("jsmith");

            Assert.Equal("jsmith.msp", user.AD_UserName);
            Assert.Equal("John Smith", user.AD_DisplayName);
            Assert.Equal("Technician account for support from msp.", user.AD_AccountDescription);
        }

        [Fact]
        public void InitialsAndBlankFormats()
        {
            LocalDataStore.SetStringValue("UserName", "{firstinitial}{last}.{company}");
            LocalDataStore.SetStringValue("DisplayName", "{blank}");

            var user = NewUser("jsmith");
            var nameless = NewUser("nofirst", "", "Doe");

            Assert.Equal("JSmith.msp", user.AD_UserName);
            Assert.Equal("", user.AD_DisplayName);
            // An empty first name makes {firstinitial} add nothing, so the name is "Doe.msp" and
            // the user is flagged as built with a missing part.
            Assert.Equal("Doe.msp", nameless.AD_UserName);
            Assert.True(nameless.AD_UserName_BuiltWithNull);
        }

        [Fact]
        public void LongNamesAreCutToTwentyCharactersOnlyWhenShortNamesAreForced()
        {
            // This user is built before ForceShortNames is set, so it keeps the full name, and its
            // short name is the first 20 characters. The next user is built after and uses that
            // cut as its account name.
            var longName = NewUser("averyveryverylongtechnician");
            User.ForceShortNames = true;
            var forced = NewUser("averyveryverylongtechnician");

            Assert.Equal("averyveryverylongtechnician.msp", longName.AD_UserName);
            Assert.Equal("averyveryverylongtec", longName.AD_ShortUserName);
            Assert.Equal("averyveryverylongtec", forced.AD_UserName);
        }

        [Fact]
        public void DomainAccountsCarryTheDomain()
        {
            User.AD_MachineAccount = false;
            User.AD_Domain = "corp.example";

            // A non-machine account appends "@" and the domain to the default name.
            Assert.Equal("jsmith.msp@corp.example", NewUser("jsmith").AD_UserName);
        }
    }
}
