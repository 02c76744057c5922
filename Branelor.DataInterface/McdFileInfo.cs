/*
 * Holds summary values of one MC_Rack file and returns them again through methods. Each Has*
 * method except HasCrossChannelData returns the bool property of the same stem. GetStartTime and
 * GetStopTime return StartTime and StopTime. Only setting the properties changes what these
 * methods report.
 */
using System;

namespace Branelor.DataInterface
{
    /// <summary>
    /// Summary of an MC_Rack data file (*.mcd) for the file list: source, times and the kinds of data it holds.
    /// </summary>
    public class McdFileInfo
    {
        public string SwVersion { get; set; }
        public string DataSource { get; set; }
        public string MeaName { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime StopTime { get; set; }
        public bool IsTriggeredFile { get; set; }

        public bool ElectrodeRawData { get; set; }
        public bool AnalogRawData { get; set; }
        public bool DigitalRawData { get; set; }
        public bool FilterData { get; set; }
        public bool SpikeCutoutData { get; set; }
        public bool HasTriggerEvents { get; set; }

        /// <summary>
        /// Total and selected counts are set separately; nothing here keeps a selected count at or
        /// below its total, or at zero when the matching data flag is false.
        /// </summary>
        public int TotalElectrodeChannels { get; set; }
        public int SelectedElectrodeChannels { get; set; }
        public int TotalAnalogChannels { get; set; }
        public int SelectedAnalogChannels { get; set; }
        public int TotalDigitalChannels { get; set; }
        public int SelectedDigitalChannels { get; set; }

        public decimal ElectrodeSampleRate { get; set; }
        public decimal AnalogSampleRate { get; set; }
        public decimal DigitalSampleRate { get; set; }

        public string SpikeCutoutToolTip { get; set; }
        public string SpikeTimestampToolTip { get; set; }

        /// <summary>
        /// These methods read the properties at call time, so the next call sees any property set
        /// made before it.
        /// </summary>
        public bool HasElectrodeRawData() { return ElectrodeRawData; }
        public bool HasAnalogRawData() { return AnalogRawData; }
        public bool HasDigitalRawData() { return DigitalRawData; }
        public bool HasFilterData() { return FilterData; }
        public bool HasSpikeCutoutData() { return SpikeCutoutData; }

        /// <summary>
        /// MC_Rack files hold no cross channel (notch filter) data.
        /// </summary>
        public bool HasCrossChannelData() { return false; }

        public DateTime GetStartTime() { return StartTime; }
        public DateTime GetStopTime() { return StopTime; }
    }
}
