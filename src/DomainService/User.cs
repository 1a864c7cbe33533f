using System;
using System.Collections.Generic;
using System.Linq;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Security.Principal;
using Microsoft.Win32;
using System.Net.NetworkInformation;
using System.Management;
using System.IO;
using System.Web;
using Telreria;
using static Telreria.RESTData;
#if NETFRAMEWORK
using Microsoft.Win32.TaskScheduler;
using System.Security;
using System.Runtime.InteropServices;
using static Telreria.Consts;
#endif
namespace DomainService
{
    class User
    {
        public static bool AD_Domain_cached = false;
        public static bool AD_MachineAccount = false;
        public static bool AD_DomainAccount
        {
            get => !AD_MachineAccount;
            set => AD_MachineAccount = !value;
        }

        public static bool ForceShortNames = false;
        public static bool JustInTime = false;
        public static bool OnlyShowLoginErrorOnce = true;


        public static void SetupStaticValues()
        {
            if (AD_Domain_cached)
            {
                return;
            }
            AD_RealDomain = AD_Domain = IPGlobalProperties.GetIPGlobalProperties().DomainName;
            Log("Found AD_Domain: ("+(AD_Domain == null ? "null" : AD_Domain)+")", BasicLogger.LogLevels.Trace);

            if (AD_Domain == null || AD_Domain == "")
            {
                Log("Unable to get domain name, making local account (" + Environment.MachineName + ")", BasicLogger.LogLevels.Trace);
                AD_Domain = Environment.MachineName;
                AD_MachineAccount = true;
            }

            bool is_dc = false;
            #region Check for DC
            try
            {
                var server = NetServerGetInfoPinvoke.NetServerGetInfo<NetServerGetInfoPinvoke.SERVER_INFO_101>();
                if((server.Type & NetServerGetInfoPinvoke.ServerType.SV_TYPE_DOMAIN_CTRL) > 0)
                {
                    Log("Running on Domain Controller.", BasicLogger.LogLevels.Trace);
                    AD_MachineAccount = false;
                    is_dc = true;
                }else if((server.Type & NetServerGetInfoPinvoke.ServerType.SV_TYPE_DOMAIN_BAKCTRL) > 0)
                {
                    Log("Running on Backup Domain Controller.", BasicLogger.LogLevels.Trace);
                    AD_MachineAccount = false;
                    is_dc = true;
                }
                else
                {
                    Log("Not running on Domain Controller. (" + Environment.MachineName + ")", BasicLogger.LogLevels.Trace);
                    AD_Domain = Environment.MachineName;
                    AD_MachineAccount = true;
                }


            }
            catch (Exception err)
            {

                Log(System.String.Format("Cannot check for DomainController status {0}", err), BasicLogger.LogLevels.Error);
                //  Assume it is not a DC and keep going
            }
            if(is_dc && (AD_RealDomain == null || AD_RealDomain == ""))
            { 
                Log($"FATAL: this appears to be a domain controller and we can't get the domain name", BasicLogger.LogLevels.Fatal);
                Environment.Exit(-1);
                return;
            }
            #endregion
            #region PC AD_Domain setting
            var lds_domain = LocalDataStore.GetStringValue("Domain");
            if (lds_domain != null && lds_domain != "")
            {
                Log("Forcing domain name to (" + lds_domain + ")", BasicLogger.LogLevels.Trace);
                AD_Domain = lds_domain;
            }
            var ldsb_forceShortNames = LocalDataStore.GetStringValue("ForceShortNames");
            if (ldsb_forceShortNames != null && ldsb_forceShortNames == "1")
            {
                ForceShortNames = true;
            }
            #endregion
            #region Justintime domain setting
            var lds_jit = LocalDataStore.GetStringValue("JustInTime");
            if(lds_jit == "1")
            {
                Log("Using JustInTime", BasicLogger.LogLevels.Trace);
                JustInTime = true;
            }else if (lds_jit == "0")
            {
                Log("Using Managed (Not JustInTime)", BasicLogger.LogLevels.Trace);
                JustInTime = false;
            }
            #endregion
            AD_Domain_cached = true;
        }


