// Stand-in for the Configuration Manager SDK and site: a small SMS Provider in process.
// The site's objects live in one JSON file (class name -> list of objects) named by the
// environment variable SMS_PROVIDER_STORE; Connect loads it and each change writes it back.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.ConfigurationManagement.ManagementProvider;
using Newtonsoft.Json.Linq;

namespace Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine
{
    public class WqlConnectionManager : IDisposable
    {
        private static readonly object FileLock = new object();
        private string storePath;
        internal JObject Site;

        public WqlConnectionManager()
        {
            QueryProcessor = new WqlQueryProcessor(this);
        }

        public WqlQueryProcessor QueryProcessor { get; private set; }

        /// <summary>
        /// The server argument only appears in the error text; the real SDK's Connect opens a
        /// connection to the SMS Provider on that server.
        /// </summary>
        public bool Connect(string server)
        {
            storePath = Environment.GetEnvironmentVariable("SMS_PROVIDER_STORE");
            if (String.IsNullOrEmpty(storePath) || !File.Exists(storePath))
                throw new SmsException("No site store for " + server + ": set SMS_PROVIDER_STORE");
            lock (FileLock) Site = JObject.Parse(File.ReadAllText(storePath));
            return true;
        }

        /// <summary>
        /// Close does nothing here and objects stay usable; the SDK's Close releases the provider
        /// connection.
        /// </summary>
        public void Close() { }

        public void Dispose() { Close(); }

        internal void Save()
        {
            lock (FileLock) File.WriteAllText(storePath, Site.ToString());
        }

        internal JArray Objects(string className)
        {
            JArray objects = Site.GetValue(className, StringComparison.OrdinalIgnoreCase) as JArray;
            if (objects == null) throw new SmsException("Invalid class: " + className);
            return objects;
        }

        public IResultObject CreateInstance(string className)
        {
            Objects(className);
            return new WqlResultObject(this, className, new JObject());
        }

        public IResultObject GetInstance(string objectPath)
        {
            Match path = Regex.Match(objectPath, "^(\\w+)\\.(\\w+)=\"?(.*?)\"?$");
            if (path.Success)
            {
                WqlCondition key = new WqlCondition(path.Groups[2].Value, path.Groups[3].Value);
                foreach (JObject item in Objects(path.Groups[1].Value))
                    if (key.Matches(item)) return new WqlResultObject(this, path.Groups[1].Value, item);
            }
            throw new SmsException("Not found: " + objectPath);
        }

        public IResultObject ExecuteMethod(string className, string methodName, Dictionary<string, object> parameters)
        {
            JObject result = new JObject();
            switch (((JProperty)Objects(className).Parent).Name + "." + methodName)
            {
                case "SMS_Site.ImportMachineEntry":
                    JArray systems = Objects("SMS_R_System");
                    string mac = (string)parameters["MACAddress"];
                    if ((bool)parameters["OverwriteExistingRecord"])
                    {
                        WqlCondition sameGuid = new WqlCondition("SMBIOSGUID", (string)parameters["SMBIOSGUID"]);
                        WqlCondition sameMac = new WqlCondition("MACAddresses", mac);
                        foreach (JObject item in systems.ToList())
                            if (sameGuid.Matches(item) || sameMac.Matches(item)) item.Remove();
                    }
                    long resourceId = systems.Select(s => (long)ResultProperty.Get((JObject)s, "ResourceID"))
                        .Where(id => id < 2000000000).DefaultIfEmpty(16777215).Max() + 1;
                    systems.Add(new JObject(new JProperty("Name", parameters["NetbiosName"]),
                        new JProperty("ResourceID", resourceId), new JProperty("SMBIOSGUID", parameters["SMBIOSGUID"]),
                        new JProperty("MACAddresses", new JArray(mac))));
                    result["ResourceID"] = resourceId;
                    break;
                case "SMS_Collection.ClearLastNBSAdvForMachines":
                    string[] ids = ((IEnumerable)parameters["ResourceIDs"]).Cast<object>().Select(Convert.ToString).ToArray();
                    foreach (JObject item in Objects("SMS_LastPXEAdvertisement").ToList())
                        if (ids.Contains((string)ResultProperty.Get(item, "ResourceID"))) item.Remove();
                    result["StatusCode"] = 0;
                    break;
                case "SMS_UserMachineRelationship.CreateRelationship":
                    Objects(className).Add(new JObject(
                        new JProperty("ResourceID", Convert.ToInt64(parameters["MachineResourceId"])),
                        new JProperty("UniqueUserName", parameters["UserAccountName"]), new JProperty("IsActive", 1),
                        new JProperty("Types", new JArray(parameters["TypeId"])), new JProperty("Sources", new JArray(parameters["SourceId"]))));
                    break;
                default:
                    throw new SmsException("Invalid method: " + className + "." + methodName);
            }
            Save();
            return new WqlResultObject(this, "__PARAMETERS", result);
        }
    }

