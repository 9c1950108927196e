using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

// The tests share one running service and its working data.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObneBex.Tests
{
    /// <summary>
    /// Calls the running service's JSON endpoints (OBNEBEX_URL) and reads the stand-ins' working data (OBNEBEX_WORK), as test.sh sets them.
    /// </summary>
    static class Service
    {
        static readonly HttpClient Client = new HttpClient();
        static readonly string Url = Environment.GetEnvironmentVariable("OBNEBEX_URL");
        public static readonly string Work = Environment.GetEnvironmentVariable("OBNEBEX_WORK");

        public static JsonNode Call(string method, object args)
        {
            HttpResponseMessage response = Client.PostAsync(Url + "/" + method,
                new StringContent(JsonSerializer.Serialize(args), Encoding.UTF8, "application/json")).Result;
            string body = response.Content.ReadAsStringAsync().Result;
            Assert.True(response.IsSuccessStatusCode, method + ": " + body);
            return JsonNode.Parse(body)["d"];
        }

        public static JsonArray Site(string className)
        {
            return (JsonArray)JsonNode.Parse(File.ReadAllText(Path.Combine(Work, "site.json")))[className];
        }

        /// <summary>The LDIF lines of the directory entry named CN=cn, each ending in a line break, or null.</summary>
        public static string Entry(string cn)
        {
            return Ldif().Split("\n\n").Where(e => e.StartsWith("dn: CN=" + cn + ",")).Select(e => e + "\n").FirstOrDefault();
        }

        public static string Ldif()
        {
            return File.ReadAllText(Path.Combine(Work, "directory.ldif"));
        }
    }
}
