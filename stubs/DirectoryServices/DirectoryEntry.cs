// Stand-in for Active Directory and ADSI: the System.DirectoryServices types that the
// service calls, bound to the in-process directory of DirectoryStore.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace System.DirectoryServices
{
    public class DirectoryEntry : IDisposable
    {
        private string dn;
        internal Dictionary<string, List<string>> Cache;

        /// <summary>
        /// "LDAP://DN" binds to that entry; "LDAP://domain" (no '='), empty or null to the directory's root.
        /// </summary>
        public DirectoryEntry(string path)
        {
            string target = Regex.Replace(path ?? "", "^LDAP://", "", RegexOptions.IgnoreCase);
            dn = target.Contains("=") ? target : null;
        }

        internal LdapEntry Bind()
        {
            LdapEntry entry = DirectoryStore.Find(dn);
            if (entry == null) throw new COMException("There is no such object on the server.");
            return entry;
        }

        internal string Dn
        {
            get { lock (DirectoryStore.Sync) return Bind().Dn; }
        }

        public string Name
        {
            get { return Dn.Split(',')[0]; }
        }

        public Guid Guid
        {
            get { lock (DirectoryStore.Sync) return new Guid(Bind().Attributes["objectGUID"][0]); }
        }

        public PropertyCollection Properties
        {
            get
            {
                lock (DirectoryStore.Sync)
                    if (Cache == null) Cache = Bind().Attributes.ToDictionary(a => a.Key, a => a.Value.ToList(), StringComparer.OrdinalIgnoreCase);
                return new PropertyCollection(this);
            }
        }

        public void CommitChanges()
        {
            if (Cache == null) return;
            lock (DirectoryStore.Sync)
            {
                Bind().Attributes = Cache.Where(a => a.Value.Count > 0 && !PropertyValueCollection.Computed(a.Key))
                    .ToDictionary(a => a.Key, a => a.Value.ToList(), StringComparer.OrdinalIgnoreCase);
                DirectoryStore.Save();
            }
        }

        public void DeleteTree()
        {
            lock (DirectoryStore.Sync) DirectoryStore.Relocate(Bind().Dn, null);
        }

        public void MoveTo(DirectoryEntry newParent, string newName)
        {
            lock (DirectoryStore.Sync)
            {
                string newDn = newName + "," + newParent.Bind().Dn;
                if (DirectoryStore.IsUnder(newParent.Bind().Dn, Bind().Dn))
                    throw new COMException("An object cannot be moved into its own subtree.");
                DirectoryStore.Relocate(Bind().Dn, newDn);
                dn = newDn;
            }
        }

        public void Close()
        {
            Cache = null;
        }

        public void Dispose()
        {
            Close();
        }
    }

    public class PropertyCollection
    {
        private readonly DirectoryEntry entry;

        internal PropertyCollection(DirectoryEntry entry)
        {
            this.entry = entry;
        }

        public PropertyValueCollection this[string propertyName]
        {
            get { return new PropertyValueCollection(entry, propertyName); }
        }
    }

    /// <summary>
    /// The values of one attribute: distinguishedName and memberOf computed, userAccountControl an integer.
    /// </summary>
    public class PropertyValueCollection : IEnumerable
    {
        private readonly DirectoryEntry entry;
        private readonly string name;

        internal PropertyValueCollection(DirectoryEntry entry, string name)
        {
            this.entry = entry;
            this.name = name;
        }

        internal static bool Computed(string name)
        {
            return name.Equals("distinguishedName", StringComparison.OrdinalIgnoreCase) || name.Equals("memberOf", StringComparison.OrdinalIgnoreCase);
        }

        private List<string> Stored
        {
            get { return DirectoryStore.Values(entry.Cache, name); }
        }

        private List<object> Read()
        {
            List<string> values;
            if (name.Equals("distinguishedName", StringComparison.OrdinalIgnoreCase)) values = new List<string> { entry.Dn };
            else if (name.Equals("memberOf", StringComparison.OrdinalIgnoreCase))
                lock (DirectoryStore.Sync) values = DirectoryStore.MemberOf(entry.Dn);
            else values = Stored;
            if (name.Equals("userAccountControl", StringComparison.OrdinalIgnoreCase))
                return values.Select(v => (object)int.Parse(v, CultureInfo.InvariantCulture)).ToList();
            // Every attribute but userAccountControl comes back as strings, whereas ADSI returns
            // each by its syntax, such as objectGUID and objectSid as byte arrays and large
            // integers like ms-Mcs-AdmPwdExpirationTime as COM objects.
            return values.Cast<object>().ToList();
        }

        public object Value
        {
            get
            {
                List<object> values = Read();
                return values.Count == 0 ? null : values.Count == 1 ? values[0] : values.ToArray();
            }
            set
            {
                Clear();
                if (value != null) Add(value);
            }
        }

        public int Add(object value)
        {
            Stored.Add(Convert.ToString(value, CultureInfo.InvariantCulture));
            return Stored.Count - 1;
        }

        public void Remove(object value)
        {
            Stored.RemoveAll(v => String.Equals(v, Convert.ToString(value, CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase));
        }

        public void Clear()
        {
            Stored.Clear();
        }

        public IEnumerator GetEnumerator()
        {
            return Read().GetEnumerator();
        }
    }

    public class DirectorySearcher : IDisposable
    {
        private readonly DirectoryEntry searchRoot;

        public DirectorySearcher(DirectoryEntry searchRoot)
        {
            this.searchRoot = searchRoot;
            PropertiesToLoad = new StringCollection();
        }

        public string Filter { get; set; }

        /// <summary>
        /// Kept but never read; FindOne ignores it.
        /// </summary>
        public StringCollection PropertiesToLoad { get; private set; }

        /// <summary>
        /// The first entry in the subtree under the search root that the filter matches, or null.
        /// </summary>
        public SearchResult FindOne()
        {
            lock (DirectoryStore.Sync)
            {
                int at = 0;
                // Only & of equality terms is understood; the |, ! and * wildcard and comparison
                // forms of LDAP filters either throw ArgumentException or compare as literal text
                // here.
                Func<LdapEntry, bool> filter = DirectoryStore.ParseFilter(Filter, ref at);
                string root = searchRoot.Dn;
                LdapEntry found = DirectoryStore.Entries.FirstOrDefault(e => DirectoryStore.IsUnder(e.Dn, root) && filter(e));
                return found == null ? null : new SearchResult(found.Dn);
            }
        }

        public void Dispose() { }
    }

    public class SearchResult
    {
        private readonly string dn;

        internal SearchResult(string dn)
        {
            this.dn = dn;
        }

        public DirectoryEntry GetDirectoryEntry()
        {
            return new DirectoryEntry("LDAP://" + dn);
        }
    }
}
