using System;
using System.Collections.Generic;
using System.Xml;
using Branelor.StreamDataTypes;

namespace Branelor.DataStream
{
    /// <summary>
    /// Information about an event within a (raw) data stream.
    /// 
    /// OBSOLETE: This object is obsolete and mainly supported for backward compatibility.
    /// Since BranelorData 1.9.2 events where an additional composition of channels. Now
    /// no object of this class is used but directly InfoSegment objects as (possible) children 
    /// of the (daq-driver-)InfoChannels. For compability the class is not removed.
    /// The reason for this change are the different event strategies for analog events:
    /// 1) MEA Nexus Basic and easy strategies offer analog event without the need to provide 
    /// thresholds while providing these 'virtual channels', 2) instead of sending threshold
    /// level, sending them would flood the network.
    /// 
    /// This object still holds all information about an event in the datastream. Classes writing or
    /// sending this information might send several of these objects.
    /// This object defines a mapping from one or more source channels to event information,
    /// that can be written as distinct event-stream in the data-archive.
    /// </summary>
    public class InfoEvent : InfoBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="InfoEvent"/> class.
        /// </summary>
        public InfoEvent()
        {
            // writeVersion is not set here, so Write emits whatever InfoBase leaves in it.
            this.name = "InfoEvent";

            this.RawDataType = enRawDataType.Undefined;
            // Keys are channel IDs, as Read fills them in.
            this.SourceChannels = new Dictionary<Int32, InfoChannel>();
        }

        private enRawDataType rawDataType;
        /// <summary>
        /// Gets or sets the raw data type.
        /// </summary>
        public enRawDataType RawDataType 
        { 
            get { return rawDataType; }
            set 
            {
                rawDataType = value;
                // Keeps RawDataBytes in step with RawDataType; this is the only place it is
                // assigned.
                RawDataBytes = GetTypeSize(rawDataType);
            } 
        }
        
        /// <summary>
        /// Gets or sets the size in bytes of one raw data value.
        /// </summary>
        public Int32 RawDataBytes { get;  private set; }

        /// <summary>
        /// Gets or sets the source channels informations, that define the signal-information
        /// for each channel creating this event stream.
        /// </summary>
        public Dictionary<Int32, InfoChannel> SourceChannels { get; set; }


        /// <summary>
        /// Copies all content of another InfoChannel object to this instance.
        /// </summary>
        /// <param name="info">Object to copy</param>
        public override void Copy(InfoBase info)
        {
            // Throws InvalidCastException unless info is an InfoEvent.
            InfoEvent chi = (InfoEvent)info;
            base.Copy(chi);

            this.RawDataType = chi.RawDataType;

            // Deep copy: every channel is cloned, so the two events share no InfoChannel objects,
            // and the original keys are kept.
            this.SourceChannels.Clear();
            foreach (Int32 id in chi.SourceChannels.Keys)
            {
                InfoChannel channel = new InfoChannel();
                channel.Copy(chi.SourceChannels[id]);
                this.SourceChannels.Add(id, channel);
            }
        }

        /// <summary>
        /// Creates a clone (copy) of itself.
        /// </summary>
        /// <returns>A copy of this instance</returns>
        public InfoEvent Copy()
        {
            InfoEvent clone = new InfoEvent();
            clone.Copy(this);
            return clone;
        }


        /// <summary>
        /// Writes this object to the output archive.
        /// </summary>
        /// <param name="writer">XML Writer</param>
        public override void Write(XmlWriter writer)
        {
            writer.WriteStartElement(this.name);
            writer.WriteAttributeString("Version", this.writeVersion.ToString());
            writer.WriteElementString("ID", this.ID.ToString());
            writer.WriteElementString("GroupID", this.GroupID.ToString());
            writer.WriteElementString("Label", this.Label);
            writer.WriteElementString("RawDataType", this.RawDataType.ToString());
            writer.WriteStartElement("SourceChannels");
            // Read uses Count to know how many InfoChannel elements to consume. With no channels
            // the element is written empty, and Read skips empty elements, so existing entries are
            // then not cleared.
            writer.WriteAttributeString("Count", this.SourceChannels.Count.ToString());
            // Written in dictionary order without the keys, so Read rebuilds the keys from each
            // channel's ID.
            foreach (InfoChannel signalInfo in this.SourceChannels.Values)
            {
                signalInfo.Write(writer);
            }
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        /// <summary>
        /// Reads the version of this header-structure published header information.
        /// </summary>
        /// <param name="reader">XML Reader</param>
        public override void Read(XmlReader reader)
        {
            reader.Read();
            reader.IsStartElement();

            // Same entry rule as InfoChannel.Read: the next content node must be this element, or
            // FieldAccessException is thrown.
            if (this.name == reader.Name)
            {
                var attributeValue = reader.GetAttribute("Version");
                if (attributeValue != null)
                {
                    // A non-integer Version attribute throws FormatException.
                    int.Parse(attributeValue);
                }
            }
            else
            {
                throw new System.FieldAccessException("Cannot read " + this.name);
            }

            // Stops at this element's own end tag; the nested InfoChannel end tags have a
            // different name and do not end the loop.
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
                    if ("GroupID" == reader.Name)
                    {
                        this.GroupID = Int32.Parse(reader.ReadString());
                    }
                    else if ("Label" == reader.Name)
                    {
                        this.Label = reader.ReadString();
                    }
                    else if ("RawDataType" == reader.Name)
                    {
                        this.RawDataType = (enRawDataType)Enum.Parse(typeof(enRawDataType), reader.ReadString());
                    }
                    else if ("SourceChannels" == reader.Name)
                    {
                        this.SourceChannels.Clear();
                        // A missing Count attribute passes null to int.Parse, which throws.
                        int count = int.Parse(reader.GetAttribute("Count"));
                        for (int i = 0; i < count; ++i)
                        {
                            InfoChannel signal = new InfoChannel();
                            // Each InfoChannel.Read starts with reader.Read(), moving to its own
                            // element, and stops on its end tag. The next iteration therefore
                            // begins right after it.
                            signal.Read(reader);
                            // Add throws ArgumentException if two channels carry the same ID.
                            this.SourceChannels.Add(signal.ID, signal);
                        }
                    }
                }
            }
        }
    }
}
