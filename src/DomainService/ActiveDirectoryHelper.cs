/*
 * Manages directory accounts through AccountManagement principals. It sets generated passwords
 * with retries, disables an account found by its full or short name, and adds or removes group
 * members only when the membership differs from what is wanted. Deactivation opens its own
 * PrincipalContext, machine or domain as User.AD_MachineAccount says, while the group methods use
 * the caller's context and user. Company is read and written as an extension on the account's
 * underlying DirectoryEntry. Failures are logged through ServiceDS.Log rather than thrown.
 */
using System;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using Telreria;

namespace DomainService
{
    class ActiveDirectoryHelper
    {
        /// <summary>
        /// Sets a new password from the generator, with the setup's length, and saves; a password
        /// the store refuses is replaced by a new one, up to ten times.
        /// </summary>
        public bool SetPassword(UserPrincipal user, PasswordGenerator pg, out string password)
        {
            password = "";
            // Each attempt draws a fresh password, so a refused one is never retried. After ten
            // failures the out value still holds the last refused password and the result is
            // false.
            for (int x = 0; x < 10; x++)
            {
                password = pg.CreatePassword(pg.Length);
                try
                {
                    user.SetPassword(password);
                    user.Save();
                    return true;
                }
                catch (Exception e)
                {
                    // This catches failures from both SetPassword and Save, so a refused save also
                    // moves on to the next password.
                    Log(string.Format("Error SetPassword: {0}", e.Message), BasicLogger.LogLevels.Error);
                }
            }
            return false;
        }

        /// <summary>
        /// Gives the account kept under "tech" (full or short name) a password nobody receives and
        /// disables it. False only when an existing account could not be changed.
        /// </summary>
        public bool DeactivateUserAccount(string name, PasswordGenerator pg)
        {
            if (string.IsNullOrEmpty(name))
                return true;
            using (var pc = new PrincipalContext(User.AD_MachineAccount ? ContextType.Machine : ContextType.Domain))
            {
                // This builds the fallback identity from the part before any '@', sanitized and
                // made into a SAM name; a name without '@' is used whole.
                string shortName = ActiveDirectoryUtility.MakeSAMAccountName(ActiveDirectoryUtility.SanitizeForActiveDirectoryName(name.Split('@')[0]));
                // The full name is tried first, and the short name is looked up only when that
                // finds nothing.
                UserPrincipal user = UserPrincipal.FindByIdentity(pc, name) ?? UserPrincipal.FindByIdentity(pc, shortName);
                if (user == null)
                {
                    Log("Account to deactivate not found: " + name, BasicLogger.LogLevels.Trace);
                    // A missing account counts as success, since there is nothing left to disable.
                    return true;
                }
                try
                {
                    user.SetPassword(pg.CreatePassword(pg.Length));
                    user.Enabled = false;
                    user.Save();
                    Log("Deactivated account " + name, BasicLogger.LogLevels.Trace);
                    return true;
                }
                catch (Exception e)
                {
                    Log(string.Format("Error deactivating account {0}: {1}", name, e.Message), BasicLogger.LogLevels.Error);
                    return false;
                }
                finally
                {
                    // The found principal is disposed on every path, and the using block disposes
                    // the context.
                    user.Dispose();
                }
            }
        }

        public void AddToGroup(string groupName, UserPrincipal user, PrincipalContext pc)
        {
            SetMembership(groupName, user, pc, true);
        }

        public void RemoveFromGroup(string groupName, UserPrincipal user, PrincipalContext pc)
        {
            SetMembership(groupName, user, pc, false);
        }

        /// <summary>
        /// Adds or removes the membership where needed; a missing group or a failure is logged.
        /// </summary>
        private void SetMembership(string groupName, UserPrincipal user, PrincipalContext pc, bool member)
        {
            try
            {
                using (var group = GroupPrincipal.FindByIdentity(pc, groupName))
                {
                    if (group == null)
                    {
                        Log("Group not found: " + groupName, BasicLogger.LogLevels.Error);
                    }
                    else if (group.Members.Contains(user) != member)
                    {
                        // This is reached only when the current membership differs from the wanted
                        // one, so adding a present user or removing an absent one leaves the group
                        // unsaved.
                        Log((member ? "Adding " : "Removing ") + user.SamAccountName + (member ? " to group " : " from group ") + groupName, BasicLogger.LogLevels.Trace);
                        if (member)
                            group.Members.Add(user);
                        else
                            group.Members.Remove(user);
                        // Changes to Members stay on the group object until this Save writes them.
                        group.Save();
                    }
                }
            }
            catch (Exception e)
            {
                // Lookup, membership and save errors all end here, and the caller gets no result,
                // so a failed change shows only in the log.
                Log(string.Format("Error changing the members of group {0}: {1}", groupName, e.Message), BasicLogger.LogLevels.Error);
            }
        }

        private static void Log(string message, BasicLogger.LogLevels level)
        {
            ServiceDS.Log(message, level);
        }
    }

    /// <summary>
    /// These extension methods read and write the company attribute directly on the account's
    /// DirectoryEntry, apart from the principal's own Save.
    /// </summary>
    static class UserPrincipalCompany
    {
        /// <summary>
        /// The account's "company" attribute, "" when it has none.
        /// </summary>
        public static string GetCompany(this UserPrincipal user)
        {
            var entry = (DirectoryEntry)user.GetUnderlyingObject();
            return entry.Properties["company"].Value?.ToString() ?? "";
        }

        public static void SetCompany(this UserPrincipal user, string company)
        {
            var entry = (DirectoryEntry)user.GetUnderlyingObject();
            // Null or empty clears the attribute, and CommitChanges writes it at once without
            // user.Save.
            entry.Properties["company"].Value = string.IsNullOrEmpty(company) ? null : company;
            entry.CommitChanges();
        }
    }
}
