/*
 * Exercises the service's configuration-manager endpoints end to end: each test posts a JSON
 * request through Call, then checks the effect either through another endpoint (GetComputerInfo,
 * GetPrimaryUsers) or by reading site.json through Site. The private helpers wrap those lookups so
 * tests can compare collection IDs, primary users and PXE advertisement rows directly. All tests
 * share one running service and its data, and tests do not run in parallel, so the tests mostly
 * work on separate computer names and resource IDs.
 */
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;
using static ObneBex.Tests.Service;

namespace ObneBex.Tests
{
    public class ConfigurationManagerTests
    {
        /// <summary>
        /// Returns the "d" payload of GetComputerInfo, or null when nothing matches; tests pass
        /// empty strings for the keys they don't search by.
        /// </summary>
        static JsonNode Info(string name, string uuid = "", string mac = "")
        {
            return Call("GetComputerInfo", new { CompName = name, CompUUID = uuid, CompMAC = mac });
        }

        /// <summary>
        /// Keeps the service's order of MemberOfCollections; indexing a null Info result throws, so
        /// call it only for a computer that exists.
        /// </summary>
        static string[] Collections(string name)
        {
            return Info(name)["MemberOfCollections"].AsArray().Select(c => (string)c["CollectionID"]).ToArray();
        }

        /// <summary>
        /// Reads the advertisement rows straight from site.json rather than through the service,
        /// and is true if any row carries the resource ID.
        /// </summary>
        static bool HasPxeFlag(int resourceId)
        {
            return Site("SMS_LastPXEAdvertisement").Any(a => (int)a["ResourceID"] == resourceId);
        }

        /// <summary>
        /// Assert.Empty on this result needs the service to return an empty array rather than null,
        /// because AsArray on a null node throws.
        /// </summary>
        static string[] PrimaryUsers(string name)
        {
            return Call("GetPrimaryUsers", new { CompName = name, CompUUID = "", CompMAC = "" }).AsArray().Select(u => (string)u).ToArray();
        }

        [Fact]
        public void AddToAndRemoveFromCollections()
        {
            // CollID packs several collection IDs separated by colons; Assert.Equal below compares
            // in order.
            Call("AddToCollection", new { CompName = "PC101", CompUUID = "", CompMAC = "", CollID = "PS100012:PS100013" });
            Assert.Equal(new[] { "PS100012", "PS100013" }, Collections("PC101"));
            // Member 0 is PS100012, as the line above shows, so this checks the name the service
            // attaches to that collection.
            Assert.Equal("Software 7-Zip", (string)Info("PC101")["MemberOfCollections"][0]["Name"]);

            // The same colon list must leave no membership at all, so PC101 is expected to start
            // in no other collection.
            Call("RemoveFromCollection", new { CompName = "PC101", CompUUID = "", CompMAC = "", CollID = "PS100012:PS100013" });
            Assert.Empty(Collections("PC101"));
        }

        [Fact]
        public void RemoveFromOSDCollectionClearsThePxeFlag()
        {
            // Besides the removal, the advertisement row for resource 16777221 must be gone from
            // site.json.
            Call("RemoveFromOSDCollection", new { CompName = "PC102", CompUUID = "", CompMAC = "", CollID = "PS100010" });
            Assert.Empty(Collections("PC102"));
            Assert.False(HasPxeFlag(16777221));
        }

        [Fact]
        public void RemoveFromOSDCollDeleteUDAAlsoDeletesTheAffinity()
        {
            // Removing two collections leaves only PS100013, so PC103 starts in all three; the
            // call must also clear its advertisement row and primary users.
            Call("RemoveFromOSDCollDeleteUDA", new { CompName = "PC103", CompUUID = "", CompMAC = "", CollID = "PS100010:PS100011" });
            Assert.Equal(new[] { "PS100013" }, Collections("PC103"));
            Assert.False(HasPxeFlag(16777222));
            Assert.Empty(PrimaryUsers("PC103"));
        }

        [Fact]
        public void ClearPXEFlagClearsOnlyThatComputer()
        {
            Call("ClearPXEFlag", new { CompName = "PC104", CompUUID = "", CompMAC = "" });
            Assert.False(HasPxeFlag(16777223));
            // Another resource's advertisement row must survive, showing the clear is scoped to
            // PC104.
            Assert.True(HasPxeFlag(16777230));
        }

        [Fact]
        public void DeleteUnKnownSystemDeletesTheUnknownsWithThatMac()
        {
            // The result is the number of deleted records, two here; afterwards one Unknown
            // record, 16777233, remains in site.json.
            Assert.Equal(2, (int)Call("DeleteUnKnownSystem", new { MacAddress = "00:15:5d:0f:0f:01" }));
            Assert.Equal(new[] { 16777233 }, Site("SMS_R_System").Where(s => (string)s["Name"] == "Unknown").Select(s => (int)s["ResourceID"]));
        }

        [Fact]
        public void DeleteDiscoveredSystemsKeepsTheImportedRecord()
        {
            // The name is sent in lower case against records named PC120, and of those only
            // 16777240 may remain.
            Call("DeleteDiscoveredSystems", new { ComputerName = "pc120" });
            Assert.Equal(new[] { 16777240 }, Site("SMS_R_System").Where(s => (string)s["Name"] == "PC120").Select(s => (int)s["ResourceID"]));
        }

