/*
 * Identifies an instrument by the Guid from its extension metadata plus an instance number. It
 * also carries the names, categories and version parts taken from that metadata. Equality and
 * hashing use only Guid and Instance, so two instances of one extension differ, while a different
 * display name does not matter. YAXLib serializes the type as an ID element and writes Version as
 * an attribute.
 */
using System;
using System.Collections.Generic;

using YAXLib;
using NorneMex.Core.ExtensionDefinitions;
using NorneMex.Utilities;

namespace NorneMex.Core.Instruments.Accessories
{
    [YAXSerializeAs("ID")]
    public class InstrumentIdentifier : IEquatable<InstrumentIdentifier>
    {
        [YAXAttributeForClass]
        public int Version { get; private set; }

        public string UniqueName { get; private set; }

        public string DisplayName { get; private set; }
        public Guid Guid { get; private set; }

        public string PaletteCategory { get; private set; }
        public string DeviceCategory { get; private set; }

        public int Instance { get; private set; }

        public int VersionMajor { get; private set; }
        public int VersionMinor { get; private set; }
        public int VersionPatchLevel { get; private set; }
        public string VersionBuild { get; private set; }

        public InstrumentIdentifier()
        {
        }

        public InstrumentIdentifier(int instance)
        {
            Instance = instance;
        }

        /// <summary>
        /// Guid.Parse throws FormatException if the metadata's Guid string is not a valid Guid.
        /// Version is set to 1 only here, and the other constructors leave it at 0.
        /// </summary>
        public InstrumentIdentifier(IBranelorExtensionMetadata metadata, int instance)
        {
            Version = 1;
            UniqueName = metadata.UniqueName;
            DisplayName = metadata.DisplayName;
            Guid = Guid.Parse(metadata.Guid);
            PaletteCategory = metadata.PaletteCategory;
            DeviceCategory = metadata.DeviceCategory;
            VersionMajor = metadata.VersionMajor;
            VersionMinor = metadata.VersionMinor;
            VersionPatchLevel = metadata.VersionPatchLevel;
            VersionBuild = metadata.VersionBuild;

            Instance = instance;
        }

        /// <summary>
        /// Names and version parts are ignored, and a null argument gives false.
        /// </summary>
        public bool Equals(InstrumentIdentifier other)
        {
            return other != null && other.Guid == Guid && other.Instance == Instance;
        }

        /// <summary>
        /// Matches any instance of the same extension. The argument must not be null.
        /// </summary>
        public bool EqualsWithoutInstance(InstrumentIdentifier other)
        {
            return other.Guid == Guid;
        }

        #region ModelBinding
        public string GetXmlString()
        {
            return YaxSerialization.ToXmlString(this);
        }

        #endregion

        #region VersionHandling
        public string GetStandardVersionString()
        {
            if (string.IsNullOrEmpty(VersionBuild))
            {
                return $"{VersionMajor}.{VersionMinor}.{VersionPatchLevel}.{0}";
            }

            return $"{VersionMajor}.{VersionMinor}.{VersionPatchLevel}.{VersionBuild}";
        }

        #endregion

        /// <summary>
        /// Builds a new identifier with every property copied, so the copy compares equal to this
        /// one.
        /// </summary>
        public InstrumentIdentifier Copy()
        {
            return new InstrumentIdentifier
            {
                Version = Version,
                DeviceCategory = DeviceCategory,
                DisplayName = DisplayName,
                Guid = Guid,
                Instance = Instance,
                PaletteCategory = PaletteCategory,
                UniqueName = UniqueName,
                VersionBuild = VersionBuild,
                VersionMajor = VersionMajor,
                VersionMinor = VersionMinor,
                VersionPatchLevel = VersionPatchLevel,
            };
        }

        /// <summary>
        /// For example, DisplayName "Amplifier" with instance 2 gives "Amplifier (2)".
        /// </summary>
        public string GetLabel()
        {
            return DisplayName + " (" + Instance + ")";
        }

        /// <summary>
        /// Combines the same two fields that Equals compares, so equal identifiers hash equally.
        /// </summary>
        public override int GetHashCode()
        {
            return (unchecked(-647407682 * -1521134295) + EqualityComparer<Guid>.Default.GetHashCode(Guid)) * -1521134295 + Instance.GetHashCode();
        }
    }

}
