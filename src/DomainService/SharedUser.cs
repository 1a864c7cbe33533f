/*
 * Keeps one shared account, local or domain, in line with the set of techs allowed to read its
 * password. The constructor keeps only reader techs with an active or JIT-enabled status and sets
 * JIT-disabled techs apart. It also builds the full and short account names from domain settings
 * cached statically across instances. UpdateUserAccount finds the account and decides whether a
 * new password is needed. If so, it sets the password, sends it encrypted per tech to the central
 * host, pushes it to auto-logon and a configured service, and refreshes the cached tech names. It
 * then hides or shows the account on the sign-in screen. Callers must assign pg before
 * UpdateUserAccount.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;

using Telreria;
using Telreria.Shared.REST;
using static Telreria.RESTData;
using Microsoft.Win32;

namespace DomainService
{
    /// <summary>
    /// Class is populated as it is used so if you add code that needs a new member
    /// just add the member here, add it to SetupStatic below and don't think
    /// about it any more. Both round will be populated only one time.
    /// </summary>
    class SharedUser
    {
        /// <summary>
        /// Set once SetupStaticValues has copied the domain settings; being static, every
        /// SharedUser in the process shares one copy.
        /// </summary>
        public static bool AD_Domain_cached = false;
        /// <summary>
        /// True when the account lives in the local machine's account store; it selects the
        /// PrincipalContext type and the name format used below.
        /// </summary>
        public static bool AD_MachineAccount = false;
        public static bool JustInTime = false;

        public string user_name;
        public static string AD_Domain;
        /// <summary>
        /// Not assigned in this class; the caller must set it before UpdateUserAccount, which uses
        /// it to create passwords.
        /// </summary>
        public PasswordGenerator pg;
        /// <summary>
        /// Once any check sets this to true it stays true for the life of the object, since nothing
        /// here resets it.
        /// </summary>
        public bool update;
        public bool active = true;
        public bool autologon;
        public string servicename = "";
        public string AD_Password;
        public string AD_UserName;
        public string AD_ShortUserName;
        public List<Tech> Techs;
        /// <summary>
        /// Techs with jit_disable status; UpdateUserAccount sends them a record with an empty
        /// password instead of the real one.
        /// </summary>
        public List<Tech> JITDisabledTechs = new List<Tech>();
        public bool ErrorCreatingOrUpdating;

        /// <summary>
        /// User.SetupStaticValues runs on every call, but its domain values are copied only the
        /// first time, so later changes in User are not picked up here.
        /// </summary>
        public static void SetupStaticValues()
        {
            User.SetupStaticValues();

            if (!AD_Domain_cached)
            {
                AD_Domain = User.AD_Domain;
                AD_MachineAccount = User.AD_MachineAccount;
                JustInTime = User.JustInTime;
                AD_Domain_cached = true;
            }
        }

        /// <summary>
        /// The caller's techs list is changed in place. Entries are collected first and removed
        /// afterwards, because removing inside the foreach would invalidate the enumerator.
        /// </summary>
        public SharedUser(string UserName, List<Tech> techs)
        {
            SetupStaticValues();

            // remove techs that have the ReadSharedUser in the adgroups
            var remove = new List<Tech>();
            foreach (var t in techs)
            {
                // Group names compare in lower case, so ReadLAPS and readlaps both count.
                var groups = t.ADGroups.Select(s=> s.ToLower()).ToList();

                // A tech is kept only if it has either reader group and an active or jit_enable
                // status; failing any test queues it for removal.
                if (!groups.Contains("readshareduser") && !groups.Contains("readlaps"))
                {
                    remove.Add(t);
                }

                if (t.Status != Consts.TechStatus.active && t.Status != Consts.AccountStatus.jit_enable)
                {
                    remove.Add(t);
                }

                // remove JIT disabled Techs
                if (t.Status == Consts.AccountStatus.jit_disable)
                {
                    remove.Add(t);
                    // JIT-disabled techs are recorded even when they lack a reader group. A tech
                    // can be queued more than once, which does no harm because List.Remove just
                    // returns false once it is gone.
                    JITDisabledTechs.Add(t);
                }
            }

            foreach (var t in remove)
            {
                techs.Remove(t);
            }

            user_name = UserName;
            Techs = techs;
            // Example: user name shared with AD_Domain PC1 gives PC1\shared for a machine account,
            // or shared@PC1 for a domain, assuming sanitising leaves the name as it is.
            if (AD_MachineAccount)
            {
                AD_UserName = AD_Domain + "\\" + ActiveDirectoryUtility.SanitizeForActiveDirectoryName(user_name);
            }
            else
            {
                AD_UserName = ActiveDirectoryUtility.SanitizeForActiveDirectoryName(user_name) + "@" + AD_Domain;
            }
            // This short form is what FindUserPrincipal falls back to when the full name finds
            // nothing.
            AD_ShortUserName = ActiveDirectoryUtility.MakeSAMAccountName(ActiveDirectoryUtility.SanitizeForActiveDirectoryName(user_name));

            // Only the exact string 1 enables the auto-logon update; an empty ServiceName leaves
            // services untouched later.
            autologon = LocalDataStore.GetStringValue("AutoLogon") == "1";
            servicename = LocalDataStore.GetStringValue("ServiceName");
        }

        /// <summary>
        /// Returns target unchanged when toreplace is absent, otherwise with every occurrence
        /// replaced; a null target throws.
        /// </summary>
        public string VerifyAndReplaceValue(string target, string toreplace, string replacement)
        {
            if (target.Contains(toreplace))
            {
                return target.Replace(toreplace, replacement);
            }
            return target;
        }

        /// <summary>
        /// Uses the same context type and lookup order as UpdateUserAccount, but never creates an
        /// account.
        /// </summary>
        public bool UserExists()
        {
            using (var pc = new PrincipalContext(AD_MachineAccount ? ContextType.Machine : ContextType.Domain))
            {
                Log("Looking for shared user " + user_name, BasicLogger.LogLevels.Trace);
                var user = FindUserPrincipal(pc);
                if (user != null)
                {
                    // already have an account, have to do nothing
                    user.Dispose();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Static, so once one failure to hide or show a user has been logged, later failures from
        /// any instance in the process go unlogged.
        /// </summary>
        public static bool OnlyShowLoginErrorOnce = true;

        /// <summary>
        /// Tries the full name, then the short name. Only when create is set and the name is
        /// non-empty does it return a new unsaved UserPrincipal and set update. UpdateUserAccount
        /// calls it without create, so there a missing account yields null.
        /// </summary>
        UserPrincipal FindUserPrincipal(PrincipalContext pc, bool create = false)
        {
            UserPrincipal user = null;

            if (user == null)
            {
                Log("Looking for fullname " + AD_UserName, BasicLogger.LogLevels.Trace);
                user = UserPrincipal.FindByIdentity(pc, AD_UserName);
                if (user != null)
                {
                    Log("Found fullname", BasicLogger.LogLevels.Trace);
                }
            }

            if (user == null)
            {
                Log("Looking for shortname " + AD_ShortUserName, BasicLogger.LogLevels.Trace);
                user = UserPrincipal.FindByIdentity(pc, AD_ShortUserName);
                if (user != null)
                {
                    Log("Found shortname", BasicLogger.LogLevels.Trace);
                }
            }

            if (user == null)
            {
                if ((AD_MachineAccount ? AD_ShortUserName : AD_UserName) != "")
                {
                    if (create == true)
                    {
                        Log("Creating missing user for " + user_name + " because user not found", BasicLogger.LogLevels.Trace);
                        update = true;
                        user = new UserPrincipal(pc);
                    }
                }
            }

            if (user == null)
            {
                if ((AD_MachineAccount ? AD_ShortUserName : AD_UserName) != "")
                {
                    if (create == true)
                    {
                        Log("Creating user for " + user_name + " because they are new", BasicLogger.LogLevels.Trace);
                        update = true;
                        user = new UserPrincipal(pc);
                    }
                }
            }

            return user;
        }

        /// <summary>
        /// Returns true only when a new password was saved during this call. It returns false when
        /// the account is missing, nothing needed changing, or a step failed. Only failures outside
        /// the inner try set ErrorCreatingOrUpdating.
        /// </summary>
        public bool UpdateUserAccount(CentralHost centralHost)
        {
            bool rval = false;

            try
            {
                using (var pc = new PrincipalContext(AD_MachineAccount ? ContextType.Machine : ContextType.Domain))
                {
                    Log("Working on shared user " + user_name, BasicLogger.LogLevels.Trace);
                    var user = FindUserPrincipal(pc);

                    if (user != null)
                    {
                        // An Enabled value of null counts as no mismatch.
                        if (user.Enabled.HasValue)
                        {
                            if (user.Enabled.Value != active)
                            {
                                Log("Updating account because of enable/active mismatch : " + user.Enabled.ToString() + " / " + active.ToString(), BasicLogger.LogLevels.Trace);
                                // different, so set to match what we're supposed to do
                                update = true;
                            }
                        }
                    }

                    try
                    {

                        if (user != null)
                        {
                            Log("Found user for " + user_name + " as " + user.SamAccountName, BasicLogger.LogLevels.Trace);
                        }
                        else
                        {
                            Log("No user found for " + user_name, BasicLogger.LogLevels.Trace);
                            return false;
                        }

                        // The cache holds one value name per tech that last received the password,
                        // under the techs subkey.
                        var cachedtechs = LocalDataStore.GetStringValueNames(category: "techs");
                        // Any change in the number of techs forces a new password.
                        if (cachedtechs.Count != Techs.Count)
                        {
                            update = true;
                        }
                        else
                        {
                            // Both lists are sorted the same way and compared pairwise. Example:
                            // cached amy, bob against techs amy, cat differs at index 1, so update
                            // becomes true; cached bob, amy against techs amy, bob matches after
                            // sorting.
                            cachedtechs.Sort((x,y) => x.CompareTo(y));
                            Techs.Sort((x,y) => x.Name.CompareTo(y.Name));
                            for(int i=0;i<cachedtechs.Count && i<Techs.Count && !update;i++)
                            {
                                update |= cachedtechs[i] != Techs[i].Name;
                            }
                        }

                        if (update)
                        {
                            user.Enabled = active;

                            bool CreatedUser = false;
                            // Makes up to ten attempts, each with a fresh 16-character password,
                            // and CreatedUser turns true at the first successful save. If all ten
                            // fail, AD_Password holds the last unsaved password and every later
                            // step that checks CreatedUser is skipped.
                            for (int x = 0; x < 10 && !CreatedUser; x++)
                            {
                                AD_Password = pg.CreatePassword(PasswordGenerator.DefaultLength);
                                try
                                {
                                    user.SetPassword(AD_Password);
                                    user.Save();
                                    CreatedUser = true;
                                }
                                catch (Exception e)
                                {
                                    Log(string.Format("Error SetPassword: {0}", e), BasicLogger.LogLevels.Error);
                                }
                            }

                            // Tech ADGroup Update
                            // Should only be update when password needs updated
                            foreach (var t in Techs)
                            {
                                try
                                {
                                    // Each tech gets the user name and password encrypted with its
                                    // own public key; a failure for one tech is logged and the
                                    // loop moves on to the next.
                                    var rsa = new RSA() { PublicKey = t.PublicKey };
                                    string encryptedpassword = rsa.EncryptS(AD_Password);
                                    string encryptedusername = rsa.EncryptS(AD_UserName);

                                    if (t.Status == Consts.AccountStatus.jit_enable || t.Status == Consts.TechStatus.active)
                                    {
                                        // Status is jit_enable in just-in-time mode and enable
                                        // otherwise.
                                        var ai = new AccountInfo()
                                        {
                                            TechId = t.TechId,
                                            TechName = t.Name,
                                            DomainGuid = centralHost.DomainGuid,
                                            EncryptedPassword = encryptedpassword,
                                            EncryptedUserName = encryptedusername,
                                            DomainName = User.AD_Domain,
                                            Status = User.JustInTime ? Consts.AccountStatus.jit_enable : Consts.AccountStatus.enable,
                                            Error = false
                                        };

                                       if (CreatedUser)
                                        { 
                                            centralHost.tech.SaveAccountInfo(ai);
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    Log(string.Format("Error SaveAccountInfo ({0} for {1}): {2}", user_name, t.Name, e), BasicLogger.LogLevels.Error);
                                }
                            }

                            try
                            {
                                // The auto-logon password is written only when auto-logon is
                                // enabled and the registry's default user matches AD_UserName,
                                // ignoring case.
                                if (autologon && CreatedUser)
                                {
                                    Log("Updating password for autologon", BasicLogger.LogLevels.Trace);
                                    var ah = new AutoLogonHelper();

                                    var AutoAdmin = ah.AutoAdminLogon;
                                    var DefaultUserName = ah.DefaultUsername;
                                    if (AutoAdmin == "1" && DefaultUserName.ToLower() == AD_UserName.ToLower())
                                    {
                                        ah.DefaultPassword = AD_Password;
                                    }
                                    else
                                    {
                                        Log("AutoLogon values don't match expected values so NOT setting autologon password (" + DefaultUserName.ToLower() + " vs " + AD_UserName + ")", BasicLogger.LogLevels.Warning);
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                Log(string.Format("Error setting AutoLogon {0}", e), BasicLogger.LogLevels.Error);
                            }

                            try
                            {
                                // ServicePasswordChange stops and restarts the service; its errors
                                // are logged here and do not stop the remaining steps.
                                if (servicename != "" && CreatedUser)
                                {
                                    Log("Updating password for service (" + servicename + ") as user (" + AD_UserName + ")", BasicLogger.LogLevels.Trace);
                                    var sh = new ServicePasswordHelper();
                                    sh.ServicePasswordChange(AD_Password, servicename);
                                }
                            }
                            catch (Exception e)
                            {
                                Log(string.Format("Error setting service password for ({0}) {1}", servicename, e), BasicLogger.LogLevels.Error);
                            }

                            // Save Empty PW For Disabled Techs to remove from list
                            foreach (var t in JITDisabledTechs)
                            {
                                // These records are sent even when no password was saved. This
                                // loop has no catch of its own, so an exception jumps to the inner
                                // catch and skips the cache update below.
                                var rsa = new RSA() { PublicKey = t.PublicKey };
                                string encryptedusername = rsa.EncryptS(AD_UserName);

                                var ai = new AccountInfo()
                                {
                                    TechId = t.TechId,
                                    TechName = t.Name,
                                    DomainGuid = centralHost.DomainGuid,
                                    EncryptedPassword = "",
                                    EncryptedUserName = encryptedusername,
                                    DomainName = User.AD_Domain,
                                    Status = Consts.AccountStatus.jit_disable,
                                    Error = false
                                };
                                centralHost.tech.SaveAccountInfo(ai);
                            }

                            // clear account infos of people that don't need them
                            var allTechs = new List<Tech>();
                            allTechs.AddRange(Techs);
                            allTechs.AddRange(JITDisabledTechs);
                            // The central host receives both lists, the active readers and the
                            // JIT-disabled techs together.
                            centralHost.tech.ClearAllOthersAccountInfo(allTechs);

                            // Matched names are removed from cachedtechs and new ones are written,
                            // so whatever remains is obsolete. Example: cached amy, bob against
                            // techs amy, cat writes cat and then deletes bob. Without a saved
                            // password the cache stays as it was, so the next run tries again.
                            if (CreatedUser)
                            {
                                foreach (var t in Techs)
                                {
                                    if (cachedtechs.Contains(t.Name))
                                    {
                                        // already had this tech
                                        cachedtechs.Remove(t.Name);
                                    }
                                    else
                                    {
                                        LocalDataStore.SetStringValue("techs", t.Name, t.Name);
                                    }
                                }

                                foreach(var obsoleteName in cachedtechs)
                                {
                                    LocalDataStore.RemoveStringValue(category:"techs", obsoleteName);
                                }
                            }

                            // The result is fixed here; the flag and unlock steps that follow
                            // cannot change it.
                            rval = CreatedUser;

                            // set after first account creation
                            // because it can prevent password change
                            if (!user.UserCannotChangePassword)
                            {
                                Log("Setting UserCannotChangePassword", BasicLogger.LogLevels.Trace);

                                // sometimes this fails the first few times after a computer restart
                                try
                                {
                                    // A PrincipalOperationException is dropped silently and any
                                    // other exception is logged; neither affects rval.
                                    user.UserCannotChangePassword = true;
                                    user.Save();
                                }
                                catch (PrincipalOperationException)
                                {
                                    // this doesn't end up mattering, no need to report the error
                                }
                                catch (Exception e)
                                {
                                    Log(string.Format("Error UserCannotChangePassword {0}", e), BasicLogger.LogLevels.Error);
                                }
                            }

                            // it can lockout account and fail to change password
                            if (user.IsAccountLockedOut())
                            {
                                Log("Unlocking Account", BasicLogger.LogLevels.Trace);
                                try
                                {
                                    user.UnlockAccount();
                                }
                                catch (Exception e)
                                {
                                    Log(string.Format("Error UnlockAccount {0}", e), BasicLogger.LogLevels.Error);
                                    // throws operation not allowed exception if not locked, so just ignore problems
                                    // while unlocking the account. It may be locked for other reasons.
                                }
                            }
                        }

                        // Disposed and cleared here so the finally block does not dispose it a
                        // second time; the finally only matters on paths that leave earlier.
                        user.Dispose();
                        user = null;

                        // The sign-in screen list is handled only for machine accounts, and this
                        // runs on every call whether or not update was set.
                        if (AD_MachineAccount)
                        {
                            string registrypath = "";
                            string setting = LocalDataStore.GetStringValue("HideUserNamesOnLogin");
                            try
                            {
                                registrypath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon\SpecialAccounts\UserList";

                                // Hide logins on the sign in screen
                                if (setting == "1")
                                {
                                    // Setting 1 writes a DWORD 0 named after the account's SAM
                                    // name under UserList; any other value removes that entry.
                                    Registry.SetValue(registrypath, AD_ShortUserName, 0, RegistryValueKind.DWord);
                                }
                                else
                                {
                                    // Show logins on the sign in screen -- this is the default value
                                    // and the assumed value if the key/value doesn't exist
                                    string subkeypath = registrypath.Substring(@"HKEY_LOCAL_MACHINE\".Length);
                                    // The HKEY_LOCAL_MACHINE prefix is stripped because OpenSubKey
                                    // takes a path relative to Registry.LocalMachine. A missing
                                    // key yields null and is skipped, and a missing value is
                                    // ignored because DeleteValue is told not to throw.
                                    Registry.LocalMachine.OpenSubKey(subkeypath, true)?.DeleteValue(AD_ShortUserName, false);
                                }
                            }
                            catch (Exception e)
                            {
                                if (OnlyShowLoginErrorOnce)
                                {
                                    OnlyShowLoginErrorOnce = false;
                                    Log(string.Format("Error hide/show ({0}) users on login screen: {1}",setting, e), BasicLogger.LogLevels.Error);
                                }
                            }
                        }

                        Log("done with shared user " + user_name, BasicLogger.LogLevels.Trace);
                    }
                    catch (Exception e)
                    {
                        Log(string.Format("Error CreateOrUpdateUserAccount (inner): {0}", e), BasicLogger.LogLevels.Error);
                    }
                    finally
                    {
                        if (user != null)
                        {
                            user.Dispose();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log(string.Format("Error CreateOrUpdateUserAccount (outer): {0}", e), BasicLogger.LogLevels.Error);
                ErrorCreatingOrUpdating = true;
            }

            return rval;
        }

        /// <summary>
        /// All logging in this class goes through ServiceDS.Log with the given level.
        /// </summary>
        static void Log(string message, BasicLogger.LogLevels level)
        {
            ServiceDS.Log(message, level);
        }
    }
}
