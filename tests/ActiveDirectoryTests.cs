/*
 * Tests the service's Active Directory operations end to end. Each test sends one operation
 * through Call with an anonymous object of named parameters, then checks the result in one of two
 * ways: in the LDIF text of the directory store (Entry for one object's block, Ldif for the whole
 * file), or by reading groups back as JSON through GetAllGroups. Each test that changes the
 * directory works on its own seeded computer, PC201 to PC208, so no test depends on another test's
 * changes.
 */
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;
using static ObneBex.Tests.Service;

namespace ObneBex.Tests
{
    public class ActiveDirectoryTests
    {
        /// <summary>
        /// Naming context of the seeded directory; the expected DNs below are built by appending
        /// it.
        /// </summary>
        const string Domain = "DC=corp,DC=example";

        /// <summary>
        /// Keeps the JSON array's order, so assertions on these names also check the order in which
        /// the service lists the groups.
        /// </summary>
        static string[] Names(JsonNode groups)
        {
            return groups.AsArray().Select(g => (string)g["name"]).ToArray();
        }

        static string[] ComputerGroups(string name)
        {
            // Asks for the computer's own groups only, with blank UUID and MAC.
            return Names(Call("GetAllGroups", new { CompName = name, CompUUID = "", CompMAC = "", IncludeComputerGroups = true, IncludeUserGroups = false }));
        }

        static JsonNode AppGroups(string name, bool stripPrefix)
        {
            // Fixed prefix and suffix; outputs such as "APP-7-Zip 23.01" and the "-INSTALL" log
            // lines follow from them.
            return Call("GetAppGroupsAndLog", new { CompName = name, Prefix = "APP-", Suffix = "-INSTALL", SiteCode = "PS1", StripPrefix = stripPrefix });
        }

        [Fact]
        public void DisableComputerAccountKeepsTheOtherBits()
        {
            Call("DisableComputerAccount", new { CompName = "PC201" });
            // 4098 is 4096 (workstation trust account) plus 2 (account disabled), so only the
            // disable bit was added; the surrounding newlines make the whole line match, not a
            // longer number.
            Assert.Contains("\nuserAccountControl: 4098\n", Entry("PC201"));
        }

        [Fact]
        public void MoveToOUKeepsTheGroups()
        {
            Call("MoveToOU", new { CompName = "PC202", OU = "OU=Retired," + Domain });
            Assert.StartsWith("dn: CN=PC202,OU=Retired," + Domain + "\n", Entry("PC202"));
            // The groups survive the move because Relocate renames the member values that name the
            // moved DN.
            Assert.Equal(new[] { "G-App-7Zip" }, ComputerGroups("PC202"));
        }

        [Fact]
        public void SetComputerDescription()
        {
            Call("SetComputerDescription", new { CompName = "PC203", Description = "Hot desk 4" });
            Assert.Contains("\ndescription: Hot desk 4\n", Entry("PC203"));
        }

        [Fact]
        public void DeleteComputerFromADRemovesItAndItsMemberships()
        {
            Call("DeleteComputerFromAD", new { CompName = "PC204" });
            Assert.Null(Entry("PC204"));
            // Searches the whole file, so a group's member value still naming the computer would
            // also fail the test.
            Assert.DoesNotContain("CN=PC204,", Ldif());
        }

        [Fact]
        public void ClearLapsPasswordTimestamp()
        {
            // Precondition, so the later absence shows a removal rather than a value that was
            // never there.
            Assert.Contains("ms-Mcs-AdmPwdExpirationTime", Entry("PC205"));
            Call("ClearLapsPasswordTimestamp", new { CompName = "PC205" });
            Assert.DoesNotContain("ms-Mcs-AdmPwdExpirationTime", Entry("PC205"));
        }

        [Fact]
        public void AddToAndRemoveFromADGroups()
        {
            // GroupName holds several groups joined by ':'.
            Call("AddToADGroup", new { CompName = "PC206", GroupName = "G-Printers:G-Kiosk" });
            Assert.Equal(new[] { "G-Printers", "G-Kiosk" }, ComputerGroups("PC206"));

            Call("RemoveFromADGroup", new { CompName = "PC206", GroupName = "G-Printers:G-Kiosk" });
            Assert.Empty(ComputerGroups("PC206"));
        }

