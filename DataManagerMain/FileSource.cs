/*
 * Lists the programs a data file can come from and maps each to its file extensions, written
 * without a leading dot.
 */
using System;
using System.Collections.Generic;

namespace DataManagerMain
{
    public static class FileSource
    {
        public enum Type
        {
            MCExperimenter = 0,
            MCRack,
            CmosMeaControl,
            MultiwellScreen,
            Cardio2D,
        }

        /// <summary>
        /// Every enum member has an entry, and each extension appears under one type only. For
        /// example, "msrd" and "msrs" both map to MCExperimenter.
        /// </summary>
        public static readonly Dictionary<FileSource.Type,List<string>> Extensions =
            new Dictionary<FileSource.Type,List<string>>{
                {FileSource.Type.MCExperimenter, new List<string>{"msrd","msrs"}},
                {FileSource.Type.MCRack, new List<string>{"mcd"}},
                {FileSource.Type.CmosMeaControl, new List<string>{"ncd"}},
                {FileSource.Type.MultiwellScreen, new List<string>{"wmc","mwd"}},
                {FileSource.Type.Cardio2D, new List<string>{"c2s", "c2d"}}
            };

        /// <summary>
        /// These return the matching enum values, so callers can write FileSource.MCRack in place
        /// of FileSource.Type.MCRack.
        /// </summary>
        public static Type MCExperimenter { get { return Type.MCExperimenter; } }
        public static Type MCRack { get { return Type.MCRack; } }
        public static Type CmosMeaControl { get { return Type.CmosMeaControl; } }
        public static Type MultiwellScreen { get { return Type.MultiwellScreen; } }
        public static Type Cardio2D { get { return Type.Cardio2D; } }
    }
}
