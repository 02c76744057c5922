/*
 * Holds one stream chosen for export. The constructor fixes its guid, display name, description
 * and stream types, while the source instrument and the four nullable sub-type properties are set
 * afterwards and stay null until then.
 */
using System;
using Branelor.DataStream;
using NorneMex.Core.Instruments.Accessories;
using NorneMex.Core.Streams;

namespace BranelorDataTools.Utilities
{
    /// <summary>
    /// Describes one stream selected for export and the data sub type it is exported as.
    /// </summary>
    public class ExportSettingsInfo
    {
        public ExportSettingsInfo(Guid streamGuid, string name, string description, EnStreamType streamType, EnStreamSpecificType specificType)
        {
            StreamGuid = streamGuid;
            Name = name;
            Description = description;
            StreamType = streamType;
            SpecificType = specificType;
        }

        /// <summary>
        /// ExportSettingsInfos keys its entries by this guid, so adding a second info with the same
        /// guid replaces the first.
        /// </summary>
        public Guid StreamGuid { get; }

        public string Name { get; }

        public string Description { get; }

        public EnStreamType StreamType { get; }

        public EnStreamSpecificType SpecificType { get; }

        public InstrumentIdentifier SourceInstrumentID { get; set; }

        public enAnalogSubType? AnalogSubType { get; set; }

        public enSegmentSubType? SegmentSubType { get; set; }

        public enTimeStampSubType? TimeStampSubType { get; set; }

        public enEventSubType? EventSubType { get; set; }
    }
}
