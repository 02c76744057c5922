/*
 * Entity info of a time value stream: a data type, a unit, the source stream GUID and the source
 * channels. Writing and reading reuse the InfoTimeStamp helpers. Read handles its own extra
 * elements in the callback it passes to ReadInfo.
 */
namespace Branelor.DataStream
{
    using System;
    using System.Collections.Generic;
    using System.Xml;

    public class InfoTimeValue : InfoBase
    {
        public enRawDataType DataType { get; set; }

        public Unit Unit { get; set; }

        public Guid SourceStream { get; set; }

        public Dictionary<int, InfoChannel> SourceChannels { get; set; }

        public InfoTimeValue()
        {
            name = "InfoTimeValue";
            DataType = enRawDataType.Double; // time values are doubles (DataTimeValue.Value)
            Unit = new Unit();
            SourceStream = Guid.Empty;
            SourceChannels = new Dictionary<int, InfoChannel>();
        }

        public override void Copy(InfoBase info)
        {
            var infoTimeValue = (InfoTimeValue)info;
            base.Copy(infoTimeValue);
            DataType = infoTimeValue.DataType;
            // A new Unit is built from the source's Unit instead of assigning the same object.
            Unit = new Unit(infoTimeValue.Unit);
            SourceStream = infoTimeValue.SourceStream;
            InfoTimeStamp.CopyChannels(infoTimeValue.SourceChannels, SourceChannels);
        }

        public InfoTimeValue Copy()
        {
            var info = new InfoTimeValue();
            info.Copy(this);
            return info;
        }

        public override void Write(XmlWriter writer)
        {
            writer.WriteStartElement(name);
            writer.WriteAttributeString("Version", writeVersion.ToString());
            writer.WriteElementString("ID", ID.ToString());
            writer.WriteElementString("GroupID", GroupID.ToString());
            writer.WriteElementString("Label", Label);
            writer.WriteElementString("DataType", DataType.ToString());
            // The unit is stored as two elements, and Read rebuilds it from them.
            writer.WriteElementString("UnitExponent", Unit.Exponent.ToString());
            writer.WriteElementString("UnitType", Unit.Type.ToString());
            writer.WriteElementString("SourceStream", SourceStream.ToString());
            InfoTimeStamp.WriteChannels(writer, SourceChannels);
            writer.WriteEndElement();
        }

        public override void Read(XmlReader reader)
        {
            // int.MaxValue marks that no UnitExponent was read, and in that case Unit stays as it
            // was. With UnitExponent 3 and no UnitType, Unit becomes new Unit(NoUnit, 3). A
            // UnitType without a UnitExponent has no effect.
            var unitExponent = int.MaxValue;
            var unitType = enUnit.NoUnit;
            // ReadInfo calls this only for elements it does not handle itself, with the reader on
            // that element, so ReadString returns the element's text.
            InfoTimeStamp.ReadInfo(reader, this, SourceChannels, element =>
            {
                if ("DataType" == element)
                {
                    DataType = (enRawDataType)Enum.Parse(typeof(enRawDataType), reader.ReadString());
                }
                else if ("UnitExponent" == element)
                {
                    unitExponent = int.Parse(reader.ReadString());
                }
                else if ("UnitType" == element)
                {
                    unitType = (enUnit)Enum.Parse(typeof(enUnit), reader.ReadString());
                }
                else if ("SourceStream" == element)
                {
                    SourceStream = new Guid(reader.ReadString());
                }
            });
            // The Unit is built after the walk because UnitType and UnitExponent may come in
            // either order.
            if (unitExponent != int.MaxValue)
            {
                Unit = new Unit(unitType, unitExponent);
            }
        }
    }
}
