/*
 * Mirrors the JSON stored in a driver package Description. GetDriverPkgForComp deserializes a list
 * of these, picks the vendor/model entry, then its OS by PkgId.
 */
using System;
using System.Collections.Generic;

namespace SydeBex
{
    public class SaveOperatingSystem
    {
        public string Name { get; set; }
        public string PkgId { get; set; }
        /// <summary>
        /// Rec and Unsig are copied into the result's Recurse and Unsigned.
        /// </summary>
        public Boolean Rec { get; set; }
        public Boolean Unsig { get; set; }
    }

    public class SaveMapObject
    {
        public ComputerModel Cmp { get; set; }
        public List<SaveOperatingSystem> OSs { get; set; }
    }

    public class ComputerModel
    {
        public string Vendor { get; set; }
        public string Model { get; set; }
    }
}
