using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.DirectoryServices;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Configuration;
using System.Web.Script.Services;
using System.Web.Services;
using System.Collections;
using Microsoft.ConfigurationManagement.ManagementProvider;
using Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine;
using System.Diagnostics;
using Newtonsoft.Json;

namespace SydeBex
{

    /// <summary>
    /// Service class whose WebMethod-marked public methods are the operations callers reach. The
    /// unmarked public methods (ClearPxeAdvertisementResource, AddNewComputer, RefreshCollection,
    /// GetObjectDistinguishedName) act as helpers that those operations reuse. All state lives in
    /// instance fields, which are set up when an instance is created.
    /// </summary>
    [WebService(Description = "Obnotro AB Web Services for Configuration Manager 2012 and later.")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [ToolboxItem(false)]
    [ScriptService]
    public class ObneBex : System.Web.Services.WebService
    {
        private String sLdapdomain = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().DomainName;
        private String sSMSProvider = String.Empty;
        /// <summary>
        /// Reassigned and disposed by each WriteToEventLog call, so no log handle is kept open
        /// between calls.
        /// </summary>
        EventLog eLog;

        /// <summary>
        /// Creates an EventLog and runs its ISupportInitialize BeginInit/EndInit pair with no
        /// settings in between; WriteToEventLog later assigns its own instance to the same field.
        /// </summary>
        private void InitializeComponent()
        {
            this.eLog = new System.Diagnostics.EventLog();
            ((System.ComponentModel.ISupportInitialize)(this.eLog)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.eLog)).EndInit();
        }
        
        /// <summary>
        /// Returns time in site as formatted string
        /// </summary>
        /// <param name="dtFormat">ex. "yyyyy-MM-dd HH:mm:ss" or "G"</param>
        /// <returns></returns>
        [WebMethod(Description = "Returns the current time att the server hosting the Service. Format ex. 'yyyyy-MM-dd HH:mm:ss' or 'G'")]
        public string GetSiteTimeAsString(string dtFormat)
        {
            WriteToEventLog("GetSiteTimeAsString called", EventLogEntryType.Information);
            // A null or empty format falls back to "G", the general pattern of short date plus
            // long time in the server's current culture; the time is server local time.
            if (string.IsNullOrEmpty(dtFormat)) { dtFormat = "G"; }
            return DateTime.Now.ToString(dtFormat);
        }

        #region CM Webmethods

        /// <summary>
        /// Removes given Computer from ':' separated list of Collections - Direct Membership, Clears PXE-flag.
        /// </summary>
        /// <param name="CompName">Computer Name</param>
        /// <param name="CompUUID">Computer UUID</param>
        /// <param name="CompMAC">Computer MAC</param>
        /// <param name="CollID">OSD Collection ID</param>
        [WebMethod(Description = "Removes Direct Membership from ':' separated list of CollectionIDs. Clears PXE-flag.")]
        public void RemoveFromOSDCollection(string CompName, string CompUUID, string CompMAC, string CollID)
        {
            WriteToEventLog("RemoveFromOSDCollection called for Computer: " + CompName + " OSDCollections: " + CollID,EventLogEntryType.Information);

            // Splitting with RemoveEmptyEntries drops blanks from doubled or trailing separators,
            // so "ABC00010::ABC00020:" yields two collection IDs. An empty string yields none,
            // which leaves only the PXE clear below.
            string[] colls = CollID.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries);

            // Each RemoveDirectRule call opens its own provider connection, resolves the computer
            // again and logs its own failure as a warning, so one bad collection ID does not stop
            // the rest.
            foreach (string s in colls)
                RemoveDirectRule(CompName, CompUUID, CompMAC, s);

            //https://blogs.technet.microsoft.com/staysafe/2013/02/01/using-wql-queries-with-configmgr-and-powershell-sms_extendedcommandline-clearlastnbsadvformachines-exampled/
            ClearPxeAdvertisementResource(CompName, CompUUID, CompMAC);
        }

        /// <summary>
        /// Removes given Computer from ':' separated list of Collections - Direct Membership, Clears UDA and PXE-Flag
        /// </summary>
        /// <param name="CompName">Computer Name</param>
        /// <param name="CompUUID">Computer UUID</param>
        /// <param name="CompMAC">Computer MAC</param>
        /// <param name="CollID">OSD Collection ID</param>
        [WebMethod(Description = "Removes Direct Membership from ':' separated list of CollectionIDs. Clears PXE-flag and deletes User Device Affinty.")]
        public void RemoveFromOSDCollDeleteUDA(string CompName, string CompUUID, string CompMAC, string CollID)
        {
            WriteToEventLog("RemoveFromOSDCollDeleteUDA called for Computer: " + CompName + " OSDCollections: " + CollID, EventLogEntryType.Information);

            string[] colls = CollID.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries);

            foreach (string s in colls)
                RemoveDirectRule(CompName, CompUUID, CompMAC, s);

            // Runs after the membership removals and before DelUDA; each of the three steps
            // resolves the resource separately on a fresh connection.
            ClearPxeAdvertisementResource(CompName, CompUUID, CompMAC);

