// Stands in for the file the maker's build generates with the revision number.
internal static class VersionRevision
{
	/// <summary>
	/// Revision is the assembly version string itself, so both always report the same value.
	/// </summary>
	public const string Revision = VersionInfo.AssemblyVersion;
}
