/*
 * Maps entries of products.json to objects through DataContractJsonSerializer. Names and versions
 * are kept as the raw strings of the file and are turned into enums and BprotVersion values only
 * when read. Enum names pass through ParseName, so an unknown or numeric name falls back to
 * Unknown instead of failing the whole read. Firmware keeps each parsed version in a private field
 * after the first successful read. Engine uses LatestFirmware, Version and the minimum bootloader
 * versions to pick a release and to judge whether a unit's bootloader is old.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using Alvotra.FirmwareManager.Core.Communication;

namespace Alvotra.FirmwareManager
{
    /// <summary>
    /// One product of products.json. Type and communication names this version does not know read
    /// as Unknown, so the pages can refuse them.
    /// </summary>
    [DataContract]
    public class Product
    {
        /// <summary>
        /// The serializer matches these lowercase JSON keys; a key missing from the file leaves its
        /// member null, or false for Licence.
        /// </summary>
        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "description")]
        public string Description { get; set; }

        /// <summary>
        /// The type is kept as a string so that an unknown name cannot break deserialization;
        /// ProductType parses it again on every read.
        /// </summary>
        [DataMember(Name = "type")]
        public string TypeName { get; set; }

        /// <summary>
        /// A product with a licence is a Freedom-family computer; one without is a CCR.
        /// </summary>
        [DataMember(Name = "licence")]
        public bool Licence { get; set; }

        [DataMember(Name = "communication")]
        public string[] CommunicationNames { get; set; }

        [DataMember(Name = "firmware")]
        public Firmware[] Firmware { get; set; }

        public ProductType ProductType
        {
            get { return ParseName(TypeName, ProductType.Unknown); }
        }

        public List<CommunicationMethod> CommunicationMethodList
        {
            // A missing list gives an empty result. Each unknown name becomes its own Unknown
            // entry, so the list keeps the file's count and order.
            get { return (CommunicationNames ?? new string[0]).Select(n => ParseName(n, CommunicationMethod.Unknown)).ToList(); }
        }

        /// <summary>
        /// The newest version; test builds count only in "test" mode.
        /// </summary>
        public Firmware LatestFirmware(string mode)
        {
            // Test builds are dropped unless mode is exactly "test"; builds of Unknown mode stay
            // in. A missing build number counts as 0, so 2.1.3 sorts before 2.1. No release left
            // gives null.
            return Firmware
                .Where(f => f.Mode != FirmwareMode.Test || mode == "test")
                .OrderByDescending(f => f.Version.Major).ThenByDescending(f => f.Version.Minor).ThenByDescending(f => f.Version.Build ?? 0)
                .FirstOrDefault();
        }

        internal static T ParseName<T>(string name, T unknown) where T : struct
        {
            T value;
            // Enum.TryParse is case-insensitive and also accepts numbers, so IsDefined rejects
            // undefined values and int.TryParse rejects numeric text. "3" therefore reads as
            // unknown even when 3 is a defined value. A null name fails TryParse.
            return Enum.TryParse(name, true, out value) && Enum.IsDefined(typeof(T), value) && !int.TryParse(name, out _) ? value : unknown;
        }
    }

    /// <summary>
    /// One firmware release of a product. Versions are kept as the strings of the file and read
    /// with CfgVersionExtensions.Parse.
    /// </summary>
    [DataContract]
    public class Firmware
    {
        /// <summary>
        /// Cache fields for the parsed versions; each setter replaces the cache but leaves the
        /// matching string untouched.
        /// </summary>
        private BprotVersion version, minBootloaderVersion, minBootloaderVersionCu, minBootloaderVersionCu15, minBootloaderVersionHs, minBootloaderVersionHst;

        [DataMember(Name = "version")]
        public string VersionString { get; set; }

        [DataMember(Name = "released")]
        public string ReleasedString { get; set; }

        [DataMember(Name = "mode")]
        public string ModeName { get; set; }

        /// <summary>
        /// Address of the firmware package.
        /// </summary>
        [DataMember(Name = "url")]
        public string Url { get; set; }

        [DataMember(Name = "minBootloaderVersion")]
        public string MinBootloaderVersionString { get; set; }

        [DataMember(Name = "minBootloaderVersionCu")]
        public string MinBootloaderVersionCuString { get; set; }

        [DataMember(Name = "minBootloaderVersionCu15")]
        public string MinBootloaderVersionCu15String { get; set; }

        [DataMember(Name = "minBootloaderVersionHs")]
        public string MinBootloaderVersionHsString { get; set; }

        [DataMember(Name = "minBootloaderVersionHst")]
        public string MinBootloaderVersionHstString { get; set; }

        public BprotVersion Version
        {
            // Parsed on first read and cached. A null result is not cached, so an empty string is
            // checked again on every read.
            get { return version ?? (version = Parse(VersionString)); }
            set { version = value; }
        }

        public DateTime Released
        {
            // Parsed on every read with the invariant culture; an empty value gives
            // DateTime.MinValue, and malformed text throws FormatException.
            get { return string.IsNullOrEmpty(ReleasedString) ? DateTime.MinValue : DateTime.Parse(ReleasedString, CultureInfo.InvariantCulture); }
        }

        public FirmwareMode Mode
        {
            get { return Product.ParseName(ModeName, FirmwareMode.Unknown); }
        }

        /// <summary>
        /// Engine.MinBootloaderVersion falls back to this general minimum when the per-type value
        /// for a CCR unit is null.
        /// </summary>
        public BprotVersion MinBootloaderVersion
        {
            get { return minBootloaderVersion ?? (minBootloaderVersion = Parse(MinBootloaderVersionString)); }
            set { minBootloaderVersion = value; }
        }

        public BprotVersion MinBootloaderVersionCu
        {
            get { return minBootloaderVersionCu ?? (minBootloaderVersionCu = Parse(MinBootloaderVersionCuString)); }
            set { minBootloaderVersionCu = value; }
        }

        public BprotVersion MinBootloaderVersionCu15
        {
            get { return minBootloaderVersionCu15 ?? (minBootloaderVersionCu15 = Parse(MinBootloaderVersionCu15String)); }
            set { minBootloaderVersionCu15 = value; }
        }

        public BprotVersion MinBootloaderVersionHs
        {
            get { return minBootloaderVersionHs ?? (minBootloaderVersionHs = Parse(MinBootloaderVersionHsString)); }
            set { minBootloaderVersionHs = value; }
        }

        public BprotVersion MinBootloaderVersionHst
        {
            get { return minBootloaderVersionHst ?? (minBootloaderVersionHst = Parse(MinBootloaderVersionHstString)); }
            set { minBootloaderVersionHst = value; }
        }

        private static BprotVersion Parse(string value)
        {
            // Empty or missing text means no minimum and returns null; any other text goes to the
            // string Parse extension.
            return string.IsNullOrEmpty(value) ? null : value.Parse();
        }
    }
}
