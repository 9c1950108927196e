// Stand-in for Active Directory and ADSI: the directory itself, kept in process.
// It lives in one LDIF file named by the environment variable AD_DIRECTORY_STORE,
// read at first use and written back after each change.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace System.DirectoryServices
{
    internal class LdapEntry
    {
        public string Dn;
        public Dictionary<string, List<string>> Attributes = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
    }

    internal static class DirectoryStore
    {
        public static readonly object Sync = new object();
        private static List<LdapEntry> entries;

        public static List<LdapEntry> Entries
        {
            get
            {
                if (entries == null) entries = Load();
                return entries;
            }
        }

        private static string StorePath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("AD_DIRECTORY_STORE");
                if (String.IsNullOrEmpty(path)) throw new InvalidOperationException("The server is not operational: set AD_DIRECTORY_STORE");
                return path;
            }
        }

        private static List<LdapEntry> Load()
        {
            List<LdapEntry> list = new List<LdapEntry>();
            LdapEntry entry = null;
            // Only plain "name: value" lines are read; LDIF's base64 "name::" values and folded
            // continuation lines are not decoded as the format defines them.
            foreach (string line in File.ReadAllLines(StorePath))
            {
                int colon = line.IndexOf(':');
                if (colon < 0) { entry = null; continue; }
                string name = line.Substring(0, colon), value = line.Substring(colon + 1).Trim();
                if (name == "dn") list.Add(entry = new LdapEntry { Dn = value });
                else Values(entry.Attributes, name).Add(value);
            }
            return list;
        }

        public static void Save()
        {
            StringBuilder ldif = new StringBuilder();
            foreach (LdapEntry entry in Entries)
            {
                // Values are written as plain text after "name: ", without the base64 form that
                // LDIF uses for values that begin with a space or colon, contain line breaks or
                // are not ASCII.
                ldif.Append("dn: ").AppendLine(entry.Dn);
                foreach (KeyValuePair<string, List<string>> attribute in entry.Attributes)
                    foreach (string value in attribute.Value)
                        ldif.Append(attribute.Key).Append(": ").AppendLine(value);
                ldif.AppendLine();
            }
            File.WriteAllText(StorePath, ldif.ToString());
        }

        public static List<string> Values(Dictionary<string, List<string>> attributes, string name)
        {
            List<string> values;
            if (!attributes.TryGetValue(name, out values)) attributes[name] = values = new List<string>();
            return values;
        }

        public static bool SameDn(string a, string b)
        {
            return String.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsUnder(string dn, string parent)
        {
            return SameDn(dn, parent) || dn.EndsWith("," + parent, StringComparison.OrdinalIgnoreCase);
        }

        public static LdapEntry Find(string dn)
        {
            return dn == null ? Entries.First() : Entries.FirstOrDefault(e => SameDn(e.Dn, dn));
        }

        /// <summary>
        /// The back-link of the groups' member values, as Active Directory computes it.
        /// </summary>
        public static List<string> MemberOf(string dn)
        {
            return Entries.Where(g => g.Attributes.ContainsKey("member") && g.Attributes["member"].Any(m => SameDn(m, dn)))
                .Select(g => g.Dn).ToList();
        }

        /// <summary>
        /// Renames (newDn) or removes (newDn null) the entry at dn, the entries below it and the member values naming them.
        /// </summary>
        public static void Relocate(string dn, string newDn)
        {
            Func<string, string> rename = old => newDn == null ? null : newDn + old.Substring(dn.Length);
            foreach (LdapEntry entry in Entries.Where(e => IsUnder(e.Dn, dn)).ToList())
            {
                if (newDn == null) Entries.Remove(entry);
                else entry.Dn = rename(entry.Dn);
            }
            foreach (LdapEntry entry in Entries.Where(e => e.Attributes.ContainsKey("member")))
            {
                List<string> members = entry.Attributes["member"];
                entry.Attributes["member"] = members.Select(m => IsUnder(m, dn) ? rename(m) : m).Where(m => m != null).ToList();
            }
            Save();
        }

        /// <summary>
        /// An LDAP filter: &amp; of (attribute=value) terms, a term in extra parentheses accepted;
        /// \XX escapes decoded; objectCategory=person matches a category DN starting CN=Person.
        /// </summary>
        public static Func<LdapEntry, bool> ParseFilter(string filter, ref int at)
        {
            Expect(filter, ref at, '(');
            Func<LdapEntry, bool> result;
            if (filter[at] == '&')
            {
                List<Func<LdapEntry, bool>> terms = new List<Func<LdapEntry, bool>>();
                for (at++; filter[at] == '('; ) terms.Add(ParseFilter(filter, ref at));
                result = e => terms.All(t => t(e));
            }
            else if (filter[at] == '(')
                result = ParseFilter(filter, ref at);
            else
            {
                int end = filter.IndexOf(')', at), equals = filter.IndexOf('=', at);
                if (equals < 0 || equals > end) throw new ArgumentException("The (" + filter + ") search filter is invalid.");
                string name = filter.Substring(at, equals - at);
                string value = Regex.Replace(filter.Substring(equals + 1, end - equals - 1), @"\\([0-9a-fA-F]{2})",
                    m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());
                at = end;
                result = e => e.Attributes.ContainsKey(name) && e.Attributes[name].Any(v => String.Equals(v, value, StringComparison.OrdinalIgnoreCase)
                    || (name.Equals("objectCategory", StringComparison.OrdinalIgnoreCase) && v.StartsWith("CN=" + value + ",", StringComparison.OrdinalIgnoreCase)));
            }
            Expect(filter, ref at, ')');
            return result;
        }

        private static void Expect(string filter, ref int at, char c)
        {
            if (at >= filter.Length || filter[at] != c) throw new ArgumentException("The (" + filter + ") search filter is invalid.");
            at++;
        }
    }
}
