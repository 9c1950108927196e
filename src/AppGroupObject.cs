/*
 * Plain data holders with no behavior, for computers, groups, app lists, collections and drivers;
 * SimpleComputer links to its collections through a list of SimpleCollection.
 */
using System;
using System.Collections.Generic;
using System.Web;

namespace SydeBex {
  public class ComputerID {
    public string Name { get; set; }
    public string ResourceId { get; set; }
    public string OperatingSystem { get; set; }
    public string UUID { get; set; }
    public string[] MacAddresses { get; set; }
  }
  public class SimpleComputer {
    public string Name { get; set; }
    public string ResourceId { get; set; }
    public string OperatingSystem { get; set; }
    public string UUID { get; set; }
    public string[] MacAddresses { get; set; }
    /// <summary>
    /// Declared as a field, not a property, and has no initializer, so it stays null until
    /// assigned.
    /// </summary>
    public List<SimpleCollection> MemberOfCollections;
  }
  public class SimpleGroup {
    public string name { get; set; }
    public string dn { get; set; }
    public string desc { get; set; }
  }
  public class SimpleApp {
    /// <summary>
    /// Neither list is initialized here, so callers must create both before adding to them.
    /// </summary>
    public List<string> OkApps { get; set; }
    public List<string> NotFoundApps { get; set; }
  }
  public class AppGroupObject {
    /// <summary>
    /// Groups and Log are public fields and start out null.
    /// </summary>
    public List<string> Groups;
    public string Log;
  }
  public class SimpleCollection {
    public string Name;
    public string CollectionID;
  }
  public class DriverObject {
    public string Name { get; set; }
    public string PkgID { get; set; }
    public bool Recurse { get; set; }
    public bool Unsigned { get; set; }
  }
}
