// Stand-in, not the real directory: the plain text account store behind the stand-in
// AccountManagement and DirectoryEntry types. The file is read fresh on every lookup and rewritten,
// under a lock file, on every change, so separate processes see each other's changes.
//
// Path: $DS_ACCOUNT_STORE, or AccountStore.txt beside the program. One record a line, fields split
// by tabs: a kind (user, group, ou, policy), then key=value pairs. A key ending in :int holds an
// int (userAccountControl:int=512); any other value is a string. In values \t, \n, \r and \\ stand
// for tab, newline, carriage return and backslash. Lines starting with # and blank lines are kept.
//   user    scope=machine|domain  sAMAccountName  cn  userPrincipalName  displayName  description
//           givenName  sn  mail  enabled  lockedOut  userCannotChangePassword (true/false)
//           passwordSha256 (lowercase hex of the UTF-8 password)  container (DN, domain only)
//           and any attribute set through DirectoryEntry (company, telephoneNumber, ...)
//   group   scope  sAMAccountName  cn  member (comma separated SAM names of the same scope)
//   ou      dn=OU=A,DC=corp,DC=example
//   policy  minPasswordLength=8
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace AccountDirectoryStandIn
{
    /// <summary>One record of the store, or a principal's working copy of one.</summary>
    internal sealed class Record
    {
        public readonly string Kind;
        public readonly Dictionary<string, object> Attrs = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Attributes changed since the record was read or last written.</summary>
        public readonly HashSet<string> Dirty = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Key under which the record is in the file; null while it is not.</summary>
        public string StoredKey;

        public Record(string kind) { Kind = kind; }

        public bool IsPrincipal => Kind == "user" || Kind == "group";
        public bool Domain => string.Equals(Get("scope"), "domain", StringComparison.OrdinalIgnoreCase);
        public string Key => Kind == "ou" ? "ou|" + Names.Norm(Get("dn"))
            : Kind + "|" + (Domain ? "domain" : "machine") + "|" + (Get("sAMAccountName") ?? "").ToLowerInvariant();

        public string Get(string name) => Attrs.TryGetValue(name, out var v) ? Convert.ToString(v, CultureInfo.InvariantCulture) : null;
        public bool Flag(string name) => Get(name) is string v && (v.Equals("true", StringComparison.OrdinalIgnoreCase) || v == "1");

        public void Set(string name, object value)
        {
            if (value == null) Attrs.Remove(name);
            else Attrs[name] = value is int || value is string ? value : Convert.ToString(value, CultureInfo.InvariantCulture);
            Dirty.Add(name);
        }

        /// <summary>Distinguished name of a domain account or group.</summary>
        public string PrincipalDn => "CN=" + Get("cn") + "," + (Get("container") ?? Names.UsersDn);

        public List<string> Members() =>
            (Get("member") ?? "").Split(',').Select(m => m.Trim()).Where(m => m != "").ToList();
        public void SetMembers(List<string> members) => Set("member", members.Count == 0 ? null : string.Join(",", members));
    }

    /// <summary>Machine and domain names, and helpers for distinguished names and ADsPaths.</summary>
    internal static class Names
    {
        public static string Machine => Environment.MachineName;
        public static string Domain => IPGlobalProperties.GetIPGlobalProperties().DomainName ?? "";
        public static string RootDn => string.Join(",", Domain.Split('.').Select(p => "DC=" + p));
        public static string UsersDn => "CN=Users," + RootDn;

        public static string Norm(string dn) => dn == null ? null : string.Join(",", dn.Split(',').Select(p => p.Trim())).ToLowerInvariant();
        public static bool SameDn(string a, string b) => a != null && Norm(a) == Norm(b);
        public static bool Eq(string a, string b) => a != null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        /// <summary>"LDAP://host/DN" or "LDAP://DN" gives the DN (ldap true); "WinNT://MACHINE/name"
        /// gives the name, and "WinNT://MACHINE" gives null (ldap false).</summary>
        public static string ParsePath(string path, out bool ldap)
        {
            ldap = path.StartsWith("LDAP://", StringComparison.OrdinalIgnoreCase);
            if (ldap)
            {
                var rest = path.Substring(7);
                int slash = rest.IndexOf('/');
                return slash >= 0 && rest.IndexOf('=') is int eq && (eq < 0 || eq > slash) ? rest.Substring(slash + 1) : rest;
            }
            if (!path.StartsWith("WinNT://", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("The stand-in knows only LDAP:// and WinNT:// paths: " + path);
            var parts = path.Substring(8).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            return parts.Length >= 2 ? parts[parts.Length - 1] : null;
        }

        public static string Sha256Hex(string text)
        {
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
        }
    }

    /// <summary>The store file as read at one moment: records, and comment lines kept as they are.</summary>
    internal sealed class Store
    {
        readonly List<object> lines = new List<object>();
        public IEnumerable<Record> Records => lines.OfType<Record>();

        public static string FilePath
        {
            get
            {
                var p = Environment.GetEnvironmentVariable("DS_ACCOUNT_STORE");
                return string.IsNullOrEmpty(p) ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AccountStore.txt") : p;
            }
        }

        public static Store Load()
        {
            var s = new Store();
            if (File.Exists(FilePath))
                foreach (var line in File.ReadAllLines(FilePath, Encoding.UTF8))
                    s.lines.Add((object)Parse(line) ?? line);
            else
                s.lines.Add("# Account store of the stand-in directory (AccountDirectoryStandIn); one record a line, tab separated.");
            return s;
        }

        public Record Find(string key) => Records.FirstOrDefault(r => r.StoredKey == key);

        public int MinPasswordLength =>
            Records.Where(r => r.Kind == "policy" && r.Attrs.ContainsKey("minPasswordLength"))
                   .Select(r => Convert.ToInt32(r.Attrs["minPasswordLength"], CultureInfo.InvariantCulture)).FirstOrDefault();

        /// <summary>Writes a record: a new one joins the file, a stored one takes the listed
        /// attributes (all changed ones when none are listed). A changed SAM name is carried into
        /// the member lists of the groups of the same scope.</summary>
        public static void Commit(Record local, IEnumerable<string> only = null)
        {
            var names = local.StoredKey == null ? local.Attrs.Keys.ToList() : (only ?? local.Dirty).ToList();
            string newKey = null;
            Update(s =>
            {
                if (local.StoredKey == null)
                {
                    if (s.Find(local.Key) != null) throw new PrincipalOperationException("The object already exists: " + local.Key);
                    s.lines.Add(local);
                    newKey = local.Key;
                    return;
                }
                var stored = s.Find(local.StoredKey) ?? throw new PrincipalOperationException("The object is no longer in the account store: " + local.StoredKey);
                var oldSam = stored.Get("sAMAccountName");
                foreach (var n in names)
                    if (local.Attrs.TryGetValue(n, out var v)) stored.Attrs[n] = v; else stored.Attrs.Remove(n);
                newKey = stored.Key;
                if (newKey != local.StoredKey && s.Find(newKey) != null) throw new PrincipalOperationException("The object already exists: " + newKey);
                var newSam = stored.Get("sAMAccountName");
                if (stored.IsPrincipal && !Names.Eq(oldSam, newSam))
                    foreach (var g in s.Records.Where(r => r.Kind == "group" && r.Domain == stored.Domain))
                    {
                        var members = g.Members();
                        if (members.RemoveAll(m => Names.Eq(m, oldSam)) > 0) { members.Add(newSam); g.SetMembers(members); }
                    }
            });
            local.Dirty.ExceptWith(names);
            local.StoredKey = newKey;
        }

        /// <summary>Reloads the named attributes (all when null) of a stored record from the file.</summary>
        public static void Refresh(Record local, string[] names)
        {
            var stored = Load().Find(local.StoredKey);
            if (stored == null) return;
            foreach (var n in names ?? stored.Attrs.Keys.Union(local.Attrs.Keys).ToArray())
            {
                if (stored.Attrs.TryGetValue(n, out var v)) local.Attrs[n] = v; else local.Attrs.Remove(n);
                local.Dirty.Remove(n);
            }
        }

        /// <summary>Reads, changes and rewrites the file while holding its lock file.</summary>
        static void Update(Action<Store> change)
        {
            var path = FilePath;
            using (TakeLock(path + ".lock"))
            {
                var s = Load();
                change(s);
                var tmp = path + ".tmp";
                File.WriteAllLines(tmp, s.lines.Select(l => l as string ?? Format((Record)l)), new UTF8Encoding(false));
                if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
            }
        }

        static IDisposable TakeLock(string lockPath)
        {
            var until = DateTime.UtcNow.AddSeconds(10);
            while (true)
            {
                try { return new FileStream(lockPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose); }
                catch (IOException) when (File.Exists(lockPath) && DateTime.UtcNow < until) { Thread.Sleep(20); }
                catch (IOException) when (File.Exists(lockPath))
                {
                    File.Delete(lockPath); // left by a process that died
                    until = DateTime.UtcNow.AddSeconds(10);
                }
            }
        }

        static Record Parse(string line)
        {
            var fields = line.Split('\t');
            var kind = fields[0].Trim().ToLowerInvariant();
            if (kind != "user" && kind != "group" && kind != "ou" && kind != "policy") return null;
            var r = new Record(kind);
            foreach (var f in fields.Skip(1))
            {
                int eq = f.IndexOf('=');
                if (eq <= 0) continue;
                string key = f.Substring(0, eq).Trim(), text = Unescape(f.Substring(eq + 1));
                if (key.EndsWith(":int", StringComparison.OrdinalIgnoreCase))
                    r.Attrs[key.Substring(0, key.Length - 4)] = int.Parse(text, CultureInfo.InvariantCulture);
                else
                    r.Attrs[key] = text;
            }
            if (r.IsPrincipal)
            {
                if (r.Get("sAMAccountName") == null && r.Get("cn") != null) r.Attrs["sAMAccountName"] = r.Get("cn");
                if (r.Get("cn") == null && r.Get("sAMAccountName") != null) r.Attrs["cn"] = r.Get("sAMAccountName");
            }
            r.StoredKey = r.Key;
            return r;
        }

        static string Format(Record r)
        {
            var sb = new StringBuilder(r.Kind);
            foreach (var kv in r.Attrs.OrderBy(kv => kv.Key == "scope" || kv.Key == "dn" ? 0 : kv.Key == "sAMAccountName" ? 1 : 2))
                sb.Append('\t').Append(kv.Key).Append(kv.Value is int ? ":int" : "").Append('=')
                  .Append(Escape(Convert.ToString(kv.Value, CultureInfo.InvariantCulture)));
            return sb.ToString();
        }

        static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");

        static string Unescape(string s)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 == s.Length) { sb.Append(s[i]); continue; }
                char c = s[++i];
                sb.Append(c == 't' ? '\t' : c == 'n' ? '\n' : c == 'r' ? '\r' : c);
            }
            return sb.ToString();
        }
    }
}
