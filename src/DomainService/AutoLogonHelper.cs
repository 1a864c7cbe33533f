using Microsoft.Win32;
using Telreria;

namespace DomainService
{
    /// <summary>
    /// The Winlogon auto-logon values; the password goes to the LSA secret "DefaultPassword".
    /// </summary>
    class AutoLogonHelper
    {
        private const string WinlogonKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon";

        private static string Read(string name)
        {
            return Registry.GetValue(WinlogonKey, name, "")?.ToString() ?? "";
        }

        public string AutoAdminLogon
        {
            get { return Read("AutoAdminLogon"); }
        }

        /// <summary>
        /// DOMAIN\user when DefaultDomainName is set, as SharedUser.AD_UserName is built.
        /// </summary>
        public string DefaultUsername
        {
            get
            {
                string domain = Read("DefaultDomainName");
                return (domain == "" ? "" : domain + "\\") + Read("DefaultUserName");
            }
        }

        public string DefaultPassword
        {
            set { new PrivateDataHelper() { PrivateDataName = "DefaultPassword" }.PrivateDataValue = value; }
        }
    }
}
