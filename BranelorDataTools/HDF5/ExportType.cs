using System.ComponentModel;

namespace BranelorDataTools.HDF5
{
    /// <summary>
    /// The export formats; the description names the format in the message shown when an export has finished.
    /// </summary>
    public enum ExportType
    {
        [Description("HDF5")]
        HDF5,
        [Description("HDF5 (CMOS-MEA)")]
        HDF5New,
        [Description("NEX")]
        NEX,
        [Description("CED (.smr)")]
        CED,
        [Description("CED64 (.smrx)")]
        CED64,
        [Description("ASCII (.csv)")]
        ASCII,
        [Description("EDF+")]
        EDF,
        [Description("BDF+")]
        BDF
    }
}
