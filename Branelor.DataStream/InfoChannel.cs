/*
 * Describes one channel of a raw data stream. It adds three fields to the analog description: a
 * conversion factor, an offset and an electrode group. It also writes the full description as one
 * XML element and reads it back. Copy(InfoBase) chains through the base classes, so a single call
 * copies every level, and Copy() builds a clone on top of that. Write emits an element named
 * "InfoChannel" with a Version attribute and one child element per field. Read matches child
 * elements by name rather than by position.
 */
using System;
using System.Globalization;
using System.Xml;
using Branelor.StreamDataTypes;

namespace Branelor.DataStream
{
    /// <summary>
    /// Information about a single data channel within a (raw) data stream.
    /// </summary>
    public class InfoChannel : InfoBaseAnalog
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="InfoChannel"/> class.
        /// </summary>
        public InfoChannel() 
        {
            // Version 2 is written as the Version attribute in Write.
            this.writeVersion = 2;
            this.name = "InfoChannel";

            // A conversion factor of 0 turns every raw value into 0 until a real factor is set or
            // read.
            this.ConversionFactor = 0;
            this.Offset = 0;
            this.ElectrodeGroup = 0;
            // The default unit pairs with the conversion formula below. For example, raw 100,
            // Offset -20, ConversionFactor 5 and exponent -9 give (100 - 20) * 5 = 400, that is
            // 400 * 10^-9 V.
            this.Unit = new Unit(enUnit.V, -9);
        }

        /// <summary>
        /// Gets or sets the conversion factor from raw data to unit-value in the given unit.
        /// value[unit] = (raw-value + offset) * conversionFactor * 10^unitExponent
        /// </summary>
        public Int64 ConversionFactor { get; set; }

        /// <summary>
        /// Gets or sets an additive integer offset value added together wiht the raw AD-value
        /// before mutiplication with the conversion factor.
        /// value[unit] = (raw-value + offset) * conversionFactor * 10^unitExponent
        /// </summary>
        public Int32 Offset { get; set; }

        /// <summary>
        /// Gets or sets the index of this channel's electrode group. This 
        /// information is obsolete. The ElectrodeGroup ID is no longer given 
        /// in the InfoChannel but in the InfoSensor object.
        /// </summary>
        public Int32 ElectrodeGroup { get; set; }

        /// <summary>
        /// Copies all content of another InfoChannel object to this instance.
        /// </summary>
        /// <param name="info">Object to copy</param>
        public override void Copy(InfoBase info)
        {
            // The cast throws InvalidCastException when info is not an InfoChannel. The base calls
            // copy ID, GroupID, Label, a new Unit, RawDataType (which recomputes RawDataBytes),
            // the AD fields and the filter settings.
            InfoChannel chi = (InfoChannel)info;
            base.Copy(chi);

            this.ConversionFactor = chi.ConversionFactor;
            this.Offset = chi.Offset;
            this.ElectrodeGroup = chi.ElectrodeGroup;
        }

        /// <summary>
        /// Creates a clone (copy) of itself.
        /// </summary>
        /// <returns>A copy of this instance</returns>
        public InfoChannel Copy()
        {
            // Every value the constructor sets on the new instance is overwritten by Copy, so the
            // clone matches this instance field for field.
            InfoChannel clone = new InfoChannel();
            clone.Copy(this);
            return clone;
        }