        public List<string> groups = new List<string>();
        public User(Tech tech)
        {
            SetupStaticValues();

            user_name = tech.Name;
            first_name = tech.FirstName ?? "";
            last_name = tech.LastName ?? "";
            company_name = tech.UserNameAddon;
            PublicKey = tech.PublicKey;
            active = tech.Status == Telreria.Consts.TechStatus.active || tech.Status == Telreria.Consts.AccountStatus.jit_enable;
            TechId = tech.TechId;
            email = tech.Email;
            phone = tech.Phone;
            jit = tech.Status == Telreria.Consts.AccountStatus.jit_enable || tech.Status == Telreria.Consts.AccountStatus.jit_disable;

            forcepasswordrotation = tech.ForcePasswordRotation;

            AD_ShortUserName = ActiveDirectoryUtility.MakeSAMAccountName(ActiveDirectoryUtility.SanitizeForActiveDirectoryName(BuildString("UserName"))); 
            if (ForceShortNames)
            {
                AD_UserName = AD_ShortUserName;
            }
            else if(AD_DomainAccount)
                AD_UserName = ActiveDirectoryUtility.SanitizeForActiveDirectoryName(BuildString("UserName", out AD_UserName_BuiltWithNull)) + "@" + AD_Domain;
            else
                AD_UserName = ActiveDirectoryUtility.SanitizeForActiveDirectoryName(BuildString("UserName", out AD_UserName_BuiltWithNull));

            AD_DisplayName = BuildString("DisplayName");
            AD_AccountDescription = BuildString("AccountDescription");
            AD_Phone = BuildString("Phone");
            AD_Email = BuildString("Email");
            AD_Company = BuildString("Company");
            if(!int.TryParse(BuildString("msDSSupportedEncryptionTypes"), out AD_msDSSupportedEncryptionTypes))
            {
                AD_msDSSupportedEncryptionTypes = -1;
            }

            groups.AddRange(tech.ADGroups);

            AD_PreviousUserName = LocalDataStore.GetStringValue("tech", user_name, false);
            if (AD_PreviousUserName == "")
            {
                string prevOlderUsername = user_name + "." + company_name;
                AD_PreviousUserName = LocalDataStore.GetStringValue("tech", prevOlderUsername, false);
                
                if (DateTime.TryParse(AD_PreviousUserName, out _))
                {
                    OlderDSDataStoreFound = true;
                    AD_PreviousUserName = ActiveDirectoryUtility.MakeSAMAccountName (prevOlderUsername);
                }
            }

            if (AD_MachineAccount)
            {
                if (AD_PreviousUserName.Contains("@"))
                {
                    AD_PreviousUserName = AD_PreviousUserName.Substring(0, AD_PreviousUserName.IndexOf("@"));
                }
                AD_PreviousUserName = ActiveDirectoryUtility.MakeSAMAccountName(AD_PreviousUserName);
            }

            var previousName = AD_PreviousUserName;
            var currentName = AD_UserName;
            if (previousName.Contains("@"))
            {
                previousName = previousName.Substring(0, previousName.IndexOf("@"));
            }
            if (currentName.Contains("@"))
            {
                currentName = currentName.Substring(0, currentName.IndexOf("@"));
            }

            UsernameChange = UsernameChange || (ActiveDirectoryUtility.MakeSAMAccountName(previousName) != ActiveDirectoryUtility.MakeSAMAccountName(currentName));
        }


        public string BuildString(string which)
        {
            return BuildString(which, out _);
        }
        public string BuildString(string which, out bool used_null)
        {
            used_null = false;

            var format = LocalDataStore.GetStringValue(which);

            if(format == "")
            {
                if (which == "DisplayName")
                {
                    if (first_name != "" && last_name != "")
                    {
                        format = "{first} {last}";
                    }
                    else
                    {
                        format = "{user}.{company}";
                    }
                }
                else if (which == "AccountDescription")
                {
                    format = "Technician account for support from {company}.";
                }
                else if (which == "UserName")
                {
                    format = "{user}.{company}";
                }
                else if (which == "Company")
                {
                    format = "{company}";
                }
            }
            if(format == "{blank}")
            {
                return "";
            }


            format = VerifyAndReplaceValue(format, "{company}", company_name, ref used_null);
            format = VerifyAndReplaceValue(format, "{user}", user_name, ref used_null);
            format = VerifyAndReplaceValue(format, "{first}", first_name, ref used_null);
            format = VerifyAndReplaceValue(format, "{last}", last_name, ref used_null);
            format = VerifyAndReplaceValue(format, "{phone}", phone, ref used_null);
            format = VerifyAndReplaceValue(format, "{email}", email, ref used_null);
            var empty = false;
            format = VerifyAndReplaceValue(format, "{blank}", "", ref empty);
            if (first_name != null && first_name.Length > 0)
            {
                format = VerifyAndReplaceValue(format, "{firstinitial}", first_name.Substring(0, 1), ref used_null);
            }
            else
            {
                format = VerifyAndReplaceValue(format, "{firstinitial}", "", ref used_null);
            }
            if (last_name != null && last_name.Length > 0)
            {
                format = VerifyAndReplaceValue(format, "{lastinitial}", last_name.Substring(0, 1), ref used_null);
            }
            else
            {
                format = VerifyAndReplaceValue(format, "{lastinitial}", "", ref used_null);
            }
            return format;
        }
        public string VerifyAndReplaceValue(string target, string toreplace, string replacement, ref bool used_null)
        {
            if(!target.Contains(toreplace))
            {
                return target;
            }
            if(target.Contains(toreplace))
            {
                if(replacement == null || replacement == "")
                {
                    used_null = true;
                }
            }
            return target.Replace(toreplace, replacement);
        }


