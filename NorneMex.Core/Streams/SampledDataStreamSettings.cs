/*
 * Sampled-data variant of StreamSettings. It adds the GE2100 offset flag and a
 * PhysicalUnitInfoHandler, sets Version to 2 in every constructor, and writes and reads itself as
 * a SampledDataStreamSettings XML element. CopyForNewPort builds settings for a stream taken over
 * from an output port. Write and Read must keep the same element order: the Version attribute, the
 * PhysicalUnitInfoHandler content, then the base class content written without a start element.
 */
using System;
using System.Xml;
using NorneMex.Core.Instruments.Contracts;
using NorneMex.Core.Ports;
using Branelor.DeviceTools;
using Branelor.Tools;

namespace NorneMex.Core.Streams
{
    public class SampledDataStreamSettings : StreamSettings
    {
        /// <summary>
        ///     Valid for GE2100 mea systems. GE2100 connectors have individual amplifier offsets that have to be compensated in
        ///     software.
        ///     All headstages of one GE connector are normalized to the first amplifier value.
        /// </summary>
        public Boolean Ge2100OffsetCorrection { get; set; }

        /// <summary>
        ///     Generic interface of SampledDataStreamSettings.
        /// </summary>
        public PhysicalUnitInfoHandler PhysicalUnitInfoHandler { get; set; }

        public SampledDataStreamSettings()
        {
            // Write emits this value as the Version attribute.
            Version = 2;
        }

        public SampledDataStreamSettings(EnStreamType streamType, EnStreamSpecificType specificType, string name, bool cascadedMeaLayout) : base(streamType, specificType, name, cascadedMeaLayout)
        {
            Version = 2;
        }

        public SampledDataStreamSettings(EnStreamType streamType, EnStreamSpecificType specificType, string name, PortID originPortID) : base(streamType, specificType, name, originPortID)
        {
            Version = 2;
        }

        public override StreamSettings CopyForNewPort(InputPort dataInPort, DataOutPort outPort,
            IMultichannelSuiteInstrument inInstrument, StreamSettings outPortStreamSettings)
        {
            // Type, specific type and name come from outPortStreamSettings, and the origin port is
            // outPort.ID. The Guid created for the new StreamID is then replaced by the output
            // port's Guid, so both ends carry the same stream Guid.
            var sdss = new SampledDataStreamSettings(
                outPortStreamSettings.StreamID.StreamType, 
                outPortStreamSettings.StreamID.SpecificType,
                outPortStreamSettings.StreamID.Name, 
                outPort.ID);
            
            sdss.CascadedMeaLayout = outPort.OutPortStreamSettings.CascadedMeaLayout;
            sdss.StreamID.Guid = outPort.OutPortStreamSettings.StreamID.Guid;
            // The source instrument identifier is copied, not shared with the output port's
            // settings.
            sdss.StreamID.SetSourceInstrument(outPort.OutPortStreamSettings.StreamID.SourceInstrumentID.Copy());
            
            sdss.MeaLayout = outPortStreamSettings.MeaLayout;
            if (outPortStreamSettings.DeviceID!=null) sdss.DeviceID = new DeviceID(outPortStreamSettings.DeviceID);
            // ChannelStateMap gets a separate copy of the states; a null map stays null.
            if (outPortStreamSettings.ChannelStateMap != null) sdss.ChannelStateMap = outPortStreamSettings.ChannelStateMap.Copy();
            else sdss.ChannelStateMap = null;

            // These casts require outPortStreamSettings to be a SampledDataStreamSettings; any
            // other StreamSettings throws InvalidCastException. The PhysicalUnitInfoHandler is
            // assigned directly, not copied.
            sdss.PhysicalUnitInfoHandler = ((SampledDataStreamSettings)outPortStreamSettings).PhysicalUnitInfoHandler;
            sdss.SelectedArrayIndex = ((SampledDataStreamSettings)outPortStreamSettings).SelectedArrayIndex;
            sdss.InfoStream = outPortStreamSettings.InfoStream.Copy();

            sdss.Ge2100OffsetCorrection = ((SampledDataStreamSettings)outPortStreamSettings).Ge2100OffsetCorrection;
            
            return sdss;
        }

        public override void Write(XmlWriter writer)
        {
            writer.WriteStartElement("SampledDataStreamSettings");
            writer.WriteAttributeString("Version", this.Version.ToString());
            // PhysicalUnitInfoHandler must be set before Write; Read relies on this content coming
            // before the base content.
            this.PhysicalUnitInfoHandler.Write(writer);
            WriteWithoutStartElement(writer);
            writer.WriteEndElement();
        }

        public override ResultTuple Read(XmlReader reader)
        {
            reader.ReadStartElement("SampledDataStreamSettings");
            // A new handler is created before reading, so the values from the XML replace any
            // previous handler.
            PhysicalUnitInfoHandler = new PhysicalUnitInfoHandler();
            PhysicalUnitInfoHandler.Read(reader);
            ResultTuple result = ReadWithoutStartElement(reader);
            // The closing tag is consumed only on success. On failure the reader stays inside the
            // element and the error result is returned.
            if (result.IsOK())
            {
                reader.ReadEndElement();
            }

            return result;
        }
    }
}
