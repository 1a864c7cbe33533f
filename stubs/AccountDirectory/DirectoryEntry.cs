// Stand-in, not the real System.DirectoryServices (which Mono cannot serve here): a DirectoryEntry
// over the plain text store of AccountStore.cs. It binds to an account or group (WinNT://MACHINE/name,
// LDAP://host/CN=name,...), an organizational unit, the domain root or CN=Users, reads and writes
// typed attributes, renames and moves domain accounts, and creates organizational units.
using System.DirectoryServices.AccountManagement;
using System.Linq;
using AccountDirectoryStandIn;

namespace System.DirectoryServices
{
    public class DirectoryEntry : IDisposable
    {
        internal readonly Record Rec;   // user, group or ou record; kind "container" for the domain root, CN=Users and WinNT://MACHINE
        readonly string givenPath, containerDn;
        readonly bool exists;

        internal DirectoryEntry(Record rec) { Rec = rec; exists = true; }

        /// <summary>Looks the path up in the store now; using an entry that is not there throws.</summary>
        public DirectoryEntry(string path)
        {
            givenPath = path ?? throw new ArgumentNullException(nameof(path));
            Rec = Resolve(path, out containerDn, out exists);
        }

        static Record Resolve(string path, out string containerDn, out bool exists)
        {
            var target = Names.ParsePath(path, out bool ldap);
            containerDn = ldap ? target : null;
            exists = true;
            if (ldap && (Names.SameDn(target, Names.RootDn) || Names.SameDn(target, Names.UsersDn))) return new Record("container");
            if (!ldap && target == null) return new Record("container");
            var hit = Store.Load().Records.FirstOrDefault(r => ldap
                ? (r.Kind == "ou" && Names.SameDn(r.Get("dn"), target)) || (r.IsPrincipal && r.Domain && Names.SameDn(r.PrincipalDn, target))
                : r.IsPrincipal && !r.Domain && (Names.Eq(target, r.Get("cn")) || Names.Eq(target, r.Get("sAMAccountName"))));
            exists = hit != null;
            return hit ?? new Record("container");
        }

        public static bool Exists(string path)
        {
            Resolve(path ?? throw new ArgumentNullException(nameof(path)), out _, out bool found);
            return found;
        }

        /// <summary>DN of a domain object, or null for machine ones.</summary>
        internal string Dn => Rec.Kind == "ou" ? Rec.Get("dn") : Rec.Kind == "container" ? containerDn : Rec.Domain ? Rec.PrincipalDn : null;

        public string Path => Rec.Kind == "container" ? givenPath
            : Rec.IsPrincipal && !Rec.Domain ? "WinNT://" + Names.Machine + "/" + Rec.Get("cn")
            : "LDAP://" + Names.Machine + "/" + Dn;

        /// <summary>"CN=name" for a domain account, the bare name for a machine one, else the first RDN.</summary>
        public string Name => Rec.IsPrincipal && !Rec.Domain ? Rec.Get("cn") : Dn?.Split(',')[0].Trim() ?? Names.Machine;

        public PropertyCollection Properties { get { Need(); return new PropertyCollection(Rec); } }

        public DirectoryEntries Children => new DirectoryEntries(this);

        public void CommitChanges()
        {
            Need();
            if (Rec.Kind == "container")
            {
                if (Rec.Dirty.Count > 0) throw new NotSupportedException("The stand-in keeps no attributes on " + Path);
                return;
            }
            if (Rec.Dirty.Count > 0) Store.Commit(Rec);
        }

        /// <summary>Reloads the named attributes (all when null) from the store.</summary>
        public void RefreshCache(string[] propertyNames)
        {
            Need();
            if (Rec.StoredKey != null) Store.Refresh(Rec, propertyNames);
        }

        /// <summary>Renames an account or group at once: "cn=new" (domain) or "new" (machine).</summary>
        public void Rename(string newName)
        {
            Need();
            if (!Rec.IsPrincipal) throw new NotSupportedException("The stand-in renames only accounts and groups.");
            Rec.Set("cn", StripCn(newName ?? throw new ArgumentNullException(nameof(newName))));
            Store.Commit(Rec, new[] { "cn" });
        }

        /// <summary>Moves a domain account or group at once into an existing OU, CN=Users or the domain root.</summary>
        public void MoveTo(DirectoryEntry newParent, string newName)
        {
            Need();
            if (!Rec.IsPrincipal || !Rec.Domain) throw new NotSupportedException("The stand-in moves only domain accounts and groups.");
            if (newParent == null) throw new ArgumentNullException(nameof(newParent));
            if (newParent.Rec.IsPrincipal || newParent.Dn == null || !Exists("LDAP://" + Names.Machine + "/" + newParent.Dn))
                throw new InvalidOperationException("There is no such container: " + newParent.Path);
            Rec.Set("container", newParent.Dn);
            if (newName != null) Rec.Set("cn", StripCn(newName));
            Store.Commit(Rec, newName != null ? new[] { "container", "cn" } : new[] { "container" });
        }

        public void Close() { }
        public void Dispose() { }

        internal void Need()
        {
            if (!exists) throw new InvalidOperationException("There is no such object: " + givenPath);
        }

        static string StripCn(string name) => name.StartsWith("cn=", StringComparison.OrdinalIgnoreCase) ? name.Substring(3) : name;
    }

    public class PropertyCollection
    {
        readonly Record rec;
        internal PropertyCollection(Record rec) { this.rec = rec; }
        public PropertyValueCollection this[string propertyName] => new PropertyValueCollection(rec, propertyName);
    }

    /// <summary>One attribute: Value is null when unset, else an int or a string; setting null clears it.</summary>
    public class PropertyValueCollection
    {
        readonly Record rec;
        readonly string name;
        internal PropertyValueCollection(Record rec, string name) { this.rec = rec; this.name = name; }
        public string PropertyName => name;
        public object Value
        {
            get => rec.Attrs.TryGetValue(name, out var v) ? v : null;
            set => rec.Set(name, value);
        }
    }

    public class DirectoryEntries
    {
        readonly DirectoryEntry parent;
        internal DirectoryEntries(DirectoryEntry parent) { this.parent = parent; }

        /// <summary>Creates an organizational unit ("OU=name", class organizationalUnit) at once
        /// under the domain root, CN=Users or another OU.</summary>
        public DirectoryEntry Add(string name, string schemaClassName)
        {
            parent.Need();
            if (!string.Equals(schemaClassName, "organizationalUnit", StringComparison.OrdinalIgnoreCase)
                || name == null || !name.Trim().StartsWith("OU=", StringComparison.OrdinalIgnoreCase)
                || parent.Rec.IsPrincipal || parent.Dn == null)
                throw new NotSupportedException("The stand-in creates only organizational units (OU=...) in the domain.");
            var ou = new Record("ou");
            ou.Set("dn", name.Trim() + "," + parent.Dn);
            Store.Commit(ou);
            return new DirectoryEntry(ou);
        }
    }
}