        [Fact]
        public void DriverPackageComesFromTheSaveMap()
        {
            JsonNode driver = Call("GetDriverPackageForComputer", new { Vendor = "Dell Inc.", Model = "Latitude 7440", OsId = "PS100051" });
            Assert.Equal("PS100101", (string)driver["PkgID"]);
            Assert.Equal("Drivers - Dell Latitude 7440", (string)driver["Name"]);
            Assert.False((bool)driver["Recurse"]);
            Assert.True((bool)driver["Unsigned"]);

            // An empty model or unknown OsId gives a null result rather than an error, since Call
            // asserts a success status.
            Assert.Null(Call("GetDriverPackageForComputer", new { Vendor = "Dell Inc.", Model = "", OsId = "PS100051" }));
            Assert.Null(Call("GetDriverPackageForComputer", new { Vendor = "Dell Inc.", Model = "Latitude 7440", OsId = "PS199999" }));
        }

        [Fact]
        public void ImportComputerToSCCMAddsItToTheCollection()
        {
            // The MAC is sent with dashes and read back with colons; the UUID is later looked up
            // in lower case and must find the same ResourceId.
            Call("ImportComputerToSCCM", new { NetBiosName = "PC130", UUID = "4C4C4544-0031-3010-8031-B1C04F313330", MacAddress = "00-15-5D-01-01-30", AddToCollID = "PS100013" });
            JsonNode computer = Info("PC130");
            Assert.Equal("00:15:5D:01:01:30", (string)computer["MacAddresses"][0]);
            Assert.Equal("PS100013", (string)computer["MemberOfCollections"][0]["CollectionID"]);
            Assert.Equal((string)computer["ResourceId"], (string)Info("", "4c4c4544-0031-3010-8031-b1c04f313330")["ResourceId"]);
        }

        [Fact]
        public void UpdateCollectionRequestsARefreshOfEach()
        {
            // Every SMS_Collection row with either ID must then carry a LastRefreshRequest value.
            Call("UpdateCollection", new { CollectionID = "PS100014:SMS00001" });
            Assert.All(Site("SMS_Collection").Where(c => (string)c["CollectionID"] is "PS100014" or "SMS00001"), c => Assert.NotNull(c["LastRefreshRequest"]));
        }

        [Fact]
        public void DeleteComputerFromSCCM()
        {
            // Checking existence first shows that the later null comes from the delete.
            Assert.NotNull(Info("PC105"));
            Call("DeleteComputerFromSCCM", new { CompName = "PC105" });
            Assert.Null(Info("PC105"));
        }

        [Fact]
        public void CreateAndDeleteUserDeviceAffinity()
        {
            Call("CreateUDA", new { CompName = "PC108", CompUUID = "", CompMAC = "", UserName = @"CORP\bjones" });
            Assert.Equal(new[] { @"CORP\bjones" }, PrimaryUsers("PC108"));

            // DeleteUDA names no user, yet the primary users of PC108 must end up empty.
            Call("DeleteUDA", new { CompName = "PC108", CompUUID = "", CompMAC = "" });
            Assert.Empty(PrimaryUsers("PC108"));
        }

        [Fact]
        public void FilteredCollectionListMatchesStartAndEnd()
        {
            // Lower-case filters still match, and the IDs come back in the order PS100010,
            // PS100011; a filter that matches nothing gives null, not an empty array.
            JsonArray collections = Call("GetFilteredCollectionList", new { StartsWith = "osd ", EndsWith = "deploy" }).AsArray();
            Assert.Equal(new[] { "PS100010", "PS100011" }, collections.Select(c => (string)c["CollectionID"]));
            Assert.Null(Call("GetFilteredCollectionList", new { StartsWith = "OSD", EndsWith = "Pilot" }));
        }

        [Fact]
        public void ComputerInfoFoundByUuidNameOrMac()
        {
            // A lower-case name finds PC106, whose ResourceId comes back as the string "16777225".
            JsonNode byName = Info("pc106");
            Assert.Equal("16777225", (string)byName["ResourceId"]);
            Assert.Equal(new[] { "PS100012" }, byName["MemberOfCollections"].AsArray().Select(c => (string)c["CollectionID"]));
            Assert.Equal("PC106", (string)Info("", "4C4C4544-0031-3010-8031-B1C04F303036")["Name"]);
            Assert.Equal("PC106", (string)Info("", "", "00:15:5d:01:11:06")["Name"]);
            Assert.Null(Info("PC999", "4C4C4544-0000-0000-0000-000000000000", "00:00:00:00:00:00"));
        }

        [Fact]
        public void ResourceIsFoundByUuidThenNameThenMac()
        {
            // The UUID wins over a name and MAC of other computers (PC107); with an unknown UUID
            // the name wins over the MAC (PC109); with both unknown the MAC alone finds PC111.
            Assert.Equal("PC107", (string)Info("PC109", "4C4C4544-0031-3010-8031-B1C04F303037", "00:15:5D:01:01:11")["Name"]);
            Assert.Equal("PC109", (string)Info("PC109", "4C4C4544-0000-0000-0000-000000000000", "00:15:5D:01:01:11")["Name"]);
            Assert.Equal("PC111", (string)Info("PC999", "4C4C4544-0000-0000-0000-000000000000", "00:15:5D:01:01:11")["Name"]);
        }

        [Fact]
        public void LowestResourceIdWinsForANameHeldTwice()
        {
            // Two resources are named PC121; the lower ID, 16777241, is returned, and its UUID
            // confirms which record was read.
            JsonNode computer = Info("PC121");
            Assert.Equal("16777241", (string)computer["ResourceId"]);
            Assert.Equal("4C4C4544-0031-3010-8031-B1C04F313231", (string)computer["UUID"]);
        }
    }
}