        public string user_name;
        public string first_name;
        public string last_name;
        public string company_name;
        public PasswordGenerator pg;
        public bool update;
        public bool active;
        public bool jit;
        public string email;
        public string phone;

        public string AD_PreviousUserName;
        public string AD_Password;
        public string AD_UserName;
        public bool AD_UserName_BuiltWithNull;
        public string AD_ShortUserName;
        public string AD_DisplayName;
        public string AD_AccountDescription;
        public string AD_OU;
        public string AD_Company;
        public string AD_Phone;
        public string AD_Email;
        public int AD_msDSSupportedEncryptionTypes = -1;
        public static string AD_Domain;
        public static string AD_RealDomain;

        public int TechId;
        public ActiveDirectoryHelper adh;
        public string PublicKey;
        public bool ErrorCreatingOrUpdating = false;
        public bool OlderDSDataStoreFound = false;
        public bool UsernameChange;

        public bool forcepasswordrotation;

        private UserPrincipal FindUserPrincipal(PrincipalContext pc, bool create = true, BasicLogger.LogLevels level = BasicLogger.LogLevels.Trace)
        {
            UserPrincipal up_User = null;
            if (AD_PreviousUserName != "")
            {
                try
                {
                    Log("Looking for previous name " + AD_PreviousUserName, level);
                    up_User = UserPrincipal.FindByIdentity(pc, AD_PreviousUserName);
                }
                catch (MultipleMatchesException err)
                {
                    Log("Error looking for user by previous name MultipleMatchesException (" + AD_PreviousUserName + "): " + err.Message, BasicLogger.LogLevels.Error);
                    throw err;
                }
                catch (Exception err)
                {
                    Log("Error looking for user by previous name (" + AD_PreviousUserName + "): " + err.Message, BasicLogger.LogLevels.Error);
                }
                if (up_User == null)
                {
                    try
                    {
                        string previousName = AD_PreviousUserName;
                        if (previousName.Contains("@"))
                        {
                            previousName = previousName.Substring(0, previousName.IndexOf("@"));
                        }
                        previousName = ActiveDirectoryUtility.SanitizeForActiveDirectoryName(previousName);
                        var name = ActiveDirectoryUtility.MakeSAMAccountName(previousName);
                        Log("Looking for shortened previous name " + name, level);
                        up_User = UserPrincipal.FindByIdentity(pc, name);
                        if(up_User != null)
                        {
                            Log("Found shortened previous name", level);
                        }
                    }
                    catch (MultipleMatchesException err)
                    {
                        Log("Error looking for user by shortened previous name MultipleMatchesException (" + AD_PreviousUserName + "): " + err.Message, BasicLogger.LogLevels.Error);
                        throw err;
                    }
                    catch (Exception err)
                    {
                        Log("Error looking for user by shortened previous name (" + AD_PreviousUserName + "): " + err.Message, BasicLogger.LogLevels.Error);
                    }
                }
            }

            if (up_User == null)
            {
                try
                {
                    Log("Looking for fullname " + AD_UserName, level);
                    up_User = UserPrincipal.FindByIdentity(pc, AD_UserName);
                    if (up_User != null)
                    {
                        Log("Found fullname", level);
                    }
                }
                catch (MultipleMatchesException err)
                {
                    Log("Error looking for user by fullname MultipleMatchesException (" + AD_PreviousUserName + "): " + err.Message, BasicLogger.LogLevels.Error);
                    throw err;
                }
                catch (Exception err)
                {
                    Log("Error looking for user by fullname (" + AD_PreviousUserName + "): " + err.Message, BasicLogger.LogLevels.Error);
                }
            }
            if (up_User == null)
            {
                try
                {
                    Log("Looking for shortname " + AD_ShortUserName, level);
                    up_User = UserPrincipal.FindByIdentity(pc, AD_ShortUserName);
                    if (up_User != null)
                    {
                        Log("Found shortname", level);
                    }
                }
                catch (MultipleMatchesException err)
                {
                    Log("Error looking for user by shortname MultipleMatchesException (" + AD_PreviousUserName + "): " + err.Message, BasicLogger.LogLevels.Error);
                    throw err;
                }
                catch (Exception err)
                {
                    Log("Error looking for user by shortname (" + AD_PreviousUserName + "): " + err.Message, BasicLogger.LogLevels.Error);
                }
            }

            if (up_User == null && AD_PreviousUserName != "" && (AD_MachineAccount ? AD_ShortUserName : AD_UserName) != "")
            {
                if (create)
                {
                    Log("Creating missing user for " + user_name + " because user not found", level);
                    update = true;
                    up_User = new UserPrincipal(pc);
                }
            }
            if (up_User == null && AD_PreviousUserName == "" && (AD_MachineAccount ? AD_ShortUserName : AD_UserName) != "")
            {
                if (create)
                {
                    Log("Creating user for " + user_name + " because they are new", level);
                    update = true;
                    up_User = new UserPrincipal(pc);
                }
            }
            return up_User;
        }
        public bool DeactivateJITUser(Telreria.Shared.REST.CentralHost centralHost)
        {

            using (PrincipalContext pc = new PrincipalContext(AD_MachineAccount ? ContextType.Machine : ContextType.Domain))
            {
                UserPrincipal userPrincipal = FindUserPrincipal(pc, false, BasicLogger.LogLevels.Verbose);
                if (userPrincipal == null)
                {
                    // User didn't exist, it has been already been deactivated or removed out of band
                    update = true;
                }
                else if (userPrincipal.Enabled != null)
                {
                    if (userPrincipal.Enabled.Value != active)
                    {
                        Log($"Updating account because of enable/active mismatch : {userPrincipal.Enabled} / {active}", BasicLogger.LogLevels.Trace);
                        update = true;
                    }
                }
                userPrincipal?.Dispose();
                if (update)
                {
                    Log("Working on deactivate JIT user " + user_name + " " + (AD_PreviousUserName != "" ? ("who was " + AD_PreviousUserName) : ""), BasicLogger.LogLevels.Trace);
                    
                    adh.DeactivateUserAccount(AD_PreviousUserName, pg);
                    var rsa = new RSA()
                    {
                        PublicKey = PublicKey
                    };
                    var encryptedAD_UserName = rsa.EncryptS(AD_UserName);
                    var ai = new AccountInfo()
                    {
                        TechId = TechId,
                        TechName = user_name,
                        DomainGuid = centralHost.DomainGuid,
                        EncryptedPassword = "",
                        EncryptedUserName = encryptedAD_UserName,
                        DomainName = AD_Domain,
                        Status = Telreria.Consts.AccountStatus.jit_disable,
                        Error = false
                    };
                    centralHost.tech.SaveAccountInfo(ai);
                }
            }
            return true;

        }

