// Stand-in, not the real System.DirectoryServices.AccountManagement (which Mono lacks): the few
// principal types the service calls, kept in the plain text store of AccountStore.cs. A Machine
// context sees only machine accounts and groups, a Domain context only domain ones.
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using AccountDirectoryStandIn;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType { Machine = 0, Domain = 1 }

    public class PrincipalContext : IDisposable
    {
        public PrincipalContext(ContextType contextType) { ContextType = contextType; }
        public ContextType ContextType { get; }
        public void Dispose() { }
    }

    public class PrincipalOperationException : Exception { public PrincipalOperationException(string message) : base(message) { } }
    public class MultipleMatchesException : Exception { public MultipleMatchesException(string message) : base(message) { } }
    public class PasswordException : Exception { public PasswordException(string message) : base(message) { } }

    public abstract class Principal : IDisposable
    {
        internal readonly Record Rec;
        DirectoryEntry entry;

        internal Principal(PrincipalContext context, Record rec) { Context = context ?? throw new ArgumentNullException(nameof(context)); Rec = rec; }

        internal static Record NewRecord(string kind, PrincipalContext context)
        {
            var r = new Record(kind);
            r.Set("scope", context.ContextType == ContextType.Domain ? "domain" : "machine");
            return r;
        }

        public PrincipalContext Context { get; }
        public string Name { get => Rec.Get("cn"); set => Rec.Set("cn", value); }
        public string SamAccountName { get => Rec.Get("sAMAccountName"); set => Rec.Set("sAMAccountName", value); }
        public string Description { get => Rec.Get("description"); set => Rec.Set("description", value); }
        public string DisplayName { get => Rec.Get("displayName"); set => Rec.Set("displayName", value); }

        /// <summary>The DirectoryEntry of a saved principal; it shares this principal's attributes.</summary>
        public object GetUnderlyingObject()
        {
            if (Rec.StoredKey == null) throw new InvalidOperationException("The principal has not been saved yet.");
            return entry ?? (entry = new DirectoryEntry(Rec));
        }

        /// <summary>Writes the changed attributes; a new principal joins the store with all of them.</summary>
        public void Save()
        {
            if (Rec.StoredKey == null)
            {
                if (string.IsNullOrEmpty(SamAccountName)) throw new PrincipalOperationException("A new principal needs a SamAccountName.");
                if (Name == null) Name = SamAccountName;
                if (Rec.Kind == "user" && Rec.Get("enabled") == null) Rec.Set("enabled", "false");
                if (Rec.Kind == "user" && Rec.Domain && !Rec.Attrs.ContainsKey("userAccountControl")) Rec.Set("userAccountControl", 512 | 32);
                if (Rec.Domain && Rec.Get("container") == null) Rec.Set("container", Names.UsersDn);
            }
            Store.Commit(Rec);
        }

        public void Dispose() { }
        public override string ToString() => Name;

        /// <summary>The one record of the kind and context's scope whose SAM name, UPN or name is the
        /// identity (ignoring case), or whose SAM name follows "MACHINE\" or "DOMAIN\".</summary>
        internal static Record FindRecord(PrincipalContext context, string kind, string identity)
        {
            if (context == null) throw new ArgumentNullException(nameof(context));
            if (identity == null) throw new ArgumentNullException(nameof(identity));
            bool domain = context.ContextType == ContextType.Domain;
            var hits = Store.Load().Records.Where(r => r.Kind == kind && r.Domain == domain && Matches(r, identity, domain)).ToList();
            if (hits.Count > 1) throw new MultipleMatchesException($"{hits.Count} principals match the identity {identity}.");
            return hits.FirstOrDefault();
        }

        static bool Matches(Record r, string id, bool domain)
        {
            int slash = id.IndexOf('\\');
            if (slash < 0)
                return Names.Eq(id, r.Get("sAMAccountName")) || Names.Eq(id, r.Get("userPrincipalName")) || Names.Eq(id, r.Get("cn"));
            string prefix = id.Substring(0, slash), dom = Names.Domain;
            bool prefixOk = domain ? Names.Eq(prefix, dom) || Names.Eq(prefix, dom.Split('.')[0]) : Names.Eq(prefix, Names.Machine);
            return prefixOk && Names.Eq(id.Substring(slash + 1), r.Get("sAMAccountName"));
        }
    }

    public class UserPrincipal : Principal
    {
        public UserPrincipal(PrincipalContext context) : base(context, NewRecord("user", context)) { }
        internal UserPrincipal(PrincipalContext context, Record rec) : base(context, rec) { }

        public static UserPrincipal FindByIdentity(PrincipalContext context, string identityValue) =>
            FindRecord(context, "user", identityValue) is Record r ? new UserPrincipal(context, r) : null;

        public string UserPrincipalName { get => Rec.Get("userPrincipalName"); set => Rec.Set("userPrincipalName", value); }
        public string GivenName { get => Rec.Get("givenName"); set => Rec.Set("givenName", value); }
        public string Surname { get => Rec.Get("sn"); set => Rec.Set("sn", value); }
        public string EmailAddress { get => Rec.Get("mail"); set => Rec.Set("mail", value); }

        /// <summary>Null on a new account until set; a stored account without the attribute is enabled.</summary>
        public bool? Enabled
        {
            get => Rec.Get("enabled") != null ? Rec.Flag("enabled") : Rec.StoredKey == null ? (bool?)null : true;
            set => Rec.Set("enabled", (value ?? throw new ArgumentNullException(nameof(value))) ? "true" : "false");
        }

        public bool UserCannotChangePassword
        {
            get => Rec.Flag("userCannotChangePassword");
            set => Rec.Set("userCannotChangePassword", value ? "true" : "false");
        }

        public bool IsAccountLockedOut() => Rec.Flag("lockedOut");

        /// <summary>Clears the lock at once, as the directory does.</summary>
        public void UnlockAccount()
        {
            Rec.Set("lockedOut", null);
            if (Rec.StoredKey != null) Store.Commit(Rec, new[] { "lockedOut" });
        }

        /// <summary>Checks the store's minimum length, then keeps the SHA-256 of the password: at once
        /// for a stored account, at the first Save for a new one.</summary>
        public void SetPassword(string newPassword)
        {
            if (newPassword == null) throw new ArgumentNullException(nameof(newPassword));
            int min = Store.Load().MinPasswordLength;
            if (newPassword.Length < min)
                throw new PasswordException($"The password does not meet the password policy requirements: at least {min} characters.");
            Rec.Set("passwordSha256", Names.Sha256Hex(newPassword));
            if (Rec.StoredKey != null) Store.Commit(Rec, new[] { "passwordSha256" });
        }

        /// <summary>The groups of the same scope that list this account's SAM name as a member.</summary>
        public IEnumerable<Principal> GetGroups()
        {
            if (Rec.StoredKey == null) return new List<Principal>();
            var sam = SamAccountName;
            return Store.Load().Records
                .Where(r => r.Kind == "group" && r.Domain == Rec.Domain && r.Members().Any(m => Names.Eq(m, sam)))
                .Select(r => (Principal)new GroupPrincipal(Context, r)).ToList();
        }
    }

    public class GroupPrincipal : Principal
    {
        internal GroupPrincipal(PrincipalContext context, Record rec) : base(context, rec) { Members = new PrincipalCollection(rec); }

        public static GroupPrincipal FindByIdentity(PrincipalContext context, string identityValue) =>
            FindRecord(context, "group", identityValue) is Record r ? new GroupPrincipal(context, r) : null;

        /// <summary>Changes here are written at the group's Save.</summary>
        public PrincipalCollection Members { get; }
    }

    /// <summary>A group's member list, held as SAM names.</summary>
    public class PrincipalCollection
    {
        readonly Record group;
        internal PrincipalCollection(Record group) { this.group = group; }

        public bool Contains(Principal principal) => group.Members().Any(m => Names.Eq(m, principal.SamAccountName));

        public void Add(Principal principal)
        {
            if (principal.Rec.StoredKey == null) throw new InvalidOperationException("Save the principal before adding it to a group.");
            if (Contains(principal)) return;
            var members = group.Members();
            members.Add(principal.SamAccountName);
            group.SetMembers(members);
        }

        public bool Remove(Principal principal)
        {
            var members = group.Members();
            if (members.RemoveAll(m => Names.Eq(m, principal.SamAccountName)) == 0) return false;
            group.SetMembers(members);
            return true;
        }
    }
}