            DelUDA(CompName, CompUUID, CompMAC);
        }

        /// <summary>
        /// Removes given Computer from ':' separated list of Collections - Direct Membership.
        /// </summary>
        /// <param name="CompName">Computer Name</param>
        /// <param name="CompUUID">Computer UUID</param>
        /// <param name="CompMAC">Computer MAC</param>
        /// <param name="CollID">Collection ID</param>
        [WebMethod(Description = "Removes Direct Membership from ':' separated list of CollectionIDs.")]
        public void RemoveFromCollection(string CompName, string CompUUID, string CompMAC, string CollID)
        {
            // Unlike the OSD variants, this removes only the direct rules and leaves the PXE
            // advertisement and user affinity untouched.
            WriteToEventLog("RemoveFromCollection called for Computer: " + CompName, EventLogEntryType.Information);

            string[] colls = CollID.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries);

            foreach (string s in colls)
            {
                RemoveDirectRule(CompName, CompUUID, CompMAC, s);
            }
        }

        /// <summary>
        /// Clear PXE-flag for Computer
        /// </summary>
        /// <param name="CompName">Computer Name</param>
        /// <param name="CompUUID">Computer UUID</param>
        /// <param name="CompMAC">Computer MAC</param>
        [WebMethod(Description = "Clears PXE-flag for given Computer.")]
        public void ClearPXEFlag(string CompName, string CompUUID, string CompMAC)
        {
            WriteToEventLog("ClearPXEFlag called for Computer: " + CompName, EventLogEntryType.Information);
            ClearPxeAdvertisementResource(CompName, CompUUID, CompMAC);
        }

        /// <summary>
        /// Adds given Computer to ':' separated list of Collections - Direct Membersip
        /// </summary>
        /// <param name="CompName">Computer Name</param>
        /// <param name="CompUUID">Computer UUID</param>
        /// <param name="CompMAC">Computer MAC</param>
        /// <param name="CollID">OSD Collection ID</param>
        [WebMethod(Description = "Adds Direct Membership in ':' separated list of CollectionIDs.")]
        public void AddToCollection(string CompName, string CompUUID, string CompMAC, string CollID)
        {
            WriteToEventLog("AddToCollection called for Computer: " + CompName + " OSDCollections: " + CollID, EventLogEntryType.Information);

            string[] colls = CollID.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries);

            foreach (string s in colls)
            {
                // For every collection, CreateDirectRule resolves the computer by UUID, then name,
                // then MAC, adds a direct rule named after the resolved computer and requests a
                // refresh. A computer that cannot be resolved is skipped, with only GetResource's
                // warning in the log.
                CreateDirectRule(CompName, CompUUID, CompMAC, s);
            }
        }

        /// <summary>
        /// Deletes any Device with Name "Unknown" matching the provided Mac-Address
        /// </summary>
        /// <param name="MacAddress">MAC Address of "Unknown" System to delete</param>
        [WebMethod(Description = "Deletes any Device named 'Unknown' with provided MAC-Address.")]
        public int DeleteUnKnownSystem(string MacAddress)
        {
            WriteToEventLog("DeleteUnKnownSystem called for Mac address: " + MacAddress, EventLogEntryType.Information);
            // Returns how many matching 'Unknown' records DeleteUnknownComputer removed; 0 covers
            // both no match and a failure before the first delete.
            return DeleteUnknownComputer(MacAddress);
        }

        /// <summary>
        /// Deletes discovered Computers from SCCM matching provided parameters
        /// </summary>
        /// <param name="ComputerName">Name of Computer to be deleted</param>
        [WebMethod(Description = "Deletes Computer with provided name and ResourceID starting with '2' (Discovered in AD by SCCM).")]
        public void DeleteDiscoveredSystems(string ComputerName)
        {
            WriteToEventLog("DeleteDiscoveredSystems with High ResourceID (2xxxx) for ComputerName: " + ComputerName, EventLogEntryType.Information);
            // Only records whose ResourceID text starts with "2" are removed, and every such
            // record with this name is deleted, not just one.
            DeleteDiscoveredComputersByName(ComputerName);
        }

        /// <summary>
        /// Queries SCCM database for matching Driver Package CI from Description.SaveMap matching Vendor, Model & OS PkgId
        /// </summary>
        /// <param name="Vendor">Computer Vendor</param>
        /// <param name="Model">Computer Model</param>
        /// <param name="OsId">OS Pkg Id</param>
        /// <returns>DriverObject</returns>
        [WebMethod(Description = "Gets corresponding Driver PackageID for computer model and operating system - All parameters are required.")]
        public DriverObject GetDriverPackageForComputer(string Vendor, string Model, string OsId)
        {
            // All three values must be non-empty. A missing value is logged as an error and
            // returns null, the same result a caller gets when no package matches.
            if (string.IsNullOrEmpty(Vendor) || string.IsNullOrEmpty(Model) || string.IsNullOrEmpty(OsId))
            {
                WriteToEventLog(
                    String.Format("GetDriverPackageForComputer called for Vendor: {0} Model: {1} OS PackageID: {2} - "
                    + "ERROR: Missing parameter, All parameters must be provided."
                    ,Vendor, Model, OsId)
                    , EventLogEntryType.Error);
                return null;
            }

            WriteToEventLog(String.Format("GetDriverPackageForComputer called for {0} {1} {2}", Vendor, Model, OsId), EventLogEntryType.Information);

            // Passes the values unchanged; GetDriverPkgForComp upper-cases them for both the WQL
            // filter and the map comparison.
            return GetDriverPkgForComp(Vendor, Model, OsId);
        }

        #endregion


        #region AD-Help Functions

        /// <summary>
        /// Disable Computer Account in AD
        /// </summary>
        /// <param name="CompName">Computer Name</param>
        [WebMethod(Description = "Disables Computer Account in AD.")]
        public void DisableComputerAccount(string CompName)
        {
            WriteToEventLog("DisableComputerAccount called for Computer: " + CompName, EventLogEntryType.Information);

            try
            {
                string objectDn = GetObjectDistinguishedName(objectClass.computer, returnType.distinguishedName, CompName, sLdapdomain);
                DisableComputer(objectDn);
            }catch(Exception e)
            {
                WriteToEventLog("DisableComputerAccount: " + e.Message, EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Imports Computer to SCCM, overwriting any existing record, and optionally adds it to a Collection
        /// </summary>
        /// <param name="NetBiosName">Name of Computer to be imported</param>
        /// <param name="UUID">UUID/SmBiosGUID of Computer to be imported</param>
        /// <param name="MacAddress">Mac Address of Computer to be imported</param>
        /// <param name="AddToCollID">Collection CMId to Import Computer to</param>
        [WebMethod(Description = "Imports a new Computer to SCCM.")]
        public void ImportComputerToSCCM(string NetBiosName,string UUID,string MacAddress,string AddToCollID)
        {
            WriteToEventLog("ImportComputerToSCCM called for Computer: " + NetBiosName,EventLogEntryType.Information);

            // Dashes in the MAC become colons before import, so "00-11-22-33-44-55" becomes
            // "00:11:22:33:44:55". Exceptions that AddNewComputer rethrows land in this catch,
            // while SmsException is already handled inside it.
            try
            {
                //Xml format mac fix
                MacAddress = MacAddress.Replace("-", ":");

                AddNewComputer(NetBiosName, UUID, MacAddress, AddToCollID);

            }catch(Exception e) { WriteToEventLog("ImportComputerToSCCM: " + e.Message, EventLogEntryType.Error); }

        }


        /// <summary>
        /// Triggers an Update Membership
        /// </summary>
        /// <param name="CollectionID">Collection Id to be refreshed</param>
        [WebMethod(Description = "Updates Memberships of ':' separated list of CollectionIDs.")]
        public void UpdateCollection(string CollectionID)
        {
            WriteToEventLog("UpdateCollection called for Collections: " + CollectionID, EventLogEntryType.Information);

            // Uses the same ':' split rule as the collection methods. Each ID gets its own
            // connection in RefreshCollection, which catches and logs its own errors.
            string[] tmpCollIDStr = CollectionID.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries);

            try
            {
                foreach (string s in tmpCollIDStr)
                {
                    RefreshCollection(s);
                }
            }
            catch (Exception e) { WriteToEventLog("UpdateCollection: " + e.Message, EventLogEntryType.Error); }
        }

        /// <summary>
        /// Moves a Computer to new Organizational Unit
        /// </summary>
        /// <param name="CompName">Computer Name to be moved</param>
        /// <param name="OU">Target OU dn where the Computer is to be moved</param>
        [WebMethod(Description = "Finds and moves a Computer to provided Target OU (DN).")]
        public void MoveToOU(string CompName, string OU)
        {
            WriteToEventLog("MoveToOU called for Computer: " + CompName + " OU: " + OU, EventLogEntryType.Information);

            try
            {
                string objectDn = GetObjectDistinguishedName(objectClass.computer, returnType.distinguishedName, CompName, sLdapdomain);

                //OU Dn should be in this format 'OU=Clients,DC=TestDomain,DC=SE'
                Move(objectDn, OU);
            }
            catch (Exception e) { WriteToEventLog("MoveToOU: " + e.Message, EventLogEntryType.Error); }

        }

        /// <summary>
        /// Sets or updates description for the provided computer in AD
        /// </summary>
        /// <param name="CompName">The Computer Name, must exist in AD</param>
        /// <param name="Description">the Description to be added to the computer</param>
        [WebMethod(Description = "Sets or updates the description of a Computer.")]
        public void SetComputerDescription(string CompName, string Description)
        {
            // No entry is logged here. UpdateComputerDescription returns without change when the
            // computer is not found, and GetObjectDistinguishedName logs that miss.
            UpdateComputerDescription(CompName, Description);
        }

        /// <summary>
        /// Deletes Computer Object from SCCM
        /// </summary>
        /// <param name="CompName">Computer Name to be deleted</param>
        [WebMethod(Description = "Deletes a Computer from SCCM.")]
        public void DeleteComputerFromSCCM(string CompName)
        {
            // Resolves by name only and deletes the single record with the lowest ResourceID for
            // that name; other records sharing the name remain.
            DeleteCMResourceByName(CompName);
        }

        /// <summary>
        /// Deletes Computer Object from AD
        /// </summary>
        /// <param name="CompName">Computer Name to be deleted</param>
        [WebMethod(Description = "Deletes a Computer from Active Directory.")]
        public void DeleteComputerFromAD(string CompName)
        {
            // Deletes the AD object and everything beneath it with DeleteTree; a computer that is
            // not found is logged as an error.
            DeleteADComputer(CompName);
        }

        /// <summary>
        /// Clear Laps TimeStamp for Computer forcing renewal of Password at next restart
        /// </summary>
        /// <param name="CompName">Computer Name where Laps TimeStamp is to be cleared</param>
        [WebMethod(Description = "Clear Laps Password Timestamp, forcing new password.")]
        public void ClearLapsPasswordTimestamp(string CompName)
        {
            // Clears the expiration attribute on the computer's AD object; bind or commit failures
            // end in a logged error.
            ClearLapsAttribute(CompName);
        }

        /// <summary>
        /// Given DN for ":" separated list of AD groups adding the computer to each group
        /// </summary>
        /// <param name="CompName">The Computer Name, must exist in AD</param>
        /// <param name="GroupName">":" separated list of AD-Groups, CN-Name</param>
        [WebMethod(Description = "Adds Computer to ':' separated list of AD Groups.")]
        public void AddToADGroup(string CompName, string GroupName)
        {
            WriteToEventLog("AddToADGroup called for Computer: " + CompName + " Groups: " + GroupName, EventLogEntryType.Information);

            // The computer DN is looked up once and reused for every group. Groups are matched by
            // sAMAccountName, so each ':'-separated entry must be the group's account name;
            // "GRP-A:GRP-B" gives two group lookups.
            String objDn = GetObjectDistinguishedName(objectClass.computer, returnType.distinguishedName, CompName, sLdapdomain);
            string[] adGroups = GroupName.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string s in adGroups)
            {
                string groupDn = GetObjectDistinguishedName(objectClass.group, returnType.distinguishedName, s, sLdapdomain);
                AddToGroup(objDn, groupDn);
            }

        }

        /// <summary>
        /// Given DN for ":" separated list of AD groups removing the computer from each group
        /// </summary>
        /// <param name="CompName">The Computer Name, must exist in AD</param>
        /// <param name="GroupName">":" separated list of AD-Groups, CN-Name</param>
        [WebMethod(Description = "Removes Computer from ':' separated list of AD Groups.")]
        public void RemoveFromADGroup(string CompName, string GroupName)
        {
            WriteToEventLog("RemoveFromADGroup called for Computer: " + CompName + " Groups: " + GroupName, EventLogEntryType.Information);

            String objDn = GetObjectDistinguishedName(objectClass.computer, returnType.distinguishedName, CompName, sLdapdomain);
            string[] adGroups = GroupName.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries);

            foreach (string s in adGroups)
            {
                string groupDn = GetObjectDistinguishedName(objectClass.group, returnType.distinguishedName, s, sLdapdomain);
                // Mirrors AddToADGroup, with RemoveFromGroup logging each failure and the loop
                // continuing.
                RemoveFromGroup(objDn, groupDn);
            }
        }


        /// <summary>
        /// Given DN for a User and a ADGroup, validate is the users is member of the group
        /// </summary>
        /// <param name="UserName">User Name</param>
        /// <param name="ADGroupName">AD Group Name</param>
        /// <returns>Boolean</returns>
        [WebMethod(Description = "Valididate if User is MemberOf AD Group.")]
        public bool ValidateMemberOf(string UserName, string ADGroupName)
        {
            WriteToEventLog("ValidateMemberOf called for User: " + UserName + " Groups: " + ADGroupName, EventLogEntryType.Information);

            // The user filter also requires objectCategory=person, so a computer or group account
            // with the same name never matches here.
            String objectDn = GetObjectDistinguishedName(objectClass.user, returnType.distinguishedName, UserName, sLdapdomain);
            List<string> lstMembers = new List<string>();

            try
            {
                // Only direct memberOf values are read (recursive false), so membership gained
                // only through a nested group yields false. Each DN is reduced to its first CN
                // value before the comparison.
                foreach (string s in GetMemberOF(objectDn, false))
                    lstMembers.Add(GetCNFromDN(s));
            }
            catch (Exception e) {
                WriteToEventLog("ValidateMemberOf: " + e.Message, EventLogEntryType.Error);
            }

            // The test is an exact, case-sensitive match on the CN: "Sales" matches CN=Sales but
            // "sales" does not. Any exception while reading leaves the list empty and returns
            // false.
            return lstMembers.Contains(ADGroupName);
        }

        /// <summary>
        /// Inspects groups read from AD
        /// </summary>
        /// <param name="CompName">The Computer Name, must exist in AD</param>
        /// <param name="Prefix">Application Group prefix</param>
        /// <param name="Suffix">Application Group suffix</param>
        /// <param name="SiteCode">Start string indicating that the description corresponds to a required application or software updates</param>
        /// <param name="StripPrefix">Sets if prefix should be included in log</param>
        /// <returns>AppGroupObject</returns>
        [WebMethod(Description = "Read Documentation :-)")]
        public AppGroupObject GetAppGroupsAndLog(string CompName, string Prefix, string Suffix, string SiteCode, bool StripPrefix)
        {
            WriteToEventLog("GetAppGroupsAndLog called for Computer: " + CompName, EventLogEntryType.Information);

            String objectDn = GetObjectDistinguishedName(objectClass.computer, returnType.distinguishedName, CompName, sLdapdomain);

            // Reads the computer's direct memberOf DNs. There is no catch around this call, so an
            // AD failure here reaches the caller as a service error.
            List<string> lstMembers = GetMemberOF(objectDn, false);

            // Three log sections are built separately and joined at the end. Every entry ends with
            // "|", and AppendLine also adds a newline after it.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Installation attempt(s) were be made on:|");

            StringBuilder sb_skip = new StringBuilder();
            sb_skip.AppendLine("The following application groups where skipped:|");

            StringBuilder sb_irr = new StringBuilder();
            sb_irr.AppendLine("Groups with irrelevant descriptions:|");

            AppGroupObject res = new AppGroupObject();
            res.Groups = new List<string>();

            int numApp = 0;
            foreach(string s in lstMembers)
            {
                // Each group may carry several distinct descriptions, and each description is
                // classified on its own.
                foreach(string d in GetGroupDescriptions(s))
                {
                    String desc = d;

                    // Descriptions that start with SiteCode are tested first and go into Groups
                    // unchanged, with no log line. An empty SiteCode therefore matches every
                    // description, and a null one makes StartsWith throw.
                    if (desc.StartsWith(SiteCode))
                    {
                        res.Groups.Add(desc);
                        numApp++;
                        continue;
                    }

                    // Otherwise a description counts as an application only if it starts with
                    // Prefix and ends with Suffix, compared case-sensitively under the current
                    // culture. Other descriptions go to the skip section when they begin with
                    // "SKIP" in any case, and to the irrelevant section otherwise.
                    if (desc.StartsWith(Prefix) && desc.EndsWith(Suffix))
                    {
                        // Example with Prefix "APP_", Suffix "_I" and description "APP_Viewer_I":
                        // with StripPrefix true the log line is "Viewer_I|" and Groups gets
                        // "Viewer". With StripPrefix false the log line is "APP_Viewer_I|" and
                        // Groups gets "APP_Viewer". The suffix is always cut from the Groups entry
                        // but never from the log.
                        if (StripPrefix) desc = desc.Remove(0, Prefix.Length);
                        sb.AppendLine(desc + "|");
                        res.Groups.Add(desc.Remove(desc.Length - Suffix.Length, Suffix.Length));
                        numApp++;
                    }
                    else if (desc.ToUpper().StartsWith("SKIP"))
                        sb_skip.AppendLine(desc + "|");
                    else sb_irr.AppendLine(desc + "|");
                }
            }

            // Sections are joined with an extra "|" between them. numApp counts SiteCode and
            // Prefix/Suffix matches once per description, so one group with two matching
            // descriptions counts twice.
            res.Log = sb.ToString() + "|" + sb_skip.ToString() + "|" + sb_irr.ToString();
            WriteToEventLog("Retrieved " + numApp + " applicatons for: "+CompName, EventLogEntryType.Information);
            return res;
        }


        /// <summary>
        /// Fetches AD-Groups for Primary Users on Computer, returns Simple AD-Group
        /// </summary>
        /// <param name="CompName">Computer Name</param>
        /// <param name="CompUUID">Computer UUID</param>
        /// <param name="CompMAC">Computer MAC</param>
        /// <param name="IncludeComputerGroups">Fetch Computer Memberships</param>
        /// <param name="IncludeUserGroups">Fetch User Memberships</param>
        /// <returns>SimpleGroupObject</returns>
        [WebMethod(Description = "Returns a collection of simple AD-group objects, Properties: Name, DN and Description. Requires Read Only Analyst.")]
        public List<SimpleGroup> GetAllGroups(string CompName, string CompUUID, string CompMAC, bool IncludeComputerGroups, bool IncludeUserGroups)
        {
            WriteToEventLog("GetAllGroups called for Computer: " + CompName, EventLogEntryType.Information);

            String CompObjDn = GetObjectDistinguishedName(objectClass.computer, returnType.distinguishedName, CompName, sLdapdomain);

            List<string> tmpGroups = new List<string>();
            List<string> grp = new List<string>();
            List<SimpleGroup> res = new List<SimpleGroup>();

            // With both flags false, no groups are gathered and the result is an empty list.
            if(IncludeComputerGroups)
            tmpGroups = GetMemberOF(CompObjDn, false);

            if (IncludeUserGroups)
            {
                // GetPrimaryUsers is the public web method, so it logs its own entry and opens a
                // separate provider connection; it returns an empty list when the computer cannot
                // be resolved in SCCM.
                foreach (string s in GetPrimaryUsers(CompName, CompUUID, CompMAC))
                {
                    // Each primary user name is passed through LogonName, which drops everything
                    // up to the last backslash, and the rest is looked up as a sAMAccountName.
                    string userName = LogonName(s);
                    string UserObjDn = GetObjectDistinguishedName(objectClass.user, returnType.distinguishedName, userName, sLdapdomain);
                    List<string> tmpUsrMem = GetMemberOF(UserObjDn, false);

                    //Concat User Groups to Computer Groups
                    foreach (string g in tmpUsrMem)
                    {
                        // The linear Contains check keeps tmpGroups free of duplicate DNs, so a
                        // group shared by the computer and a user, or by two users, appears once.
                        if (!tmpGroups.Contains(g))
                            tmpGroups.Add(g);
                    }
                }
            }

            // Each DN becomes one SimpleGroup, and reading its description binds to the group in
            // AD once per entry.
            foreach(string s in tmpGroups)
            {
                //Unique
                if (!grp.Contains(s))
                {
                    grp.Add(s);
                    // Only the first distinct description is used. A group without a description,
                    // or a DN that yields no CN, gets "" rather than null.
                    string desc = GetGroupDescriptions(s).FirstOrDefault(); 
                    string CN = GetCNFromDN(s);
                    SimpleGroup sg = new SimpleGroup();
                    sg.name = CN == null ? "" : CN;
                    sg.desc = desc == null ? "" : desc;
                    sg.dn = s;

                    res.Add(sg);
                }
            }

            WriteToEventLog("Retrieved " + res.Count + " Simple Groups for: " + CompName, EventLogEntryType.Information);
            return res;
        }


        /// <summary>
        /// Fetches AD-Groups for users, returns Simple AD-Group
        /// </summary>
        /// <param name="Users">List of User</param>
        /// <returns>SimpleGroupObject</returns>
        [WebMethod(Description = "Returns a collection of simple AD-group objects, Properties: Name, DN and Description. Takes \",\" separeted list of USERS.")]
        public List<SimpleGroup> GetGroupsForSpecUsers(string Users)
        {
            WriteToEventLog("GetGroupsForSpecUsers called for : " + Users, EventLogEntryType.Information);

            // Users are comma-separated here, unlike the ':' lists elsewhere. Each entry may carry
            // a "DOMAIN\" prefix, which LogonName strips.
            string[] user = Users.Split(new string[] {"," }, StringSplitOptions.RemoveEmptyEntries);

            List<string> tmpGroups = new List<string>();
            List<string> grp = new List<string>();
            List<SimpleGroup> res = new List<SimpleGroup>();

            foreach (string s in user)
            {
                string usr = LogonName(s);
                string UserObjDn = GetObjectDistinguishedName(objectClass.user, returnType.distinguishedName, usr, sLdapdomain);

                // Users not found in AD are skipped instead of failing the whole call.
                if (UserObjDn != null)
                {
                    List<string> tmpUsrMem = GetMemberOF(UserObjDn, false);

                    //Concat unique User Groups
                    foreach (string g in tmpUsrMem)
                    {
                        if (!tmpGroups.Contains(g))
                            tmpGroups.Add(g);
                    }
                }
            }

            // tmpGroups is already free of duplicates. Each DN becomes one SimpleGroup built as in
            // GetAllGroups: CN as name, first description or "" as desc, DN as dn.
            foreach (string s in tmpGroups)
            {
                    grp.Add(s);
                    string desc = GetGroupDescriptions(s).FirstOrDefault();
                    string CN = GetCNFromDN(s);
                    SimpleGroup sg = new SimpleGroup();
                    sg.name = CN == null ? "" : CN;
                    sg.desc = desc == null ? "" : desc;
                    sg.dn = s;

                    res.Add(sg);
            }

            WriteToEventLog("Retrieved " + res.Count + " Simple Groups for: " + Users, EventLogEntryType.Information);
            return res;
        }

        #endregion

        /// <summary>
        /// Deletes User Device Affinity from SCCM
        /// </summary>
        /// <param name="CompName">Computer Name where UDA is to be deleted</param>
        /// <param name="CompUUID">SMBios/UUID of Computer where UDA is to be deleted</param>
        /// <param name="CompMAC">Mac of Computer where UDA is to be deleted</param>
        [WebMethod(Description = "Deletes User Device Affinity.")]
        public void DeleteUDA(string CompName, string CompUUID, string CompMAC)
        {
            WriteToEventLog("DeleteUDA called for Computer: " + CompName,EventLogEntryType.Information);
            // DelUDA deletes every user-machine relationship of the resolved computer, active or
            // not; its failures are swallowed without a log entry.
            DelUDA(CompName, CompUUID, CompMAC);
        }

        /// <summary>
        /// Returns Site DateTime
        /// </summary>
        /// <returns></returns>
        [WebMethod(Description = "Returns DateTime of hosting server.")]
        public DateTime GetSiteDate()
        {
           WriteToEventLog("GetSiteDate called",EventLogEntryType.Information);
           // Server local time, not UTC.
           return DateTime.Now;
        }

        /// <summary>
        /// Adds a given user to the computer Managed By Attribute
        /// </summary>
        /// <param name="CompName">Computer Name</param>
        /// <param name="UsrName">User Name</param>
        [WebMethod(Description = "Adds a User to the computers ManagedBy attribute.")]
        public void AddToManagedBy(string CompName, string UsrName)
        {
            WriteToEventLog("AddToManagedBy called for Computer: " + CompName + " User: " + UsrName,EventLogEntryType.Information);

            try
            {
                // Exceptions from the lookups or the attribute write are logged here, including
                // the one raised when the computer exists but the user cannot be found.
                AddToComputerManagedBy(CompName,UsrName);
            }
            catch (Exception e) { WriteToEventLog("AddToManagedBy: " + e.Message, EventLogEntryType.Error); }
        }

        #region Calls in Progress...

        /// <summary>
        /// Creates User Device Affinity for given computer and user
        /// </summary>
        /// <param name="CompName">Computer Name</param>
        /// <param name="CompUUID">SMbios/UUID of Computer</param>
        /// <param name="CompMAC">Mac of Computer</param>
        /// <param name="UserName">UserName</param>
        [WebMethod(Description = "Creates User Device affinity.")]
        public void CreateUDA(string CompName, string CompUUID, string CompMAC, string UserName)
        {
            WriteToEventLog("CreateUDA called for Computer: " + CompName + " User: " + UserName,EventLogEntryType.Information);

            WqlConnectionManager con = new WqlConnectionManager();
            con.Connect(GetSiteServer());

            ComputerID ResId = GetResource(CompName, CompUUID, CompMAC, con);

            if (ResId == null && !String.IsNullOrEmpty(UserName))
            {
                con.Close();
                con.Dispose();
                return;
            }

            try
            {
                // Passes the machine's ResourceID and the given account name, with fixed SourceId
                // 2 and TypeId 1, to the static CreateRelationship method of
                // SMS_UserMachineRelationship. A provider error is logged with both names.
                Dictionary<string, object> InParams = new Dictionary<string, object>();
                InParams.Add("MachineResourceId", ResId.ResourceId);
                InParams.Add("UserAccountName", UserName);
                InParams.Add("SourceId", 2);
                InParams.Add("TypeId", 1);
                con.ExecuteMethod("SMS_UserMachineRelationship", "CreateRelationship", InParams);
            }
            catch (Exception e) { WriteToEventLog("CreateUDA for Computer: " + CompName + " User: " + UserName + " Error: " + e.Message, EventLogEntryType.Error); }
            con.Close();
            con.Dispose();
        }

        #endregion


        /// <summary>
        /// Returns all Primary Users from SCCM for provided Computer
        /// </summary>
        /// <param name="CompName">The Computer Name</param>
        /// <param name="CompUUID">The Computer UUID/SmBiosId</param>
        /// <param name="CompMAC">The Computer Mac Address</param>
        /// <returns>List<string></returns>
        [WebMethod(Description = "Returns a list of Primary Users.")]
        public List<string> GetPrimaryUsers(string CompName, string CompUUID, string CompMAC)
        {
            WriteToEventLog("GetPrimaryUsers called for Computer: " + CompName, EventLogEntryType.Information);

            WqlConnectionManager con = new WqlConnectionManager();
            con.Connect(GetSiteServer());

            ComputerID ResId = GetResource(CompName, CompUUID, CompMAC, con);
            List<string> users = new List<string>();

            // An unresolved computer gives an empty list, never null.
            if (ResId == null)
            {
                con.Close();
                con.Dispose();
                return users;
            }

            // Only relationships with IsActive='1' and Types='1' are returned.
            string WQL = string.Format("SELECT * FROM SMS_UserMachineRelationship WHERE ResourceID = '{0}' and IsActive='1' and Types='1'", ResId.ResourceId);

                try { 
                    foreach (WqlResultObject WQLobj in con.QueryProcessor.ExecuteQuery(WQL) as WqlQueryResultsObject)
                    {
                        // UniqueUserName is taken as is; GetAllGroups passes each value through
                        // LogonName to strip any domain prefix.
                        users.Add(WQLobj["UniqueUserName"].StringValue);
                    }
            }catch(Exception e) { WriteToEventLog("GetPrimaryUsers: " + e.Message, EventLogEntryType.Error); }


            con.Close();
            con.Dispose();

            return users;
        }

        /// <summary>
        /// Fetches a filtered list of Collection ID's from SCCM
        /// </summary>
        /// <returns>List of Simple Collection Objects CollId</returns>
        [WebMethod(Description = "Returns a list of Simple Collection Objects.")]
        public List<SimpleCollection> GetFilteredCollectionList(string StartsWith, string EndsWith)
        {
            WqlConnectionManager con = new WqlConnectionManager();
            con.Connect(GetSiteServer());

            List<SimpleCollection> lstOsdColl = new List<SimpleCollection>();
            // Both bounds are upper-cased, trimmed and escaped, then placed around a single %
            // wildcard, so "osd" and " x64" give LIKE 'OSD%X64' against UPPER(Name). Empty bounds
            // give '%', which matches every collection.
            string WQL = string.Format("SELECT * FROM SMS_Collection WHERE UPPER(Name) LIKE '{0}%{1}'", EscapeWql(StartsWith.ToUpper().Trim()), EscapeWql(EndsWith.ToUpper().Trim()));

            try
            {
                foreach (WqlResultObject WQLobj in con.QueryProcessor.ExecuteQuery(WQL) as WqlQueryResultsObject)
                {
                    SimpleCollection osdColl = new SimpleCollection();
                    osdColl.Name = WQLobj["Name"].StringValue;
                    osdColl.CollectionID = WQLobj["CollectionID"].StringValue;

                    lstOsdColl.Add(osdColl);
                }
            }
            catch (Exception e) { WriteToEventLog("GetFilteredCollectionList that starts with: " + StartsWith + " ends with: " + EndsWith + " Error: " + e.Message , EventLogEntryType.Error); con.Close(); con.Dispose(); return null; }

            con.Close();
            con.Dispose();

            // Callers get null both when the query fails and when nothing matches, never an empty
            // list.
            if (lstOsdColl.Count > 0)
            {
                WriteToEventLog("Found " + lstOsdColl.Count + " collections that starts with " + StartsWith + " and ends with " + EndsWith, EventLogEntryType.Information);

                return lstOsdColl;
            }
            else
                return null;
        }

       

        /// <summary>
        /// Returns a Simple Computer Object
        /// </summary>
        /// <param name="CompName">Computer Name</param>
        /// <param name="CompUUID">Computer UUID</param>
        /// <param name="CompMAC">Computer MAC</param>
        /// <returns>SimpleComputer</returns>
        [WebMethod(Description = "Returns a list of Simple Computer objects.")]
        public SimpleComputer GetComputerInfo(string CompName, string CompUUID, string CompMAC)
        {
            WriteToEventLog("GetComputerInfo called for Computer: " + CompName, EventLogEntryType.Information);

            // Returns null when the computer cannot be resolved in SCCM.
            return BuildComputerInformation(CompName, CompUUID, CompMAC);
        }

        /// <summary>
        /// Opens one connection that serves the resource lookup and every collection-name lookup,
        /// and returns null when GetResource finds nothing.
        /// </summary>
        private SimpleComputer BuildComputerInformation(string CompName, string CompUUID, string CompMAC)
        {
            WqlConnectionManager con = new WqlConnectionManager();
            con.Connect(GetSiteServer());

            ComputerID ResId = GetResource(CompName, CompUUID, CompMAC, con);

            if(ResId == null)
            {
                con.Close();
                con.Dispose();
                return null;
            }

            SimpleComputer sc = new SimpleComputer();
            sc.Name = ResId.Name;
            sc.ResourceId = ResId.ResourceId;
            sc.UUID = ResId.UUID;
            sc.MacAddresses = ResId.MacAddresses;
            sc.OperatingSystem = ResId.OperatingSystem;
            // Holds only direct memberships, or null when that query fails.
            sc.MemberOfCollections = GetCollectionMembership(ResId.ResourceId, con);

            con.Close();
            con.Dispose();

            return sc;
        }

        private List<SimpleCollection> GetCollectionMembership(string ResourceID, WqlConnectionManager con)
        {
            // IsDirect='1' limits the rows to memberships that come from a direct rule for this
            // resource.
            string WQL = string.Format("SELECT * FROM SMS_FullCollectionMembership WHERE (IsDirect = '1' AND ResourceID = '{0}')", ResourceID);

            List<SimpleCollection> lstCollections = new List<SimpleCollection>();

            // Any provider error, even on a later row, discards the rows already read and returns
            // null.
            try
            {
                foreach (WqlResultObject WQLobj in con.QueryProcessor.ExecuteQuery(WQL) as WqlQueryResultsObject)
                {
                    SimpleCollection col = new SimpleCollection();
                    col.CollectionID = WQLobj["CollectionID"].StringValue;
                    // One extra query per collection fetches its name on the same connection. A
                    // miss or error gives "" instead of dropping the entry.
                    var name = GetCollectionName(col.CollectionID, con);
                    col.Name = name == null ? "" : name;
                    lstCollections.Add(col);
                }
            }
            catch { return null; }

            return lstCollections;
        }

        private string GetCollectionName(string CollID, WqlConnectionManager con)
        {
            // Matches the ID as given, without the upper-casing that GetCollectionWQLFromID
            // applies. It returns the first row's Name, or null when there is no row or the query
            // fails.
            string WQL = string.Format("SELECT * FROM SMS_Collection WHERE CollectionID = '{0}'", EscapeWql(CollID));

            try
            {
                foreach (WqlResultObject WQLobj in con.QueryProcessor.ExecuteQuery(WQL) as WqlQueryResultsObject)
                {
                    return WQLobj["Name"].StringValue; 
                }
            }
            catch { return null; }

            return null;
        }

        private string GetCNFromDN(string dn)
        {
            // Takes the first comma-separated part that contains "CN=" and removes that text, so
            // "CN=Sales,OU=Groups,DC=example,DC=com" gives "Sales". A DN with no CN part gives
            // null.
            return dn.Split(',').Where(i => i.Contains("CN=")).Select(i => i.Replace("CN=","")).FirstOrDefault();
        }

        private string LogonName(string s)
        {
            return System.Text.RegularExpressions.Regex.Replace(s, @".*\\(.*)", "$1");
        }

        private void DelUDA(string CompName, string CompUUID, string CompMAC)
        {
            WqlConnectionManager con = new WqlConnectionManager();
            con.Connect(GetSiteServer());

            ComputerID ResId = GetResource(CompName, CompUUID, CompMAC, con);

            if (ResId == null)
            {
                con.Close();
                con.Dispose();
                return;
            }

            // Selects every relationship of the resource regardless of IsActive or Types and
            // deletes each row with its own Delete call. An error stops the remaining deletes and
            // is not logged.
            string WQL = string.Format("SELECT * FROM SMS_UserMachineRelationship WHERE ResourceID = '{0}'", ResId.ResourceId);

            try
            {
                foreach (WqlResultObject WQLobj in con.QueryProcessor.ExecuteQuery(WQL) as WqlQueryResultsObject)
                {
                    WQLobj.Delete();
                }
            }
            catch { }

            con.Close();
            con.Dispose();
        }

        /// <summary>
        /// Reads appSettings key "SMSProvider" from the web.config at the current request's
        /// application path, so it needs an active HttpContext. It returns null when the key, or
        /// every appSetting, is absent, and callers pass that value straight to Connect.
        /// </summary>
        private String GetSiteServer()
        {
            //WebConfigurationManager needs System.Web and HttpContext.Current.Request.ApplicationPath for SiteServername
            Configuration opConfig = WebConfigurationManager.OpenWebConfiguration(HttpContext.Current.Request.ApplicationPath);
            if (opConfig.AppSettings.Settings.Count > 0)
            {
                var customSetting = opConfig.AppSettings.Settings["SMSProvider"];
                if (customSetting != null)
                    return customSetting.Value;
            }

            return null;
        }

        private static string EscapeWql(string value)
        {
            // Backslashes are doubled before quotes are escaped, so the backslash added for a
            // quote is not doubled again: it's becomes it\'s and a\b becomes a\\b. Null passes
            // through.
            if (value == null) return value;
            return value.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        /// <summary>
        /// Escapes backslash, asterisk, both parentheses and NUL as a backslash plus two hex
        /// digits, so "PC(1)*" becomes "PC\281\29\2a". Each input character is handled once, so no
        /// escape is escaped again.
        /// </summary>
        private static string EscapeLdapFilter(string value)
        {
            if (value == null) return value;
            StringBuilder sb = new StringBuilder();
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\5c"); break;
                    case '*': sb.Append("\\2a"); break;
                    case '(': sb.Append("\\28"); break;
                    case ')': sb.Append("\\29"); break;
                    case '\0': sb.Append("\\00"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        //Used to identify and remove computer from all collections, so that next PXE adv removes UDA.
        private void RemoveDirectRule(string ResourceName, string uuid, string mac, string CollectionID)
        {
            // Opens its own connection per call. The resource lookup runs inside the try, so any
            // provider error during lookup or rule removal is logged as a warning rather than an
            // error.
            WqlConnectionManager con = new WqlConnectionManager();
            con.Connect(GetSiteServer());

            try
            {
                ComputerID ResId = GetResource(ResourceName, uuid, mac, con);

                if (ResId == null)
                {
                    con.Close();
                    con.Dispose();
                    return;
                }

                // For an unknown collection ID this is null, and the ExecuteMethod call below then
                // throws into the warning catch.
                WqlResultObject wmiCollectionObj = GetCollectionWQLFromID(CollectionID, con);

                Dictionary<string, object> inParamsRuleRemove = new Dictionary<string, object>();

                // Only ResourceID is set on the rule passed to DeleteMembershipRule, whereas
                // CreateDirectRule also sets the class and rule name.
                IResultObject DirectRuleInstance1 = con.CreateInstance("SMS_CollectionRuleDirect");
                DirectRuleInstance1["ResourceID"].StringValue = ResId.ResourceId;

                inParamsRuleRemove.Add("collectionRule", DirectRuleInstance1);

                wmiCollectionObj.ExecuteMethod("DeleteMembershipRule", inParamsRuleRemove);

                Dictionary<string, object> inParamsRuleRefresh = new Dictionary<string, object>();

                // RequestRefresh takes no inputs and asks the site to re-evaluate the collection;
                // it runs only if the delete did not throw.
                wmiCollectionObj.ExecuteMethod("RequestRefresh", inParamsRuleRefresh);
            }
            catch (Exception e) { WriteToEventLog("RemoveDirectRule for Computer: " + ResourceName + " UUID: " + uuid + " MAC: " + mac + " CollectionID: " + CollectionID + " Error: " + e.Message,EventLogEntryType.Warning); }

            con.Close();
            con.Dispose();
        }

        /// <summary>
        /// Counterpart of RemoveDirectRule with the same connection, lookup and warning handling.
        /// The rule is named after the resolved resource's Name, not the name the caller passed.
        /// </summary>
        private void CreateDirectRule(string ResourceName, string uuid, string mac, string CollectionID)
        {
            WqlConnectionManager con = new WqlConnectionManager();
            con.Connect(GetSiteServer());

            try
            {
                ComputerID ResId = GetResource(ResourceName, uuid, mac, con);

                if (ResId == null)
                {
                    con.Close();
                    con.Dispose();
                    return;
                }

                WqlResultObject wmiCollectionObj = GetCollectionWQLFromID(CollectionID, con);

                Dictionary<string, object> inParamsRuleAdd = new Dictionary<string, object>();

                IResultObject DirectRuleInstance1 = con.CreateInstance("SMS_CollectionRuleDirect");
                DirectRuleInstance1["ResourceClassName"].StringValue = "SMS_R_System";
                DirectRuleInstance1["ResourceID"].StringValue = ResId.ResourceId;
                DirectRuleInstance1["RuleName"].StringValue = ResId.Name;

                inParamsRuleAdd.Add("collectionRule", DirectRuleInstance1);

                wmiCollectionObj.ExecuteMethod("AddMembershipRule", inParamsRuleAdd);

                Dictionary<string, object> inParamsRuleRefresh = new Dictionary<string, object>();

                wmiCollectionObj.ExecuteMethod("RequestRefresh", inParamsRuleRefresh);
            }
            catch (Exception e) { WriteToEventLog("CreateDirectRule for Computer: " + ResourceName + " UUID: " + uuid + " MAC: " + mac + " CollectionID: " + CollectionID + " Error: " + e.Message, EventLogEntryType.Warning); }

            con.Close();
            con.Dispose();
        }

        /// <summary>
        /// Public helper that passes a one-element ResourceIDs array to the static SMS_Collection
        /// method ClearLastNBSAdvForMachines. An unresolved computer returns before the try, and a
        /// provider exception is logged as an error.
        /// </summary>
        public void ClearPxeAdvertisementResource(string ResourceName, string uuid, string mac)
        {
            WqlConnectionManager con = new WqlConnectionManager();
            con.Connect(GetSiteServer());

            ComputerID ResId = GetResource(ResourceName, uuid, mac, con);

            if (ResId == null)
            {
                con.Close();
                con.Dispose();
                return;
            }

            try
            {
                List<string> tmpResList = new List<string>();
                Dictionary<string, object> inParamsOSDPxe = new Dictionary<string, object>();
                tmpResList.Add(ResId.ResourceId);
                inParamsOSDPxe.Add("ResourceIDs", tmpResList.ToArray());

                IResultObject output = con.ExecuteMethod("SMS_Collection", "ClearLastNBSAdvForMachines", inParamsOSDPxe);
                // A null result or a nonzero StatusCode closes the connection and returns without
                // logging, the same end state as success.
                if (output == null || output["StatusCode"].IntegerValue != 0)
                {
                    con.Close();
                    con.Dispose();
                    return;
                }
            }
            catch(Exception e) { WriteToEventLog("ClearPxeAdvertisementResource for " + ResourceName + " Error: " + e.Message, EventLogEntryType.Error); }

            con.Close();
            con.Dispose();
        }

        /// <summary>
        /// Passes null UUID and MAC, so GetResource goes straight to the name query and picks the
        /// lowest ResourceID among records with that name.
        /// </summary>
        private void DeleteCMResourceByName(string sCompName)
        {
            WqlConnectionManager con = new WqlConnectionManager();
            con.Connect(GetSiteServer());

            ComputerID ResId = GetResource(sCompName, null, null, con);

            if (ResId == null)
            {
                WriteToEventLog("DeleteCMResourceByName, no ResourceID found for Computer: " + sCompName, EventLogEntryType.Information);
                con.Close();
                con.Dispose();
                return;
            }

            string strResID = ResId.ResourceId;
            try
            {
                // The ResourceID text is converted to an unsigned integer to build the object
                // path, so "16777220" gives SMS_R_System.ResourceID=16777220; GetInstance loads
                // that object so that Delete can remove it.
                string criteria = String.Format("SMS_R_System.ResourceID={0}", Convert.ToUInt32(strResID));
                IResultObject result = con.GetInstance(criteria);
                result.Delete();
            }
            catch(Exception e) { WriteToEventLog("DeleteCMResourceByName for: " + sCompName + " Error: " + e.Message, EventLogEntryType.Error); }

            con.Close();
            con.Dispose();
        }

        /// <summary>
        /// Collects every "2"-prefixed ResourceID for the name on one connection and deletes them
        /// in turn. A null list means none matched or the query failed.
        /// </summary>
        private void DeleteDiscoveredComputersByName(string sCompName)
        {
            WqlConnectionManager con = new WqlConnectionManager();
            con.Connect(GetSiteServer());

            List<string> ResIds = GetMultipleComputerResIDFromName(sCompName, con);

            if (ResIds == null)
            {
                WriteToEventLog("DeleteDiscoveredComputersByName, no \"High\" ResourceIDs found for Computer: " + sCompName, EventLogEntryType.Information);
                con.Close();
                con.Dispose();
                return;
            }

            string criteria = string.Empty;

            try
            {
                // The single try wraps the whole loop, so an exception on one ID ends the loop and
                // later IDs remain.
                foreach(string s in ResIds)
                {
                    if (s != null)
                    {
                       criteria = String.Format("SMS_R_System.ResourceID={0}", Convert.ToUInt32(s));
                       IResultObject result = con.GetInstance(criteria);
                       result.Delete();
                    }
                }
            }
            catch(Exception e){ WriteToEventLog("DeleteDiscoveredComputersByName for: " + sCompName + " Error: " + e.Message, EventLogEntryType.Error); }

            con.Close();
            con.Dispose();
        }

        /// <summary>
        /// Unlike GetComputerResIDFromName, which keeps only the lowest ResourceID, this keeps
        /// every matching ID whose decimal text starts with "2": 2097152001 is kept and 16777220 is
        /// skipped.
        /// </summary>
        private List<string> GetMultipleComputerResIDFromName(string ComputerName, WqlConnectionManager con)
        {
            List<string> lst = new List<string>();
            String strIDs = String.Empty;

            string WQL = string.Format("SELECT * FROM SMS_R_System WHERE UPPER(name) = '{0}'", EscapeWql(ComputerName.ToUpper().Trim()));

            try
            {
                foreach (WqlResultObject WQLobj in con.QueryProcessor.ExecuteQuery(WQL) as WqlQueryResultsObject)
                {
                    string ResId = WQLobj["ResourceID"].StringValue; 
                    if (ResId.StartsWith("2"))
                    {
                        lst.Add(ResId);
                        strIDs = strIDs + ResId + ",";
                    }
                }

                if (lst.Count > 0)
                    WriteToEventLog("Got ResourceIDs for: "+ComputerName + " IDs: "+strIDs.TrimEnd(new char[] { ',' }), EventLogEntryType.Information);

                // An empty result is returned as null, which DeleteDiscoveredComputersByName
                // checks; the comma list built alongside is used only for the log entry.
                return lst.Count > 0 ? lst : null;
            }
            catch(Exception e) { WriteToEventLog("GetMultipleComputerResIDFromName for: " + ComputerName + " Error: " + e.Message, EventLogEntryType.Error); }

            return null;
        }

        /// <summary>
        /// Tries UUID first, then name, then MAC, each only when its value is non-empty and no
        /// earlier lookup succeeded. Lookup errors are logged by the helper and treated as a miss.
        /// A hit is logged with its name and ID, and a miss as a warning.
        /// </summary>
        private ComputerID GetResource(string name,string uuid, string mac, WqlConnectionManager con)
        {
            ComputerID resultID = null;

            if (!String.IsNullOrEmpty(uuid))
            resultID = GetComputerResIDFromUUID(uuid, con);

            if (resultID == null && !String.IsNullOrEmpty(name))  
            resultID = GetComputerResIDFromName(name, con);

            if(resultID == null && !String.IsNullOrEmpty(mac))
            resultID = GetComputerResIDFromMac(mac, con);

            if(resultID != null)
            {
                WriteToEventLog("Got ResourceID for: " + resultID.Name + " ID: "+resultID.ResourceId, EventLogEntryType.Information);
                return resultID;
            }
            else
            {
                WriteToEventLog("Couldn't find ResourceID for UUID: " + uuid + " MAC: "+mac, EventLogEntryType.Warning);
                return resultID;
            }
        }

        /// <summary>
        /// Among all records with the upper-cased, trimmed name, keeps the one with the smallest
        /// ResourceID. int.MaxValue starts as the sentinel, and rows whose ID is at or above the
        /// current best are skipped. With IDs 16777230, 16777220 and 2097152001 the result is
        /// 16777220, and the other fields come from that same row.
        /// </summary>
        private ComputerID GetComputerResIDFromName(string ComputerName, WqlConnectionManager con)
        {
            int resourceID = int.MaxValue;
            ComputerID ci = new ComputerID();

            string WQL = string.Format("SELECT * FROM SMS_R_System WHERE UPPER(name) = '{0}'", EscapeWql(ComputerName.ToUpper().Trim()));

            try
            {
                foreach (WqlResultObject WQLobj in con.QueryProcessor.ExecuteQuery(WQL) as WqlQueryResultsObject)
                {
                    int tmpId = WQLobj["ResourceID"].IntegerValue;
                    if (tmpId >= resourceID) continue;
                    resourceID = tmpId;
                    ci.Name = WQLobj["Name"].StringValue;
                    ci.OperatingSystem = WQLobj["OperatingSystemNameandVersion"].StringValue;
                    ci.MacAddresses = WQLobj["MACAddresses"].StringArrayValue;
                    ci.UUID = WQLobj["SMBIOSGUID"].StringValue;
                }

                // If the sentinel survives, no row matched and null is returned; otherwise the ID
                // is stored as text.
                ci.ResourceId = resourceID != int.MaxValue ? resourceID.ToString() : null;
                return resourceID != int.MaxValue ? ci : null;
            }
            catch(Exception e) { WriteToEventLog("GetComputerResIDFromName for: " + ComputerName + " Error: " + e.Message, EventLogEntryType.Error); }

            return null;
        }

        /// <summary>
        /// Same smallest-ResourceID selection as the name lookup, matched on the upper-cased,
        /// trimmed SMBIOSGUID.
        /// </summary>
        private ComputerID GetComputerResIDFromUUID(string uuid, WqlConnectionManager con)
        {
            int resourceID = int.MaxValue;
            ComputerID ci = new ComputerID();

            string WQL = string.Format("SELECT * FROM SMS_R_System WHERE UPPER(SMBIOSGUID) = '{0}'", EscapeWql(uuid.ToUpper().Trim()));

            try
            {
                foreach (WqlResultObject WQLobj in con.QueryProcessor.ExecuteQuery(WQL) as WqlQueryResultsObject)
                {
                    int tmpId = WQLobj["ResourceID"].IntegerValue;
                    if (tmpId >= resourceID) continue;
                    resourceID = tmpId;
                    ci.Name = WQLobj["Name"].StringValue;
                    ci.OperatingSystem = WQLobj["OperatingSystemNameandVersion"].StringValue;
                    ci.MacAddresses = WQLobj["MACAddresses"].StringArrayValue;
                    ci.UUID = WQLobj["SMBIOSGUID"].StringValue;
                }

                ci.ResourceId = resourceID != int.MaxValue ? resourceID.ToString() : null;
                return resourceID != int.MaxValue ? ci : null;
            }
            catch (Exception e) { WriteToEventLog("GetComputerResIDFromUUID for: " + uuid + " Error: " + e.Message, EventLogEntryType.Error); }

            return null;
        }

        private ComputerID GetComputerResIDFromMac(string mac, WqlConnectionManager con)
        {
            int resourceID = int.MaxValue;
            ComputerID ci = new ComputerID();

            // The MAC is upper-cased and trimmed but otherwise used as given, so its separators
            // must match the stored text exactly, for example the colons that ImportComputerToSCCM
            // produces.
            string WQL = string.Format("SELECT * FROM SMS_R_System WHERE UPPER(MACAddresses) = '{0}'", EscapeWql(mac.ToUpper().Trim()));

            try
            {
                foreach (WqlResultObject WQLobj in con.QueryProcessor.ExecuteQuery(WQL) as WqlQueryResultsObject)
                {
                    int tmpId = WQLobj["ResourceID"].IntegerValue;
                    if (tmpId >= resourceID) continue;
                    resourceID = tmpId;
                    ci.Name = WQLobj["Name"].StringValue;
                    ci.OperatingSystem = WQLobj["OperatingSystemNameandVersion"].StringValue;
                    ci.MacAddresses = WQLobj["MACAddresses"].StringArrayValue;
                    ci.UUID = WQLobj["SMBIOSGUID"].StringValue;
                }

                ci.ResourceId = resourceID != int.MaxValue ? resourceID.ToString() : null;
                return resourceID != int.MaxValue ? ci : null;
            }
            catch(Exception e) { WriteToEventLog("GetComputerResIDFromMac for: " + mac + " Error: " + e.Message, EventLogEntryType.Error); }

            return null;
        }

        /// <summary>
        /// Returns the first collection whose upper-cased ID equals the trimmed, upper-cased input,
        /// or null when none matches or the query fails.
        /// </summary>
        private WqlResultObject GetCollectionWQLFromID(string CollectionID, WqlConnectionManager con)
        {
            string WQL = string.Format("SELECT * FROM SMS_Collection WHERE UPPER(CollectionID) = '{0}'", EscapeWql(CollectionID.ToUpper().Trim()));

            try
            {
                foreach (WqlResultObject WQLobj in con.QueryProcessor.ExecuteQuery(WQL) as WqlQueryResultsObject)
                {
                    return WQLobj;
                }
            }
            catch(Exception e) { WriteToEventLog("GetCollectionWQLFromID for: " + CollectionID + " Error: " + e.Message, EventLogEntryType.Error); }

            return null;
        }


        /// <summary>
        /// Finds a driver package whose Description holds JSON for the given vendor, model and OS
        /// package, then reads that OS entry's Rec and Unsig flags from the deserialized map.
        /// </summary>
        private DriverObject GetDriverPkgForComp(string Vendor, string Model, string OsId)
        {
            DriverObject res = new DriverObject();

            List<SaveMapObject> SaveMap = null;

            WqlConnectionManager con = new WqlConnectionManager();
            con.Connect(GetSiteServer());

            //Standard Serializer wont keep this format...so
            string tmpVnd = "\"Vendor\":\"" + Vendor +"\"";
            string tmpMdl = "\"Model\":\"" + Model +"\"";
            string tmpOsid = "\"PkgId\":\"" + OsId + "\"";
            // The LIKE pattern requires the three JSON fragments in this order, each upper-cased.
            // Vendor "VendorA", Model "M1" and OsId "ABC00001" give
            // '%"VENDOR":"VENDORA"%"MODEL":"M1"%"PKGID":"ABC00001"%', compared with
            // UPPER(Description).
            string WQL = string.Format("SELECT * FROM SMS_DriverPackage WHERE UPPER(Description) LIKE '%{0}%{1}%{2}%'",EscapeWql(tmpVnd.ToUpper()),EscapeWql(tmpMdl.ToUpper()),EscapeWql(tmpOsid.ToUpper()));

            try
            {
                // Only the first matching package is used. Its Name and PackageID are stored
                // before the Description is parsed, so they survive a later parsing failure.
                foreach (WqlResultObject WQLobj in con.QueryProcessor.ExecuteQuery(WQL) as WqlQueryResultsObject)
                {
                    res.Name = WQLobj["Name"].StringValue; 
                    res.PkgID = WQLobj["PackageID"].StringValue;
                    // The Description must be a JSON array of SaveMapObject entries; malformed
                    // JSON throws into the catch below.
                    SaveMap = JsonConvert.DeserializeObject<List<SaveMapObject>>(WQLobj["Description"].StringValue);

                    break;
                }

                // Both First calls throw when no vendor/model entry or no matching PkgId exists.
                // The catch logs this, and the result keeps its Name and PkgID with Recurse and
                // Unsigned left unset.
                if(SaveMap != null)
                {
                    //Query will return a vendor / model object, drill to right os, pkgid object
                    SaveOperatingSystem so = SaveMap.Where(x => x.Cmp.Vendor.ToUpper().Equals(Vendor.ToUpper()) && x.Cmp.Model.ToUpper().Equals(Model.ToUpper())).First().OSs.Where(o => o.PkgId.ToUpper().Equals(OsId.ToUpper())).First();
                    res.Recurse = so.Rec;
                    res.Unsigned = so.Unsig;
                }
            }
            catch(Exception e) { WriteToEventLog(string.Format("GetDriverPkgForComp for: {0} {1} {2} Error: ",Vendor.ToUpper(),Model.ToUpper(),OsId.ToUpper()) + e.Message, EventLogEntryType.Error); }

            con.Close();
            con.Dispose();

            // Null means no package row was read; a package that was found is returned even when
            // its flags could not be read.
            if(res.PkgID == null)
            {
                return null;
            }
            else
            {
                return res;
            }
        }

        /// <summary>
        /// Counts each 'Unknown' record with this MAC as it is deleted. A failure partway through
        /// keeps the records already removed and returns their count.
        /// </summary>
        private int DeleteUnknownComputer(string Mac)
        {
            int deleted = 0;

            WqlConnectionManager con = new WqlConnectionManager();
            con.Connect(GetSiteServer());

            string WQL = string.Format("SELECT * FROM SMS_R_System WHERE UPPER(Name) = 'UNKNOWN' And UPPER(MACAddresses) = '{0}'", EscapeWql(Mac.ToUpper().Trim()));

            try
            {
                foreach (WqlResultObject WQLobj in con.QueryProcessor.ExecuteQuery(WQL) as WqlQueryResultsObject)
                {
                    WQLobj.Delete();
                    deleted++;
                }
            }
            catch(Exception e) { WriteToEventLog("DeleteUnknownComputer with Mac: " + Mac + " Error: " + e.Message, EventLogEntryType.Error); }

            con.Close();
            con.Dispose();

            return deleted;
        }

        
        /// <summary>
        /// Public helper that imports a machine entry through SMS_Site.ImportMachineEntry and
        /// returns the new ResourceID, or null after an SmsException.
        /// </summary>
        public string AddNewComputer(string netBiosName, string smBiosGuid, string macAddress, string AddToCollID)
        {
            WqlConnectionManager con = new WqlConnectionManager();
            con.Connect(GetSiteServer());
            string ResID = string.Empty;

            try
            {
                Dictionary<string, object> inputParam = new Dictionary<string, object>();
                inputParam.Add("NetbiosName", netBiosName);
                inputParam.Add("SMBIOSGUID", smBiosGuid);
                inputParam.Add("MACAddress", macAddress);
                // With OverwriteExistingRecord true, the import replaces any existing record for
                // this machine instead of adding a second one.
                inputParam.Add("OverwriteExistingRecord", true);

                ResID = con.ExecuteMethod("SMS_Site", "ImportMachineEntry", inputParam)["ResourceID"].StringValue;

                // When a collection ID is given, a direct rule for the new ResourceID is added
                // under the NetBIOS name; unlike CreateDirectRule, no RequestRefresh follows.
                if (!String.IsNullOrEmpty(AddToCollID))
                {
                    WqlResultObject wmiCollectionObj = GetCollectionWQLFromID(AddToCollID, con);

                    Dictionary<string, object> inParamsRuleAdd = new Dictionary<string, object>();

                    IResultObject DirectRuleInstance1 = con.CreateInstance("SMS_CollectionRuleDirect");
                    DirectRuleInstance1["ResourceClassName"].StringValue = "SMS_R_System";
                    DirectRuleInstance1["ResourceID"].StringValue = ResID;
                    DirectRuleInstance1["RuleName"].StringValue = netBiosName;

                    inParamsRuleAdd.Add("collectionRule", DirectRuleInstance1);

                    wmiCollectionObj.ExecuteMethod("AddMembershipRule", inParamsRuleAdd);
                }

            }
            catch (SmsException e)
            {
                // Provider errors are logged and turned into a null return.
                WriteToEventLog("AddNewComputer, Error: " + e.Message, EventLogEntryType.Error);
                con.Close();
                con.Dispose();
                return null;
            }
            catch (Exception)
            {
                // Any other exception closes the connection and is rethrown; ImportComputerToSCCM
                // catches and logs it.
                con.Close();
                con.Dispose();
                throw;
            }

            con.Close();
            con.Dispose();
            return ResID;
        }

        /// <summary>
        /// Public helper used by UpdateCollection. An unknown collection ID is skipped through the
        /// null check, and provider errors are logged.
        /// </summary>
        public void RefreshCollection(string CollectionID)
        {
            WqlConnectionManager con = new WqlConnectionManager();
            con.Connect(GetSiteServer());

            try
            {
                WqlResultObject wmiCollectionObj = GetCollectionWQLFromID(CollectionID, con);

                Dictionary<string, object> inParamsRuleRefresh = new Dictionary<string, object>();
                if (wmiCollectionObj != null)
                    wmiCollectionObj.ExecuteMethod("RequestRefresh", inParamsRuleRefresh);

            }
            catch (Exception e) { WriteToEventLog("RefreshCollection for CollectionID: " + CollectionID + " Error: " + e.Message, EventLogEntryType.Error); }

            con.Close();
            con.Dispose();
        }

        /// <summary>
        /// Chooses which LDAP filter GetObjectDistinguishedName builds.
        /// </summary>
        public enum objectClass
        {
            user, group, computer
        }

        public enum returnType
        {
            distinguishedName, ObjectGUID
        }

        public string GetObjectDistinguishedName(objectClass objectCls, returnType returnValue, string objectName, string LdapDomain)
        {
            WriteToEventLog("Attemping to get DN for: " + objectName, EventLogEntryType.Information);

            string result = string.Empty;
            DirectoryEntry Domain = new DirectoryEntry("LDAP://" + LdapDomain);
            DirectorySearcher Searcher = new DirectorySearcher(Domain);

            switch (objectCls)
            {
                case objectClass.user:
                    Searcher.Filter = "(&(objectClass=user)" +
                        "(objectCategory=person)" +
                        "((sAMAccountName=" + EscapeLdapFilter(objectName) + ")))";
                    break;

                case objectClass.group:
                    Searcher.Filter = "(&(objectClass=group)" +
                        "((sAMAccountName=" + EscapeLdapFilter(objectName) + ")))";
                    break;
                case objectClass.computer:
                    // Computer accounts carry a trailing "$" in sAMAccountName, so "PC01" gives
                    // the filter (&(objectClass=computer)((sAMAccountName=PC01$))). The name is
                    // escaped first, so a "*" in it is matched literally.
                    Searcher.Filter = "(&(objectClass=computer)" +
                        "((sAMAccountName=" + EscapeLdapFilter(objectName) + "$)))";
                    break;
            }

            Searcher.PropertiesToLoad.Add("distinguishedName");
            SearchResult sr = null;

            try
            {
                // FindOne returns only the first hit; a search exception is logged and treated as
                // no result.
                sr = Searcher.FindOne();
            }
            catch (Exception e) { WriteToEventLog(e.Message, EventLogEntryType.Error); }

            if (sr == null)
            {
                WriteToEventLog("No AD result for: " + objectName, EventLogEntryType.Error);
                Domain.Close();
                Domain.Dispose();
                Searcher.Dispose();
                return null;
            }

            DirectoryEntry Entry = sr.GetDirectoryEntry();

            if (returnValue.Equals(returnType.distinguishedName))
            {
                result = "LDAP://" + Entry.Properties["distinguishedName"].Value;
            }

            if (returnValue.Equals(returnType.ObjectGUID))
            {
                result = Entry.Guid.ToString();
            }

            Entry.Close();
            Entry.Dispose();

            Domain.Close();
            Domain.Dispose();

            Searcher.Dispose();

            WriteToEventLog("Found DN for: " + objectName + ": " + result.Replace("LDAP://", ""), EventLogEntryType.Information);
            return result;
        }


        private void DeleteADComputer(string sCompName)
        {
            string objectDn = GetObjectDistinguishedName(objectClass.computer, returnType.distinguishedName, sCompName, sLdapdomain);

            if (objectDn == null)
            {
                WriteToEventLog("DeleteComputerAccount No AD result for: " + sCompName, EventLogEntryType.Error);
            }
            else
            {
                try
                {
                    DirectoryEntry entryToDel = new DirectoryEntry(objectDn);
                    entryToDel.DeleteTree();
                    entryToDel.CommitChanges();
                    entryToDel.Close();
                    entryToDel.Dispose();
                }
                catch(Exception e) { WriteToEventLog("DeleteComputerAccount Error: " + e.Message , EventLogEntryType.Error); }
            }
        }

        private void Move(string objectLocation, string newLocation)
        {
            try
            {
                DirectoryEntry deLocObject = new DirectoryEntry(objectLocation);
                DirectoryEntry deLocTo = new DirectoryEntry("LDAP://" + newLocation);

                string newName = deLocObject.Name;

                deLocObject.MoveTo(deLocTo, newName);

                deLocTo.Close();
                deLocObject.Close();
            }
            catch (Exception e) { WriteToEventLog("Move Error: " + e.Message, EventLogEntryType.Error); }
        }
     
        /// <summary>
        /// Replaces ManagedBy rather than appending: existing values are cleared and the user's
        /// bare DN is added. A computer that is not found returns without change.
        /// </summary>
        private void AddToComputerManagedBy(string CompName, string User)
        {
            string CompDn = GetObjectDistinguishedName(objectClass.computer, returnType.distinguishedName, CompName, sLdapdomain);
            string UserDn = GetObjectDistinguishedName(objectClass.user, returnType.distinguishedName, User, sLdapdomain);

            if (CompDn == null)
                return;

            DirectoryEntry Compentry = new DirectoryEntry(CompDn);
            Compentry.Properties["ManagedBy"].Clear();
            Compentry.Properties["ManagedBy"].Add(UserDn.Remove(0, "LDAP://".Length));
            Compentry.CommitChanges();
            Compentry.Close();
        }

        /// <summary>
        /// Overwrites the whole description attribute with the given text; a computer that is not
        /// found returns before any bind.
        /// </summary>
        private void UpdateComputerDescription(string CompName, string Description)
        {
            string CompDn = GetObjectDistinguishedName(objectClass.computer, returnType.distinguishedName, CompName, sLdapdomain);

            if (CompDn == null)
                return;

            try
            {
                DirectoryEntry Compentry = new DirectoryEntry(CompDn);
                Compentry.Properties["description"].Value = Description;
                Compentry.CommitChanges();
                Compentry.Close();
                Compentry.Dispose();
            }
            catch (Exception e) { WriteToEventLog("UpdateComputerDescription Error: " + e.Message, EventLogEntryType.Error); }
        }

        /// <summary>
        /// Clears ms-Mcs-AdmPwdExpirationTime on the computer object and commits; any bind or
        /// commit error is logged.
        /// </summary>
        private void ClearLapsAttribute(string CompName)
        {
            string CompDn = GetObjectDistinguishedName(objectClass.computer, returnType.distinguishedName, CompName, sLdapdomain);

            try
            {
                DirectoryEntry Compentry = new DirectoryEntry(CompDn);
                Compentry.Properties["ms-Mcs-AdmPwdExpirationTime"].Clear();
                Compentry.CommitChanges();
                Compentry.Close();
                Compentry.Dispose();
            }
            catch (Exception e) { WriteToEventLog("Clear Laps TimeStamp Error: " + e.Message, EventLogEntryType.Error); }
        }

        private void AddToGroup(string compDn, string groupDn)
        {
            compDn = compDn.Remove(0, "LDAP://".Length);

            try
            {
                DirectoryEntry group = new DirectoryEntry(groupDn);
                group.Properties["member"].Add(compDn);
                group.CommitChanges();
                group.Close();
            }
            catch (Exception e) { WriteToEventLog("AddToGroup Error: " + e.Message, EventLogEntryType.Error); }
            
        }

        /// <summary>
        /// Mirror of AddToGroup that removes the bare DN from member and commits.
        /// </summary>
        private void RemoveFromGroup(string compDn, string groupDn)
        {
            compDn = compDn.Remove(0, "LDAP://".Length);

            try
            {
                DirectoryEntry group = new DirectoryEntry(groupDn);
                group.Properties["member"].Remove(compDn);
                group.CommitChanges();
                group.Close();
            }
            catch (Exception e) { WriteToEventLog("RemoveFromGroup Error: " + e.Message,EventLogEntryType.Error); }
        }

        /// <summary>
        /// Returns the DNs listed in memberOf; with recursive true it also follows each group's own
        /// memberOf. AD does not list an account's primary group in memberOf, so that group never
        /// appears here.
        /// </summary>
        private List<String> GetMemberOF(string objectDn, bool recursive)
        {
            List<string> memberOfValues = new List<string>();

            return AttributeValuesMultiString("memberOf", objectDn, memberOfValues, recursive);
        }

        private List<string> AttributeValuesMultiString(string attributeName, string objectDn, List<string> valuesCollection, bool recursive)
        {
            DirectoryEntry ent = new DirectoryEntry(objectDn);

            IEnumerator ie = ent.Properties[attributeName].GetEnumerator();

            while (ie.MoveNext())
            {
                // The Contains check before adding and recursing prevents loops: if A is in B and
                // B is in A, each is added once and the walk ends.
                if (ie.Current != null && !valuesCollection.Contains(ie.Current.ToString()))
                {
                    valuesCollection.Add(ie.Current.ToString());

                    if (recursive)
                        AttributeValuesMultiString(attributeName, "LDAP://" + ie.Current.ToString(), valuesCollection, true);
                }
            }

            ent.Close();
            ent.Dispose();

            return valuesCollection;
        }

        private List<String> GetGroupDescriptions(string objectDn)
        {
            List<string> descriptions = new List<string>();
            DirectoryEntry ent = new DirectoryEntry("LDAP://" + objectDn);
            IEnumerator ie = ent.Properties["description"].GetEnumerator();

            while (ie.MoveNext())
            {
                if (ie.Current != null && !descriptions.Contains(ie.Current.ToString()))
                {
                    descriptions.Add(ie.Current.ToString());
                }
            }

            ent.Close();
            ent.Dispose();

            return descriptions;
        }

        private void DisableComputer(string compDn)
        {
            try
            {
                DirectoryEntry objDirEntry = new DirectoryEntry(compDn);
                int val = (int)objDirEntry.Properties["userAccountControl"].Value;
                // OR-ing 0x0002 sets the account-disable bit of userAccountControl and keeps every
                // other flag, so 4096 becomes 4098. An account that is already disabled is written
                // back unchanged.
                objDirEntry.Properties["userAccountControl"].Value = val | 0x0002;

                objDirEntry.CommitChanges();
                objDirEntry.Close();
            }
            catch (Exception e) { WriteToEventLog("DisableComputer Error: " + e.Message, EventLogEntryType.Error); }
        }

        /// <summary>
        /// Each call creates the event source "ObneBex" in the "ObneBex Activity" log if that
        /// source is missing, then writes one entry with event ID 1000. The EventLog is disposed
        /// when the call ends.
        /// </summary>
        private void WriteToEventLog(string strLogEntry, System.Diagnostics.EventLogEntryType eType)
        {
            using (eLog = new EventLog()) // Open Eventlog
            {
                // Creating an event source requires administrative rights; once the source exists,
                // later calls only check for it.
                if (!EventLog.SourceExists("ObneBex")) // Create Eventlog if it doesen't exist
                {
                    EventLog.CreateEventSource("ObneBex", "ObneBex Activity");
                }

                eLog.Source = "ObneBex";
                eLog.Log = "ObneBex Activity";

                // Log record to eventlog
                eLog.WriteEntry(strLogEntry,eType, 1000); 
            }
        }

    }//class
}//namespace