        public bool DeactivateUser(Telreria.Shared.REST.CentralHost centralHost)
        {
            
            using (PrincipalContext pc = new PrincipalContext(AD_MachineAccount ? ContextType.Machine : ContextType.Domain))
            {
                UserPrincipal userPrincipal = FindUserPrincipal(pc, false, BasicLogger.LogLevels.Verbose);
                if (userPrincipal == null)
                {
                    return true;
                }
                else if (userPrincipal.Enabled != null)
                {
                    if (userPrincipal.Enabled.Value != active)
                    {
                        Log($"Updating account because of enable/active mismatch : {userPrincipal.Enabled} / {active}", BasicLogger.LogLevels.Trace);
                        update = true;
                    }
                }
                userPrincipal?.Dispose();
                if (update)
                {
                    Log("Working on deactivate user " + user_name + " " + (AD_PreviousUserName != "" ? ("who was " + AD_PreviousUserName) : ""), BasicLogger.LogLevels.Trace);
                    adh.DeactivateUserAccount(AD_PreviousUserName, pg);
                    var ai = new AccountInfo()
                    {
                        TechId = TechId,
                        TechName = user_name,
                        DomainGuid = centralHost.DomainGuid,
                        EncryptedPassword = "",
                        EncryptedUserName= "",
                        DomainName = AD_Domain,
                        Status = Telreria.Consts.AccountStatus.disable,
                        Error = false
                    };
                    centralHost.tech.SaveAccountInfo(ai);
                }
            }
            return true;

        }
        public void VerifyActiveVsEnable()
        {//this function is designed to fix an error in the client data set.
            try
            {
                using (PrincipalContext pc = new PrincipalContext(AD_MachineAccount ? ContextType.Machine : ContextType.Domain))
                {
                    Log("Working on user " + user_name + " " + (AD_PreviousUserName != "" ? ("who was " + AD_PreviousUserName) : ""), BasicLogger.LogLevels.Trace);
                    UserPrincipal up_User = FindUserPrincipal(pc, create: true, level: BasicLogger.LogLevels.Trace);

                    if (up_User != null)
                    {
                        if (up_User.Enabled.Value != active)
                        {
                            Log(String.Format("Updating account because of enable/active mismatch (after update): {0} / {1} ", up_User.Enabled, active), BasicLogger.LogLevels.Trace);
                            up_User.Enabled = active;
                            up_User.Save();
                        }
                        up_User.Dispose();
                    }
                }
            }
            catch (Exception e)
            {
                Log(System.String.Format("Error in VerifyActiveVsEnable {0}", e), BasicLogger.LogLevels.Error);
            }
        }
        public bool CreateOrUpdateUserAccount(Telreria.Shared.REST.CentralHost centralHost)
        {
            bool ret = false;
            try
            {
                using (PrincipalContext pc = new PrincipalContext(AD_MachineAccount ? ContextType.Machine : ContextType.Domain))
                {
                    Log("Working on user " + user_name + " " + (AD_PreviousUserName != "" ? ("who was " + AD_PreviousUserName) : ""), BasicLogger.LogLevels.Trace);
                    UserPrincipal up_User = FindUserPrincipal(pc, create: true, level: BasicLogger.LogLevels.Trace);

                    if (up_User != null)
                    {
                        if (up_User.Enabled != null)
                        {
                            if (up_User.Enabled.Value != active)
                            {
                                Log("Updating account because of enable/active mismatch : " + up_User.Enabled + " / " + active, BasicLogger.LogLevels.Trace);
                                update = true;
                            }
                        }
                    }

                    if (up_User != null && UsernameChange)
                    {
                        Log("Updating account because of UserNameChange", BasicLogger.LogLevels.Trace);
                        update = true;
                    }
                    if (forcepasswordrotation)
                    {
                        Log("Updating account because of ForcePasswordRotation", BasicLogger.LogLevels.Trace);
                        update = true;
                    }
                    try
                    {
                        if (up_User == null)
                        {
                            Log("creating " + user_name, BasicLogger.LogLevels.Trace);
                            up_User = new UserPrincipal(pc);
                            update = true;
                        }
                        else
                        {
                            Log("found " + user_name + " as " + up_User.UserPrincipalName + " (" + up_User.SamAccountName + ")", BasicLogger.LogLevels.Trace);
                        }
                        if(up_User == null)
                        {
                            return false;
                        }
                        if (update)
                        {
                            if (up_User.Name != null)
                            {
                                if (UsernameChange || up_User.Name != AD_ShortUserName)
                                {
                                    try
                                    {
                                        var newName = (AD_MachineAccount ? "" : "cn=") + AD_ShortUserName;
                                        Log("Renaming DirectoryEntry: " + up_User.Name + " -> " + newName, BasicLogger.LogLevels.Trace);

                                        var entry = (DirectoryEntry)up_User.GetUnderlyingObject();
                                        entry.Rename(newName);
                                        entry.CommitChanges();
                                    }
                                    catch (Exception err)
                                    {
                                        var msg = $"Error Renaming DirectoryEntry: {err.Message}";
                                        Log(msg, BasicLogger.LogLevels.Error);
                                        centralHost.domain.PostStatus(msg, isError: true);
                                    }
                                }
                            }
                            if (up_User.SamAccountName != AD_ShortUserName)
                            {
                                Log("Setting SamAccountName: " + AD_ShortUserName, BasicLogger.LogLevels.Trace);
                                up_User.SamAccountName = AD_ShortUserName;
                            }
                            if (AD_DomainAccount)
                            {
                                Log("Setting UserPrincipalName: " + AD_UserName, BasicLogger.LogLevels.Trace);
                                up_User.UserPrincipalName = AD_UserName;
                            }

                            if (up_User.Description != AD_AccountDescription)
                            {
                                Log("Setting Description: " + AD_AccountDescription, BasicLogger.LogLevels.Trace);
                                up_User.Description = AD_AccountDescription;
                            }
                            if (first_name != "" && AD_DomainAccount)
                            {
                                up_User.GivenName = first_name;
                            }
                            if (last_name != "" && AD_DomainAccount)
                            {
                                up_User.Surname = last_name;
                            }
                            if (AD_DisplayName != "")
                            {
                                up_User.DisplayName = AD_DisplayName;
                            }
                            if (AD_DomainAccount && up_User.EmailAddress != AD_Email)
                            {
                                if(AD_Email != null && AD_Email != "")
                                {
                                    Log($"Setting email ({AD_Email}", BasicLogger.LogLevels.Trace);
                                    up_User.EmailAddress = AD_Email;
                                }
                                else
                                {
                                    Log($"Clearing email", BasicLogger.LogLevels.Trace);
                                    up_User.EmailAddress = null;
                                }
                            }
                            up_User.Enabled = active;

                            try
                            {
                                up_User.Save();
                            }
                            catch (Exception err)
                            {
                                Log(System.String.Format("Error in Save account {0}", err), BasicLogger.LogLevels.Error);
                            }
                            var update_ok = false;
                            var minutesSinceLastChange = centralHost.domain.GetMinutesSinceLastChange();
                            if (!centralHost.HasLastException())
                            {
                                update_ok = adh.SetPassword(up_User, pg, out AD_Password);
                                if (update_ok)
                                {
                                    var rsa = new RSA()
                                    {
                                        PublicKey = PublicKey
                                    };
                                    var encryptedAD_Password = rsa.EncryptS(AD_Password);
                                    var encryptedAD_UserName = rsa.EncryptS(AD_UserName);

                                    var ai = new AccountInfo()
                                    {
                                        TechId = TechId,
                                        TechName = user_name,
                                        DomainGuid = centralHost.DomainGuid,
                                        EncryptedPassword = encryptedAD_Password,
                                        EncryptedUserName = encryptedAD_UserName,
                                        DomainName = AD_Domain,
                                        Status = JustInTime ? Telreria.Consts.AccountStatus.jit_enable : Telreria.Consts.AccountStatus.enable,
                                        Error = false
                                    };
                                    centralHost.tech.SaveAccountInfo(ai);
                                }
                            }
                            ret = update_ok;
                           
                            if (!up_User.UserCannotChangePassword)
                            {
                                Log("Setting UserCannotChangePassword", BasicLogger.LogLevels.Trace);
                                try
                                {
                                    up_User.UserCannotChangePassword = true;
                                    up_User.Save();
                                }
                                catch (Exception err)
                                {
                                    Log(String.Format("Error UserCannotChangePassword {0}", err), BasicLogger.LogLevels.Error);
                                }
                            }
                            if (up_User.IsAccountLockedOut())
                            {
                                Log("Unlocking Account", BasicLogger.LogLevels.Trace);
                                try
                                {
                                    up_User.UnlockAccount();
                                }
                                catch (Exception err)
                                {
                                    Log(String.Format("Error UnlockAccount {0}", err), BasicLogger.LogLevels.Error);
                                }
                            }

                            if (AD_DomainAccount && up_User.GetCompany() != AD_Company)
                            {
                                try
                                {
                                    Log("Setting company (" + AD_Company + ")", BasicLogger.LogLevels.Trace);
                                    up_User.SetCompany(AD_Company);
                                }
                                catch (Exception err)
                                {
                                    Log(String.Format("Error SetCompany {0}", err), BasicLogger.LogLevels.Error);
                                }
                            }

                            DirectoryEntry oDE = ((DirectoryEntry)up_User.GetUnderlyingObject());

                            if (oDE.Properties["userAccountControl"].Value != null)
                            {
                                int iAccountControl = (int)oDE.Properties["userAccountControl"].Value;
                                if ((iAccountControl & 32) != 0)
                                {
                                    //*Clear* the "Password not required" flag
                                    iAccountControl &= ~32;
                                    oDE.Properties["userAccountControl"].Value = iAccountControl;
                                    oDE.CommitChanges();
                                    Log("Password is now required for user: " + AD_UserName, BasicLogger.LogLevels.Trace);
                                }
                            }
                            up_User.Dispose();
                            up_User = null;
                        }
                        if (up_User == null)
                        {

                            System.Threading.Thread.Sleep(2000);
                            up_User = FindUserPrincipal(pc, create: false, level: BasicLogger.LogLevels.Trace);
                        }
                        if (up_User == null)
                        {
                            Log("Could not find user we know exists. Contact support@vendor.example", BasicLogger.LogLevels.Trace);
                            return false;
                        }
                        try
                        {
                            if (!AD_MachineAccount)
                            {
                                var ent = ((DirectoryEntry)up_User.GetUnderlyingObject());
                                ent.RefreshCache(new[] { "telephoneNumber" });
                                var curr_tel = ent.Properties["telephoneNumber"]?.Value?.ToString();
                                if (AD_Phone != curr_tel)
                                {
                                    if (AD_Phone != "" && AD_Phone != null)
                                    {
                                        Log("Setting phone number " + AD_Phone, BasicLogger.LogLevels.Trace);
                                        ent.Properties["telephoneNumber"].Value = AD_Phone;
                                        ent.CommitChanges();
                                    }
                                    else
                                    {
                                        Log("Clearing phone number", BasicLogger.LogLevels.Trace);
                                        ent.Properties["telephoneNumber"].Value = null;
                                        ent.CommitChanges();
                                    }
                                }
                            }
                        }
                        catch (Exception err)
                        {
                            Log("ERROR setting phone number " + err.Message, BasicLogger.LogLevels.Error);
                        }

                        if (AD_msDSSupportedEncryptionTypes != -1)
                        {
                            try
                            {
                                //
                                // Because of cache issues, pull this from a forced refresh of the AD
                                var ent = ((DirectoryEntry)up_User.GetUnderlyingObject());
                                ent.RefreshCache(new[] { "msDS-SupportedEncryptionTypes" });
                                var curr = (int?)ent.Properties["msDS-SupportedEncryptionTypes"]?.Value;
                                if (AD_msDSSupportedEncryptionTypes != curr)
                                {
                                    ent.Properties["msDS-SupportedEncryptionTypes"].Value = AD_msDSSupportedEncryptionTypes;
                                    ent.CommitChanges();
                                }
                            }
                            catch (Exception err)
                            {
                                Log("Error setting msDS-SupportedEncryptionTypes attribute: " + err.Message, BasicLogger.LogLevels.Error);
                            }
                        }
                        var groups_to_be_in = new List<string>();
                        foreach(var guaranteed in LocalDataStore.GetStringValue("GuaranteedRight").Split(new[] {',',';'}, StringSplitOptions.RemoveEmptyEntries))
                        {
                            if (!groups_to_be_in.Contains(guaranteed))
                            {
                                groups_to_be_in.Add(guaranteed);
                            }
                        }
                        foreach (var group in groups)
                        {
                            if (!groups_to_be_in.Contains(group))
                            {
                                groups_to_be_in.Add(group);
                            }
                        }
                        //
                        // Add any missing groups
                        foreach(var group in groups_to_be_in)
                        {
                            adh.AddToGroup(group, up_User, pc);
                        }
                        //
                        // Remove any extra groups
                        //
                        //      Calling up_User.GetAuthorizationGroups() and up_User.GetGroups(); should return the same but doesn't
                        var groups_to_remove = new List<string>();
                        foreach (Principal group in up_User.GetGroups())
                        {
                            var keep = false;
                            foreach (var tobein in groups_to_be_in)
                            {
                                if (tobein.ToLower() == group.Name.ToLower())
                                {
                                    keep = true;
                                    break;
                                }
                            }
                            if (!keep)
                            {
                                groups_to_remove.Add(group.Name);
                            }
                        }
                        foreach (var group in groups_to_remove)
                        {
                            adh.RemoveFromGroup(group, up_User, pc);
                        }

                        if (!AD_MachineAccount && AD_OU != null && AD_OU != "")
                        {

                            string ldap_dc = "";
                            foreach (string dom in AD_RealDomain.Split('.'))
                            {
                                ldap_dc = ldap_dc + ",DC=" + dom;
                            }
                            ldap_dc = ldap_dc.Substring(1); //remove the lead comma

                            ActiveDirectoryUtility.SanitizeForActiveDirectoryName(AD_OU);
                            var ou_split = AD_OU.Split('.');
                            string current_path = "";
                            foreach (var part in ou_split)
                            {
                                current_path = "OU=" + part + "," + current_path;
                            }
                            if (current_path.StartsWith(","))
                            {
                                current_path = current_path.Substring(1);
                            }
                            if (current_path.EndsWith(","))
                            {
                                current_path = current_path.Substring(0, current_path.Length - 1);
                            }
                            if (AD_OU == "Users"){
                                current_path = "CN=Users";
                            }

                            var ou_dir_location = "LDAP://" + Environment.MachineName + "/" + current_path + "," + ldap_dc;
                            Log("looking for " + ou_dir_location, BasicLogger.LogLevels.Trace);
                            if (!DirectoryEntry.Exists(ou_dir_location))
                            {
                                Log("OU not found", BasicLogger.LogLevels.Trace);

                                string path_loop = "";
                                string prev_path = "";
                                foreach (var part in ou_split)
                                {
                                    path_loop = ",OU=" + part + "," + path_loop;
                                    if (path_loop.StartsWith(","))
                                    {
                                        path_loop = path_loop.Substring(1);
                                    }
                                    if (path_loop.EndsWith(","))
                                    {
                                        path_loop = path_loop.Substring(0, path_loop.Length - 1);
                                    }
                                    var path_loop_full = "LDAP://" + Environment.MachineName + "/" + path_loop + "," + ldap_dc;
                                    Log("looking for " + path_loop_full, BasicLogger.LogLevels.Trace);
                                    if (!DirectoryEntry.Exists(path_loop_full))
                                    {
                                        Log($"OU not found. Creating OU {path_loop},{ldap_dc}", BasicLogger.LogLevels.Trace);

                                        var parent_in = "LDAP://" + Environment.MachineName + "/" + prev_path + (prev_path!=""?",":"") + ldap_dc;
                                        var parent = new DirectoryEntry(parent_in);
                                        Log("parent path "+parent.Path, BasicLogger.LogLevels.Trace);
                                        var dEntry = parent.Children.Add("OU=" + part, "OrganizationalUnit");
                                        dEntry.CommitChanges();
                                        Log($"OU Created {path_loop},{ldap_dc}", BasicLogger.LogLevels.Trace);
                                        dEntry.Dispose();
                                        parent.Dispose();
                                    }
                                    prev_path = path_loop;
                                }

                            }
                            if (DirectoryEntry.Exists(ou_dir_location))
                            {
                                Log("OU exist: " + ou_dir_location, BasicLogger.LogLevels.Trace);
                                try
                                {

                                    var de = ((DirectoryEntry)up_User.GetUnderlyingObject());
                                    string user_path = de.Path;
                                    var split = user_path.Split(',').ToList();
                                    split.RemoveAll((x) => (!x.StartsWith("OU=") && !x.StartsWith("CN=Users")));
                                    var built_path = String.Join(",", split);
                                    Log("up_User.Path : " + user_path + " --- LD_OU: " + current_path + " --- built_path: " + built_path + " --- ", BasicLogger.LogLevels.Trace);
                                    if (current_path != built_path)
                                    {
                                        var parent = new DirectoryEntry(ou_dir_location);
                                        Log("Moving (" + user_path + ") to (" + ou_dir_location + ")", BasicLogger.LogLevels.Trace);
                                        de.MoveTo(parent, de.Name);
                                        Log("Moved (" + user_path + ") to (" + ou_dir_location + ")", BasicLogger.LogLevels.Trace);
                                        parent.Close();
                                    }
                                }
                                catch (Exception e)
                                {
                                    Log(System.String.Format("Error CreateOrUpdateUserAccount (Move User to OU): {0}", e), BasicLogger.LogLevels.Error);
                                }
                            }
                            else
                            {
                                Log("OU does not exist: " + ou_dir_location, BasicLogger.LogLevels.Trace);

                            }
                        }
                        if (AD_MachineAccount)
                        {
                            var hidelogin = LocalDataStore.GetStringValue("HideUserNamesOnLogin");
                            try
                            {
                                var subkey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon\SpecialAccounts\UserList";
                                var key = @"HKEY_LOCAL_MACHINE\" + subkey;
                                if (hidelogin == "1")
                                {
                                    Registry.SetValue(key, AD_ShortUserName, 0, RegistryValueKind.DWord);
                                }
                                else
                                {
                                    using (var userList = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(subkey, true))
                                    {
                                        userList?.DeleteValue(AD_ShortUserName, false);
                                    }
                                }
                            }
                            catch (Exception err)
                            {
                                if (OnlyShowLoginErrorOnce)
                                {
                                    OnlyShowLoginErrorOnce = false;
                                    Log($"Error hide/show ({hidelogin}) users on login screen {err}", BasicLogger.LogLevels.Trace);
                                }
                            }
                        }
                        Log("Done with user " + user_name, BasicLogger.LogLevels.Trace);
                    }
                    catch (Exception e)
                    {
                        Log(System.String.Format("Error CreateOrUpdateUserAccount (inner): {0}", e), BasicLogger.LogLevels.Error);
                    }
                    finally
                    {
                        if (up_User != null) up_User.Dispose();
                    }
                }
            }
            catch (Exception e)
            {
                Log(System.String.Format("Error CreateOrUpdateUserAccount (outer): {0}", e), BasicLogger.LogLevels.Error);
                ErrorCreatingOrUpdating = true;

            }
            return ret;
        }
        private static void Log(string message, BasicLogger.LogLevels level = BasicLogger.LogLevels.Trace)
        {
            ServiceDS.Log(message, level);
        }
    }
}
