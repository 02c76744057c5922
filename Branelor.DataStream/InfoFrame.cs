/*
 * Describes a rectangular grid of sensors: the active Frame, a ReferenceFrame, a spacing that
 * picks a sub-grid, and one long conversion factor per sensor. The factors live in a 2-D array
 * indexed relative to the frame's Left and Top. Assigning Frame reallocates that array and resets
 * every factor to 1, so factors must be set after the frame. Read follows this order by collecting
 * the bounds into a temporary frame and assigning it only once the whole element is parsed. Write
 * and Read share one XML layout, with the factors flattened column by column into a
 * space-separated SensorGains string.
 */
namespace Branelor.DataStream
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Xml;
    using System.Xml.Serialization;

    public class InfoFrame : InfoBaseAnalog
    {
        /// <summary>
        /// Backing field for Frame, so the getter has an object before the constructor assigns
        /// Frame through its setter.
        /// </summary>
        private Frame frame = new Frame(1, 1, 1, 1);
        private int sensorSpacing = 1;

        /// <summary>
        /// Second set of bounds, serialized as RefLeft, RefTop, RefRight and RefBottom; the
        /// selection and the factors in this class are not derived from it.
        /// </summary>
        public Frame ReferenceFrame { get; set; }

        /// <summary>
        /// Step between selected columns and rows in GetSelectedSensors; 1 selects every sensor in
        /// the frame.
        /// </summary>
        public int SensorSpacing
        {
            get => sensorSpacing;
            set => sensorSpacing = value;
        }

        public Frame Frame {
            get => frame;
            // Replacing the frame discards all earlier factors: the array is rebuilt at Width by
            // Height and every entry is set to 1, the neutral factor.
            set
            {
                frame = value;
                SensorConversionFactors = new long[frame.Width, frame.Height];
                for (int col = 0; col < frame.Width; col++)
                {
                    for (int row = 0; row < frame.Height; row++)
                    {
                        SensorConversionFactors[col, row] = 1;
                    }
                }
            }
        }

        /// <summary>
        /// Indexed as [column - Frame.Left, row - Frame.Top]; only the Frame setter and Copy
        /// replace the array.
        /// </summary>
        public long[,] SensorConversionFactors { get; private set; }

        public InfoFrame()
        {
            writeVersion = 1;
            name = "InfoFrame";

            ReferenceFrame = new Frame(1, 1, 1, 1);
            // Assigned through the property rather than the field, so the factor array gets
            // allocated.
            Frame = new Frame(1, 1, 1, 1);
            SensorSpacing = 1;

            Unit = new Unit(enUnit.V, -9);
        }

        /// <summary>
        /// return whether the sensor is one of the selected sensors
        /// </summary>
        public bool IsSelected(int column, int row)
        {
            // The full selection is rebuilt on every call, so the cost grows with the frame size;
            // the test depends on how Location compares for equality.
            var selectedSensors = GetSelectedSensors();

            return selectedSensors.Contains(new Location(column, row));
        }

        /// <summary>
        /// return all electrodes that are defined by the spacing and the row/column range
        /// </summary>
        public List<Location> GetSelectedSensors()
        {
            var sensors = new List<Location>();
            // Walks column-major from Left to Right and from Top to Bottom, both ends inclusive,
            // in steps of SensorSpacing. Example: Left 0, Right 4, Top 0, Bottom 2 and spacing 2
            // give columns 0, 2, 4 and rows 0, 2, so six locations in the order (0,0), (0,2),
            // (2,0), (2,2), (4,0), (4,2).
            for (int col = Frame.Left; col <= Frame.Right; col += SensorSpacing)
            {
                for (int row = Frame.Top; row <= Frame.Bottom; row += SensorSpacing)
                {
                    sensors.Add(new Location(col, row));
                }
            }

            return sensors;
        }

        public void SetSensorConversionFactor(int column, int row, long conversionFactor)
        {
            // Positions outside the frame are ignored. Absolute coordinates are shifted by the
            // frame origin: with Left 2 and Top 3, sensor (5,4) is stored at [3,1].
            if (Frame.Containes(column, row))
            {
                int col = column - Frame.Left;
                int r = row - Frame.Top;
                SensorConversionFactors[col, r] = conversionFactor;
            }
        }

        public long GetSensorConversionFactor(int column, int row)
        {
            if (Frame.Containes(column, row))
            {
                int col = column - Frame.Left;
                int r = row - Frame.Top;
                return SensorConversionFactors[col, r];
            }

            // Outside the frame the result is 0, which looks the same as a stored factor of 0.
            return 0;
        }

        public override void Copy(InfoBase info)
        {
            // The cast throws InvalidCastException when the argument is any other InfoBase type.
            var infoFrame = (InfoFrame)info;
            base.Copy(infoFrame);

            // Bounds are written into the Frame objects this instance already holds, one property
            // at a time. Because of this the Frame setter does not run here, and the factor array
            // is replaced separately below.
            ReferenceFrame.Top = infoFrame.ReferenceFrame.Top;
            ReferenceFrame.Left = infoFrame.ReferenceFrame.Left;
            ReferenceFrame.Bottom = infoFrame.ReferenceFrame.Bottom;
            ReferenceFrame.Right = infoFrame.ReferenceFrame.Right;

            Frame.Top = infoFrame.Frame.Top;
            Frame.Left = infoFrame.Frame.Left;
            Frame.Bottom = infoFrame.Frame.Bottom;
            Frame.Right = infoFrame.Frame.Right;

            SensorSpacing = infoFrame.SensorSpacing;
            // The new array takes its size from the source array, not from the copied bounds, and
            // every element is copied across.
            var width = infoFrame.SensorConversionFactors.GetLength(0);
            var height = infoFrame.SensorConversionFactors.GetLength(1);
            SensorConversionFactors = new long[width, height];
            for (int col = 0; col < width; col++)
            {
                for (int row = 0; row < height; row++)
                {
                    SensorConversionFactors[col, row] = infoFrame.SensorConversionFactors[col, row];
                }
            }
        }

        /// <summary>
        /// Starts from a fresh instance with default state and then fills it through
        /// Copy(InfoBase).
        /// </summary>
        public InfoFrame Copy()
        {
            var infoFrame = new InfoFrame();
            infoFrame.Copy(this);
            return infoFrame;
        }

        /// <summary>
        /// Read matches elements by name, so their order here is free. The order of values inside
        /// SensorGains is not free: it must match the column-major loop in Read.
        /// </summary>
        public override void Write(XmlWriter writer)
        {
            writer.WriteStartElement(name);

            writer.WriteAttributeString("Version", writeVersion.ToString());

            writer.WriteElementString("ID", ID.ToString());
            writer.WriteElementString("GroupID", GroupID.ToString());

            writer.WriteElementString("Label", Label);

            writer.WriteElementString("Tick", Tick.ToString());

            writer.WriteElementString("UnitExponent", Unit.Exponent.ToString());
            writer.WriteElementString("UnitType", Unit.Type.ToString());
            writer.WriteElementString("RawDataType", RawDataType.ToString());

            writer.WriteElementString("ADZero", ADZero.ToString());
            writer.WriteElementString("ADCBits", ADCBits.ToString());

            writer.WriteElementString("HighPassFilterType", HighPassFilterType);
            writer.WriteElementString("HighPassFilterOrder", HighPassFilterOrder.ToString());
            // Cut-off frequencies use the invariant culture, so the decimal separator is always a
            // dot, matching the invariant parse in Read.
            writer.WriteElementString("HighPassFilterCutOffFrequency", HighPassFilterCutOffFrequency.ToString(CultureInfo.InvariantCulture));

            writer.WriteElementString("LowPassFilterType", LowPassFilterType);
            writer.WriteElementString("LowPassFilterOrder", LowPassFilterOrder.ToString());
            writer.WriteElementString("LowPassFilterCutOffFrequency", LowPassFilterCutOffFrequency.ToString(CultureInfo.InvariantCulture));

            writer.WriteElementString("Left", Frame.Left.ToString());
            writer.WriteElementString("Top", Frame.Top.ToString());
            writer.WriteElementString("Right", Frame.Right.ToString());
            writer.WriteElementString("Bottom", Frame.Bottom.ToString());

            writer.WriteElementString("RefLeft", ReferenceFrame.Left.ToString());
            writer.WriteElementString("RefTop", ReferenceFrame.Top.ToString());
            writer.WriteElementString("RefRight", ReferenceFrame.Right.ToString());
            writer.WriteElementString("RefBottom", ReferenceFrame.Bottom.ToString());

            writer.WriteElementString("SensorSpacing", SensorSpacing.ToString());

            // Flattens the factors column by column, each inner pass running from Top to Bottom.
            // For a 2x2 frame the output is the factors for (Left,Top), (Left,Bottom),
            // (Right,Top), (Right,Bottom). Spacing is not applied, so every sensor in the frame is
            // written.
            string strBuffer = "";
            for (int col = Frame.Left; col <= Frame.Right; col++)
            {
                for (int row = Frame.Top; row <= Frame.Bottom; row++)
                {
                    strBuffer += GetSensorConversionFactor(col, row) + " ";
                }
            }

            // Drops the separator left after the last value.
            strBuffer = strBuffer.TrimEnd(' ');
            writer.WriteElementString("SensorGains", strBuffer);

            writer.WriteEndElement();
        }

        public override void Read(XmlReader reader)
        {
            // Advances to this object's start element. Its name must equal name, or a
            // FieldAccessException is thrown.
            reader.Read();
            reader.IsStartElement();
            if (name == reader.Name)
            {
                var attribute = reader.GetAttribute("Version");
                if (attribute != null)
                {
                    // The version is parsed, so a non-integer throws, but the number is not kept.
                    int.Parse(attribute);
                }
            }
            else
            {
                throw new FieldAccessException("Cannot read " + name);
            }

            // Bounds go into a temporary frame so the factor array is allocated only once, after
            // all four bounds are known.
            var tmpFrame = new Frame();
            var sensorGains = "";
            // int.MaxValue marks that no UnitExponent element has been read yet.
            var unitExponent = int.MaxValue;
            var unitType = enUnit.NoUnit;

            // Reads until this object's matching end element; elements with any other name are
            // passed over.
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
                else if ("RawDataType" == reader.Name)
                {
                    RawDataType = (enRawDataType)Enum.Parse(typeof(enRawDataType), reader.ReadString());
                }
                else if ("ADZero" == reader.Name)
                {
                    ADZero = int.Parse(reader.ReadString());
                }
                else if ("ADCBits" == reader.Name)
                {
                    ADCBits = int.Parse(reader.ReadString());
                }
                else if ("HighPassFilterType" == reader.Name)
                {
                    HighPassFilterType = reader.ReadString();
                }
                else if ("HighPassFilterOrder" == reader.Name)
                {
                    HighPassFilterOrder = int.Parse(reader.ReadString());
                }
                else if ("HighPassFilterCutOffFrequency" == reader.Name)
                {
                    HighPassFilterCutOffFrequency = decimal.Parse(reader.ReadString(), CultureInfo.InvariantCulture);
                }
                else if ("LowPassFilterType" == reader.Name)
                {
                    LowPassFilterType = reader.ReadString();
                }
                else if ("LowPassFilterOrder" == reader.Name)
                {
                    LowPassFilterOrder = int.Parse(reader.ReadString());
                }
                else if ("LowPassFilterCutOffFrequency" == reader.Name)
                {
                    LowPassFilterCutOffFrequency = decimal.Parse(reader.ReadString(), CultureInfo.InvariantCulture);
                }
                else if ("Left" == reader.Name)
                {
                    tmpFrame.Left = int.Parse(reader.ReadString());
                }
                else if ("Top" == reader.Name)
                {
                    tmpFrame.Top = int.Parse(reader.ReadString());
                }
                else if ("Right" == reader.Name)
                {
                    tmpFrame.Right = int.Parse(reader.ReadString());
                }
                else if ("Bottom" == reader.Name)
                {
                    tmpFrame.Bottom = int.Parse(reader.ReadString());
                }
                else if ("RefLeft" == reader.Name)
                {
                    // Reference bounds go straight into the current ReferenceFrame, with no
                    // temporary object.
                    ReferenceFrame.Left = int.Parse(reader.ReadString());
                }
                else if ("RefTop" == reader.Name)
                {
                    ReferenceFrame.Top = int.Parse(reader.ReadString());
                }
                else if ("RefRight" == reader.Name)
                {
                    ReferenceFrame.Right = int.Parse(reader.ReadString());
                }
                else if ("RefBottom" == reader.Name)
                {
                    ReferenceFrame.Bottom = int.Parse(reader.ReadString());
                }
                else if ("SensorGains" == reader.Name)
                {
                    sensorGains = reader.ReadString();
                }
                else if ("SensorSpacing" == reader.Name)
                {
                    SensorSpacing = int.Parse(reader.ReadString());
                }
            }

            // Unit is replaced only when an exponent was found. A UnitType without an exponent has
            // no effect, and an exponent without a type pairs with NoUnit.
            if (unitExponent != int.MaxValue)
            {
                Unit = new Unit(unitType, unitExponent);
            }

            // set the frame first because this will create a array of the correct size
            Frame = tmpFrame;
            // Values are consumed in the same column-major order Write produced. There must be at
            // least as many values as sensors in the frame, or indexing gains throws.
            var gains = sensorGains.Split(' ');
            int j = 0;
            for (int col = Frame.Left; col <= Frame.Right; col++)
            {
                for (int row = Frame.Top; row <= Frame.Bottom; row++)
                {
                    SetSensorConversionFactor(col, row, long.Parse(gains[j]));
                    j++;
                }
            }
        }
    }
}