        [Fact]
        public void ValidateMemberOf()
        {
            Assert.True((bool)Call("ValidateMemberOf", new { UserName = "jdoe", ADGroupName = "G-Sales" }));
            Assert.False((bool)Call("ValidateMemberOf", new { UserName = "jdoe", ADGroupName = "G-Finance" }));
        }

        [Fact]
        public void AppGroupsAndLogSortTheDescriptions()
        {
            JsonNode apps = AppGroups("PC207", true);
            Assert.Equal(new[] { "7-Zip 23.01", "Notepad++ 8.6", "PS100013 Workstations Pilot" }, apps["Groups"].AsArray().Select(g => (string)g));
            string[] log = ((string)apps["Log"]).Split("\n");
            // Splitting on "\n" leaves a final empty string from the trailing newline; section
            // headers after the first begin with '|'.
            Assert.Equal(new[] { "Installation attempt(s) were be made on:|", "7-Zip 23.01-INSTALL|", "Notepad++ 8.6-INSTALL|",
                "|The following application groups where skipped:|", "SKIP-Legacy ERP client|",
                "|Groups with irrelevant descriptions:|", "Floor 3 printers|", "" }, log);
        }

        [Fact]
        public void AppGroupsKeepThePrefixUnlessStripped()
        {
            JsonNode apps = AppGroups("PC207", false);
            Assert.Equal("APP-7-Zip 23.01", (string)apps["Groups"][0]);
            Assert.Contains("\nAPP-7-Zip 23.01-INSTALL|\n", (string)apps["Log"]);
        }

        [Fact]
        public void AllGroupsJoinTheComputerAndItsPrimaryUsers()
        {
            JsonNode groups = Call("GetAllGroups", new { CompName = "PC110", CompUUID = "", CompMAC = "", IncludeComputerGroups = true, IncludeUserGroups = true });
            Assert.Equal(new[] { "G-Printers", "G-Sales", "G-VPN", "G-Finance" }, Names(groups));
            Assert.Equal("CN=G-VPN,OU=Groups," + Domain, (string)groups[2]["dn"]);
            Assert.Equal("Remote access users", (string)groups[2]["desc"]);
            Assert.Equal(new[] { "G-Printers" }, ComputerGroups("PC110"));
        }

        [Fact]
        public void GroupsForSpecUsers()
        {
            // Mixes a domain-qualified name, a bare name and an unknown one; the unknown user adds
            // no groups.
            Assert.Equal(new[] { "G-Sales", "G-VPN", "G-Finance" }, Names(Call("GetGroupsForSpecUsers", new { Users = @"CORP\jdoe,asmith,nobody" })));
        }

        [Fact]
        public void AddToManagedBy()
        {
            Call("AddToManagedBy", new { CompName = "PC208", UsrName = "bjones" });
            Assert.Contains("\nManagedBy: CN=Bob Jones,OU=Users," + Domain + "\n", Entry("PC208"));
        }

        [Fact]
        public void UnknownComputerOrUserIsAnsweredWithoutAFault()
        {
            Assert.Empty(AppGroups("PC999", true)["Groups"].AsArray());
            Assert.False((bool)Call("ValidateMemberOf", new { UserName = "nobody", ADGroupName = "G-Sales" }));
            Assert.Empty(ComputerGroups("PC999"));

            // The first LDIF block is the root entry, which the stub binds to when a
            // DirectoryEntry has no DN; any write to a missing computer landing there would change
            // this block.
            string root = Ldif().Split("\n\n")[0];
            Call("AddToManagedBy", new { CompName = "PC999", UsrName = "bjones" });
            Call("SetComputerDescription", new { CompName = "PC999", Description = "Typo" });
            Assert.Equal(root, Ldif().Split("\n\n")[0]);
        }
    }
}
