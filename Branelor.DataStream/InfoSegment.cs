/*
 * Holds a segment's pre and post intervals, type and count, together with the source channels or
 * single source frame it draws on, and moves that state between instances and XML. Copy makes a
 * deep copy by running each channel's and the frame's own Copy, Write emits one element whose
 * children mirror the properties, and Read walks that element back into the same fields. Whether a
 * source frame is set decides where SegmentCount comes from, so the frame and the channel
 * dictionary together govern the count that is written and read.
 */
namespace Branelor.DataStream
{
    using System;
    using System.Collections.Generic;
    using System.Xml;

    public class InfoSegment : InfoBase
    {
        public long PreInterval { get; set; }

        public long PostInterval { get; set; }

        public enSegmentType SegmentType { get; set; }

        /// <summary>
        /// Backing value that only matters while SourceFrame is set; it starts at 1, and Copy and
        /// Read assign it directly, bypassing the setter's check.
        /// </summary>
        private int segmentCount = 1;

        public int SegmentCount
        {
            // Without a frame the count follows the channel dictionary: three source channels and
            // no frame give 3, whatever segmentCount holds.
            get
            {
                if (SourceFrame != null)
                {
                    return segmentCount;
                }
                else
                {
                    return SourceChannels.Count;
                }
            }
            // Assignments are dropped while SourceFrame is null, so the frame must be set before
            // the count.
            set
            {
                if (SourceFrame != null)
                {
                    segmentCount = value;
                }
                //do not allow user to change segment count.
            }
        }

        /// <summary>
        /// Keyed by channel ID. Read keys each entry by the channel's own ID, so two channels with
        /// the same ID make Dictionary.Add throw.
        /// </summary>
        public Dictionary<int, InfoChannel> SourceChannels { get; set; }
        public InfoFrame SourceFrame { get; set; }


        /// <summary>
        /// Intervals start at -1 and the type at Undefined, with no channels and no frame, so
        /// SegmentCount is 0 until channels are added.
        /// </summary>
        public InfoSegment()
        {
            writeVersion = 4;
            name = "InfoSegment";

            PreInterval = -1;
            PostInterval = -1;
            SegmentType = enSegmentType.Undefined;
            SourceChannels = new Dictionary<int, InfoChannel>();
            SourceFrame = null;
        }

        /// <summary>
        /// Throws InvalidCastException if copyFrom is not an InfoSegment. Channels are copied into
        /// new InfoChannel objects, so the two segments share no channel instances.
        /// </summary>
        public override void Copy(InfoBase copyFrom)
        {
            var info = (InfoSegment)copyFrom;
            base.Copy(info);
            PreInterval = info.PreInterval;
            PostInterval = info.PostInterval;
            SegmentType = info.SegmentType;
            segmentCount = info.segmentCount;
            SourceChannels.Clear();
            foreach (var channelID in info.SourceChannels.Keys)
            {
                var tmpInfo = new InfoChannel();
                tmpInfo.Copy(info.SourceChannels[channelID]);
                SourceChannels.Add(channelID, tmpInfo);
            }
            // An existing frame is reused and overwritten. When the source has no frame, this
            // segment keeps whatever frame it already had.
            if (info.SourceFrame != null)
            {
                if (SourceFrame == null)
                {
                    SourceFrame = new InfoFrame();
                }
                SourceFrame.Copy(info.SourceFrame);
            }
        }

        /// <summary>
        /// Returns a deep copy by running the override Copy on a fresh segment.
        /// </summary>
        public InfoSegment Copy()
        {
            var tmpInfoSegment = new InfoSegment();
            tmpInfoSegment.Copy(this);

            return tmpInfoSegment;
        }


        public override void Write(XmlWriter writer)
        {
            writer.WriteStartElement(name);

            writer.WriteAttributeString("Version", writeVersion.ToString());

            writer.WriteElementString("ID", ID.ToString());
            writer.WriteElementString("GroupID", GroupID.ToString());

            writer.WriteElementString("Label", Label);
            writer.WriteElementString("PreInterval", PreInterval.ToString());
            writer.WriteElementString("PostInterval", PostInterval.ToString());
            writer.WriteElementString("SegmentType", SegmentType.ToString());
            // Written through the property, so without a frame this records the channel count
            // rather than the stored field.
            writer.WriteElementString("SegmentCount", SegmentCount.ToString());

            writer.WriteStartElement("SourceChannels");
            // Read uses this attribute to decide how many InfoChannel elements to consume.
            writer.WriteAttributeString("Count", SourceChannels.Count.ToString());
            foreach (var chan in SourceChannels.Values)
            {
                chan.Write(writer);
            }
            writer.WriteEndElement();

            if (SourceFrame != null)
            {
                // Only one frame is ever held, so the count is fixed at 1. The wrapper is left out
                // entirely when there is no frame.
                writer.WriteStartElement("SourceFrames");
                writer.WriteAttributeString("Count", "1");
                SourceFrame.Write(writer);
                writer.WriteEndElement();
            }

            writer.WriteEndElement();
        }

        /// <summary>
        /// Expects the reader to sit just before this segment's element: the first Read and
        /// IsStartElement move onto it, and any other element name throws FieldAccessException.
        /// Fields whose elements are missing or empty keep their current values.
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
                if ("GroupID" == reader.Name)
                {
                    GroupID = int.Parse(reader.ReadString());
                }
                else if ("Label" == reader.Name)
                {
                    Label = reader.ReadString();
                }
                else if ("PreInterval" == reader.Name)
                {
                    PreInterval = long.Parse(reader.ReadString());
                }
                else if ("PostInterval" == reader.Name)
                {
                    PostInterval = long.Parse(reader.ReadString());
                }
                else if ("SegmentType" == reader.Name)
                {
                    SegmentType = (enSegmentType)Enum.Parse(typeof(enSegmentType), reader.ReadString());
                }
                else if ("SegmentCount" == reader.Name)
                {
                    // Stored straight into the field, so the value only shows through SegmentCount
                    // if a source frame is set.
                    segmentCount = int.Parse(reader.ReadString());
                }
                else if ("SourceChannels" == reader.Name)
                {
                    SourceChannels.Clear();
                    // A missing Count attribute makes int.Parse throw. Otherwise the loop calls
                    // InfoChannel.Read Count times on the same reader, once per channel element.
                    var count = int.Parse(reader.GetAttribute("Count"));
                    for (int k = 0; k < count; k++)
                    {
                        var info = new InfoChannel();
                        info.Read(reader);
                        SourceChannels.Add(info.ID, info);
                    }
                }
                else if ("SourceFrames" == reader.Name)
                {
                    // One frame is read, whatever the Count attribute on SourceFrames says.
                    if (SourceFrame == null)
                    {
                        SourceFrame = new InfoFrame();
                    }
                    SourceFrame.Read(reader);
                }
            }
        }
    }
}
