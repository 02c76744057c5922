/*
 * Sets assembly-level attributes: the assembly is hidden from COM, has a fixed GUID, and takes its
 * version strings from the VersionInfo constants, with the file version coming from
 * VersionRevision.Revision.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[assembly: ComVisible(false)]
[assembly: Guid("e68dc452-12b3-4928-9e1c-13b4408cd07d")]
[assembly: AssemblyVersion(VersionInfo.AssemblyVersion)]
[assembly: AssemblyFileVersion(VersionRevision.Revision)]
[assembly: AssemblyInformationalVersion(VersionInfo.AssemblyInformationalVersion)]

internal class VersionInfo
{
    public const string AssemblyVersion = "1.6.3.4";
    public const string AssemblyInformationalVersion = "1.6.3.4";
}
