namespace NorneMex.Core.ExtensionDefinitions
{
    /// <summary>
    /// Describes an instrument extension; an instrument's <see cref="Instruments.Accessories.InstrumentIdentifier"/> is built from it.
    /// </summary>
    public interface IBranelorExtensionMetadata
    {
        /// <summary>
        /// Each member is copied into an InstrumentIdentifier, and Guid must be text that
        /// Guid.Parse accepts, or that constructor throws.
        /// </summary>
        string UniqueName { get; }
        string DisplayName { get; }
        string PaletteCategory { get; }
        string DeviceCategory { get; }

        /// <summary>
        /// The extension's GUID in text form
        /// </summary>
        string Guid { get; }

        int VersionMajor { get; }
        int VersionMinor { get; }
        int VersionPatchLevel { get; }
        string VersionBuild { get; }
    }
}
