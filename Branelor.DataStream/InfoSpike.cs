/*
 * Describes a spike waveform by its pre and post intervals, sampling tick, unit and raw data type,
 * and moves it between instances and XML. Copy duplicates the fields and builds a new Unit from
 * the source's. Write emits one element of child values, and Read parses them back, rebuilding
 * Unit only when an exponent was present. WaveformLength derives the sample count from the
 * intervals and the tick.
 */
namespace Branelor.DataStream
{
    using System;
    using System.Xml;

    public class InfoSpike : InfoBase
    {
        public long PreInterval { get; set; }
        public long PostInterval { get; set; }

        public long Tick { get; set; }
        public Unit Unit { get; set; }
        public enRawDataType DataType { get; set; }

        /// <summary>
        /// Total interval divided by the tick, truncated toward zero. For example, pre 1000, post
        /// 2000 and tick 100 give 30. With the constructor defaults (intervals 0, tick -1) it is 0,
        /// and a tick of 0 throws DivideByZeroException.
        /// </summary>
        public int WaveformLength
        {
            get { return (int)((PreInterval + PostInterval) / Tick); }
        }


        /// <summary>
        /// Tick starts at -1 and the intervals at 0. DataType is left at its enum default.
        /// </summary>
        public InfoSpike()
        {
            name = "InfoSpike";

            PreInterval = 0;
            PostInterval = 0;
            Tick = -1;
            Unit = new Unit();
        }

        public InfoSpike Copy()
        {
            var info = new InfoSpike();
            info.Copy(this);

            return info;
        }

        /// <summary>
        /// Throws InvalidCastException if copyFrom is not an InfoSpike. Unit is rebuilt with new
        /// Unit(...), so the copy does not hold the source's Unit reference.
        /// </summary>
        public override void Copy(InfoBase copyFrom)
        {
            var info = (InfoSpike)copyFrom;
            base.Copy(info);
            Tick = info.Tick;
            PreInterval = info.PreInterval;
            PostInterval = info.PostInterval;
            DataType = info.DataType;
            Unit = new Unit(info.Unit);
        }

        public override void Write(XmlWriter writer)
        {

            writer.WriteStartElement(name);


            writer.WriteAttributeString("Version", writeVersion.ToString());

            writer.WriteElementString("ID", ID.ToString());
            writer.WriteElementString("GroupID", GroupID.ToString());

            writer.WriteElementString("Label", Label);
            writer.WriteElementString("Tick", Tick.ToString());
            // Unit is split into exponent and type here, and Read reassembles it from these two
            // elements.
            writer.WriteElementString("UnitExponent", Unit.Exponent.ToString());
            writer.WriteElementString("UnitType", Unit.Type.ToString());
            writer.WriteElementString("DataType", DataType.ToString());

            writer.WriteElementString("PreInterval", PreInterval.ToString());
            writer.WriteElementString("PostInterval", PostInterval.ToString());


            writer.WriteEndElement();
        }

        /// <summary>
        /// Positions on and checks the element as InfoSegment.Read does, then reads child values
        /// until this element's end tag. Missing or empty elements leave fields unchanged.
        /// </summary>
        public override void Read(XmlReader reader)
        {
            reader.Read();
            reader.IsStartElement();
            if (name == reader.Name)
            {
                var attribute = reader.GetAttribute("Version");
                if (attribute != null)
                {
                    int.Parse(attribute);
                }
            }
            else
            {
                throw new FieldAccessException("Cannot read " + name);
            }
            // int.MaxValue marks that no UnitExponent was read. If only the exponent is present,
            // unitType falls back to NoUnit.
            var unitExponent = int.MaxValue;
            var unitType = enUnit.NoUnit;
            while (reader.Read())
            {
                // Are we at the end of the element?
                if (reader.NodeType == XmlNodeType.EndElement && reader.Name == name)
                {
                    break;
                }

                // If we're at the start of an element, see if it's one we're interested in
                if (reader.NodeType != XmlNodeType.Element)
                {
                    continue;
                }

                // We want to ignore empty elements
                if (reader.IsEmptyElement)
                {
                    continue;
                }

                if ("ID" == reader.Name)
                {
                    ID = int.Parse(reader.ReadString());
                }
                else if ("GroupID" == reader.Name)
                {
                    GroupID = int.Parse(reader.ReadString());
                }
                else if ("Label" == reader.Name)
                {
                    Label = reader.ReadString();
                }
                else if ("Tick" == reader.Name)
                {
                    Tick = long.Parse(reader.ReadString());
                }
                else if ("UnitExponent" == reader.Name)
                {
                    unitExponent = int.Parse(reader.ReadString());
                }
                else if ("UnitType" == reader.Name)
                {
                    unitType = (enUnit)Enum.Parse(typeof(enUnit), reader.ReadString());
                }
                else if ("DataType" == reader.Name)
                {
                    DataType = (enRawDataType)Enum.Parse(typeof(enRawDataType), reader.ReadString());
                }
                else if ("PreInterval" == reader.Name)
                {
                    PreInterval = long.Parse(reader.ReadString());
                }
                else if ("PostInterval" == reader.Name)
                {
                    PostInterval = long.Parse(reader.ReadString());
                }
            }

            // Unit is replaced only when an exponent was found, so XML without UnitExponent keeps
            // the current Unit even if UnitType was given.
            if (unitExponent != int.MaxValue)
            {
                Unit = new Unit(unitType, unitExponent);
            }
        }
    }
}
