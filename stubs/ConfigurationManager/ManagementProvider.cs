// Stand-in for the Configuration Manager SDK and site: the result types that the
// service reads. The site's objects are JSON objects held by WqlConnectionManager.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Microsoft.ConfigurationManagement.ManagementProvider
{
    public class SmsException : Exception
    {
        public SmsException(string message) : base(message) { }
    }

    public interface IResultObject
    {
        ResultProperty this[string name] { get; }
        void Delete();
        IResultObject ExecuteMethod(string methodName, Dictionary<string, object> parameters);
    }

    /// <summary>
    /// One property of a site object; a property the object lacks reads as null (0 as integer).
    /// </summary>
    public class ResultProperty
    {
        private readonly JObject owner;
        private readonly string name;

        internal ResultProperty(JObject owner, string name)
        {
            this.owner = owner;
            this.name = name;
        }

        internal static JToken Get(JObject owner, string name)
        {
            JToken value = owner.GetValue(name, StringComparison.OrdinalIgnoreCase);
            return value == null || value.Type == JTokenType.Null ? null : value;
        }

        public string StringValue
        {
            get { JToken value = Get(owner, name); return value == null ? null : (string)value; }
            set
            {
                JProperty property = owner.Property(name, StringComparison.OrdinalIgnoreCase);
                if (property != null) property.Value = value;
                else owner[name] = value;
            }
        }

        public int IntegerValue
        {
            get { JToken value = Get(owner, name); return value == null ? 0 : Convert.ToInt32(((JValue)value).Value, CultureInfo.InvariantCulture); }
        }

        public string[] StringArrayValue
        {
            get
            {
                JToken value = Get(owner, name);
                if (value == null) return null;
                return value is JArray ? value.Select(v => (string)v).ToArray() : new[] { (string)value };
            }
        }
    }
}