        /// <summary>
        /// Writes this object to the output archive.
        /// </summary>
        /// <param name="writer">XML Writer</param>
        public override void Write(XmlWriter writer)
        {
            // The element name comes from this.name, so Read only accepts an element with the same
            // name. Child order does not matter to Read, because it dispatches on element names.
            writer.WriteStartElement(this.name);
            writer.WriteAttributeString("Version", this.writeVersion.ToString());
            writer.WriteElementString("ID", this.ID.ToString());
            writer.WriteElementString("GroupID", this.GroupID.ToString());
            writer.WriteElementString("Label", this.Label);
            writer.WriteElementString("Tick", this.Tick.ToString());
            writer.WriteElementString("UnitExponent", this.Unit.Exponent.ToString());
            writer.WriteElementString("UnitType", this.Unit.Type.ToString());
            writer.WriteElementString("RawDataType", this.RawDataType.ToString());
            writer.WriteElementString("ADZero", this.ADZero.ToString());
            writer.WriteElementString("ADCBits", this.ADCBits.ToString());
            writer.WriteElementString("HighPassFilterType", this.HighPassFilterType);
            writer.WriteElementString("HighPassFilterOrder", this.HighPassFilterOrder.ToString());
            // Decimals are written with the invariant culture so that the Decimal.Parse calls in
            // Read, which use the same culture, accept the text on any machine.
            writer.WriteElementString("HighPassFilterCutOffFrequency", this.HighPassFilterCutOffFrequency.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("LowPassFilterType", this.LowPassFilterType);
            writer.WriteElementString("LowPassFilterOrder", this.LowPassFilterOrder.ToString());
            writer.WriteElementString("LowPassFilterCutOffFrequency", this.LowPassFilterCutOffFrequency.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("ConversionFactor", this.ConversionFactor.ToString());
            writer.WriteElementString("ElectrodeGroup", this.ElectrodeGroup.ToString());
            writer.WriteElementString("Offset", this.Offset.ToString());
            writer.WriteEndElement();
        }

        /// <summary>
        /// Reads the version of this header-structure published header information.
        /// </summary>
        /// <param name="reader">XML Reader</param>
        public override void Read(XmlReader reader)
        {
            // Read advances one node first, so the reader must sit just before the InfoChannel
            // start element. IsStartElement then moves past whitespace to the next content node.
            // InfoEvent.Read calls this method once per source channel in a row, which relies on
            // each call ending at this element's own end tag.
            reader.Read();
            reader.IsStartElement();

            if (this.name == reader.Name)
            {
                var attributeValue = reader.GetAttribute("Version");
                if (attributeValue != null)
                {
                    int.Parse(attributeValue);
                }
            }
            else
            {
                throw new System.FieldAccessException("Cannot read " + this.name);
            }

            // int.MaxValue marks "no UnitExponent seen". Without that element, Unit keeps its
            // current value, which on a fresh instance is the constructor's volt unit with
            // exponent -9.
            int unitExp = int.MaxValue;
            enUnit unitType = enUnit.NoUnit;

            // The loop stops at the end tag named like this element. Elements with unknown names
            // are passed over. Empty elements such as a self-closed Label are skipped, so their
            // fields keep their prior values. After ReadString the reader sits on the child's end
            // tag, which the next Read moves past.
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.EndElement && reader.Name == this.name)
                {
                    break;
                }

                if (reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement)
                {
                    if ("ID" == reader.Name)
                    {
                        this.ID = Int32.Parse(reader.ReadString());
                    }
                    else if ("GroupID" == reader.Name)
                    {
                        this.GroupID = Int32.Parse(reader.ReadString());
                    }
                    else if ("Label" == reader.Name)
                    {
                        this.Label = reader.ReadString();
                    }
                    else if ("Tick" == reader.Name)
                    {
                        this.Tick = Int64.Parse(reader.ReadString());
                    }
                    else if ("UnitExponent" == reader.Name)
                    {
                        unitExp = Int32.Parse(reader.ReadString());
                    }
                    else if ("UnitType" == reader.Name)
                    {
                        // Enum.Parse throws ArgumentException on a name that is not defined in
                        // enUnit.
                        unitType = (enUnit)Enum.Parse(typeof(enUnit), reader.ReadString());
                    }
                    else if ("RawDataType" == reader.Name)
                    {
                        // Setting the property recomputes RawDataBytes through GetTypeSize, which
                        // throws NotSupportedException for a type it does not list.
                        this.RawDataType = (enRawDataType)Enum.Parse(typeof(enRawDataType), reader.ReadString());
                    }
                    else if ("ADZero" == reader.Name)
                    {
                        this.ADZero = Int32.Parse(reader.ReadString());
                    }
                    else if ("ADCBits" == reader.Name)
                    {
                        this.ADCBits = Int32.Parse(reader.ReadString());
                    }
                    else if ("HighPassFilterType" == reader.Name)
                    {
                        this.HighPassFilterType = reader.ReadString();
                    }
                    else if ("HighPassFilterOrder" == reader.Name)
                    {
                        this.HighPassFilterOrder = Int32.Parse(reader.ReadString());
                    }
                    else if ("HighPassFilterCutOffFrequency" == reader.Name)
                    {
                        this.HighPassFilterCutOffFrequency = Decimal.Parse(reader.ReadString(), CultureInfo.InvariantCulture);
                    }
                    else if ("LowPassFilterType" == reader.Name)
                    {
                        this.LowPassFilterType = reader.ReadString();
                    }
                    else if ("LowPassFilterOrder" == reader.Name)
                    {
                        this.LowPassFilterOrder = Int32.Parse(reader.ReadString());
                    }
                    else if ("LowPassFilterCutOffFrequency" == reader.Name)
                    {
                        this.LowPassFilterCutOffFrequency = Decimal.Parse(reader.ReadString(), CultureInfo.InvariantCulture);
                    }
                    else if ("ConversionFactor" == reader.Name)
                    {
                        // A malformed or out-of-range number here, as in the other Parse calls,
                        // throws and leaves the fields read so far already set.
                        this.ConversionFactor = Int64.Parse(reader.ReadString());
                    }
                    else if ("ElectrodeGroup" == reader.Name)
                    {
                        this.ElectrodeGroup = Int32.Parse(reader.ReadString());
                    }
                    else if ("Offset" == reader.Name)
                    {
                        this.Offset = Int32.Parse(reader.ReadString());
                    }
                }
            }
            // The unit is rebuilt only when an exponent was read. If UnitType was missing, the
            // type falls back to NoUnit with the read exponent.
            if (unitExp != int.MaxValue)
            {
                this.Unit = new Unit(unitType, unitExp);
            }
        }

    }
}