    public class WqlQueryProcessor
    {
        /// <summary>
        /// Only SELECT * FROM a class with an optional WHERE of AND-joined = or LIKE terms on
        /// quoted literals is accepted; OR, NOT, other operators, unquoted numbers and property
        /// lists, which WQL allows, throw SmsException here.
        /// </summary>
        private static readonly Regex Select = new Regex(@"^\s*SELECT\s+\*\s+FROM\s+(\w+)(?:\s+WHERE\s+(.*))?$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex Condition = new Regex(@"\G\s*(AND\s+)?(?:(UPPER)\(\s*(\w+)\s*\)|(\w+))\s*(=|LIKE)\s*'((?:[^'\\]|\\.)*)'\s*", RegexOptions.IgnoreCase);
        private readonly WqlConnectionManager connection;

        internal WqlQueryProcessor(WqlConnectionManager connection)
        {
            this.connection = connection;
        }

        public WqlQueryResultsObject ExecuteQuery(string query)
        {
            Match select = Select.Match(query);
            if (!select.Success) throw new SmsException("Invalid query: " + query);
            string where = select.Groups[2].Value.Trim();
            if (where.StartsWith("(") && where.EndsWith(")")) where = where.Substring(1, where.Length - 2);

            List<WqlCondition> conditions = new List<WqlCondition>();
            int at = 0;
            while (at < where.Length)
            {
                Match m = Condition.Match(where, at);
                if (!m.Success || m.Groups[1].Success != (at > 0)) throw new SmsException("Invalid query: " + query);
                conditions.Add(new WqlCondition(m.Groups[3].Success ? m.Groups[3].Value : m.Groups[4].Value,
                    Regex.Replace(m.Groups[6].Value, @"\\(.)", "$1"), m.Groups[2].Success, m.Groups[5].Value.ToUpper() == "LIKE"));
                at += m.Length;
            }

            string className = select.Groups[1].Value;
            return new WqlQueryResultsObject(connection.Objects(className).Cast<JObject>()
                .Where(item => conditions.All(c => c.Matches(item)))
                .Select(item => new WqlResultObject(connection, className, item)).ToList());
        }
    }

    /// <summary>
    /// Prop = 'lit', UPPER(Prop) = 'lit' or UPPER(Prop) LIKE 'pattern' (% is any run of characters).
    /// An array property matches when one element does; numbers and booleans compare by their text.
    /// </summary>
    internal class WqlCondition
    {
        private readonly string property;
        private readonly bool upper;
        private readonly Regex pattern;

        internal WqlCondition(string property, string literal, bool upper = false, bool like = false)
        {
            this.property = property;
            this.upper = upper;
            // Only % is a wildcard here; WQL's _ and [ ] wildcards are matched as literal text.
            string text = like ? String.Join(".*", literal.Split('%').Select(Regex.Escape)) : Regex.Escape(literal);
            pattern = new Regex("^" + text + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        internal bool Matches(JObject item)
        {
            JToken value = ResultProperty.Get(item, property);
            if (value == null) return false;
            return (value is JArray ? value.Children().ToArray() : new[] { value }).Any(v => pattern.IsMatch(Text(v)));
        }

        private string Text(JToken value)
        {
            string text = value.Type == JTokenType.Boolean ? ((bool)value ? "1" : "0") : (string)value;
            return upper ? text.ToUpperInvariant() : text;
        }
    }

    public class WqlQueryResultsObject : IEnumerable<WqlResultObject>
    {
        private readonly List<WqlResultObject> results;

        internal WqlQueryResultsObject(List<WqlResultObject> results)
        {
            this.results = results;
        }

        public IEnumerator<WqlResultObject> GetEnumerator() { return results.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class WqlResultObject : IResultObject
    {
        private readonly WqlConnectionManager connection;
        private readonly string className;
        private readonly JObject item;

        internal WqlResultObject(WqlConnectionManager connection, string className, JObject item)
        {
            this.connection = connection;
            this.className = className;
            this.item = item;
        }

        public ResultProperty this[string name]
        {
            get { return new ResultProperty(item, name); }
        }

        public void Delete()
        {
            item.Remove();
            connection.Save();
        }

        public IResultObject ExecuteMethod(string methodName, Dictionary<string, object> parameters)
        {
            if (!String.Equals(className, "SMS_Collection", StringComparison.OrdinalIgnoreCase))
                throw new SmsException("Invalid method: " + className + "." + methodName);
            string collectionId = this["CollectionID"].StringValue;
            switch (methodName)
            {
                // The rule takes effect at once as a direct row in SMS_FullCollectionMembership;
                // on a site, AddMembershipRule changes the collection's rules and membership
                // follows only when the collection is evaluated.
                case "AddMembershipRule":
                case "DeleteMembershipRule":
                    IResultObject rule = (IResultObject)parameters["collectionRule"];
                    JArray members = connection.Objects("SMS_FullCollectionMembership");
                    WqlCondition sameCollection = new WqlCondition("CollectionID", collectionId);
                    WqlCondition sameResource = new WqlCondition("ResourceID", rule["ResourceID"].StringValue);
                    WqlCondition direct = new WqlCondition("IsDirect", "1");
                    List<JToken> present = members.Where(m => sameCollection.Matches((JObject)m) && sameResource.Matches((JObject)m) && direct.Matches((JObject)m)).ToList();
                    if (methodName == "DeleteMembershipRule")
                        present.ForEach(m => m.Remove());
                    else if (present.Count == 0)
                        members.Add(new JObject(new JProperty("CollectionID", collectionId),
                            new JProperty("ResourceID", rule["ResourceID"].IntegerValue),
                            new JProperty("Name", rule["RuleName"].StringValue), new JProperty("IsDirect", 1)));
                    break;
                case "RequestRefresh":
                    // Only a timestamp is recorded; no membership evaluation happens, unlike on a
                    // site.
                    item["LastRefreshRequest"] = DateTime.Now.ToString("o");
                    break;
                default:
                    throw new SmsException("Invalid method: " + className + "." + methodName);
            }
            connection.Save();
            return new WqlResultObject(connection, "__PARAMETERS", new JObject(new JProperty("ReturnValue", 0)));
        }
    }
}
