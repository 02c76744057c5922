/*
 * Describes an event stream: the stream identity from InfoStreamBase, an event subtype, and its
 * InfoEvent entries held in a StreamItems collection. Any state change reported by that collection
 * is raised again as EvtEntities. Copy replaces this stream's entries with copies of another
 * stream's events. Write and Read share an XML layout in which the events sit under an Items
 * element carrying a Count attribute.
 */
namespace Branelor.DataStream
{
    using System;
    using System.Collections.Generic;
    using System.Xml;

    public class InfoStreamEvent : InfoStreamBase
    {
        public enEventSubType DataSubType { get; set; }

        public StreamItems<InfoEvent> Entities { get; private set; }

        public InfoStreamEvent()
        {
            name = "InfoStreamEvent";
            writeVersion = 1;

            Entities = new StreamItems<InfoEvent>();
            // Ties collection state notifications to EvtEntities for this stream.
            Entities.EvtState += Entities_EvtState;
        }

        private void Entities_EvtState()
        {
            SendEvtEntities();
        }
        //deep copy
        public void Copy(InfoStreamEvent info)
        {
            // Identity properties come from the base Copy, then the current events are cleared so
            // only the source's copies remain.
            base.Copy(info);
            DataSubType = info.DataSubType;
            Entities.Clear();

            // Each event is copied through InfoEvent.Copy and the copies are added in one AddRange
            // call.
            var list = new List<InfoEvent>();
            foreach (InfoEvent infoChannel in info.Entities.GetItems().Values)
            {
                list.Add(infoChannel.Copy());
            }
            Entities.AddRange(list);
        }

        /// <summary>
        /// Produces an InfoStreamEvent filled through Copy(InfoStreamEvent), so callers holding an
        /// InfoStreamBase still get the concrete type.
        /// </summary>
        public override InfoStreamBase Copy()
        {
            var info = new InfoStreamEvent();
            info.Copy(this);

            return info;
        }


        public override void Write(XmlWriter writer)
        {
            writer.WriteStartElement(name);

            writer.WriteAttributeString("Version", writeVersion.ToString());

            writer.WriteElementString("Stream", Stream.ToString());
            writer.WriteElementString("StreamType", StreamType.ToString());
            writer.WriteElementString("SourceStream", SourceStream.ToString());
            writer.WriteElementString("DataSubType", DataSubType.ToString());
            writer.WriteElementString("Label", Label.ToString());

            // Read relies on this Count attribute to know how many InfoEvent elements follow.
            writer.WriteStartElement("Items");
            var entities = Entities.GetItems();
            writer.WriteAttributeString("Count", entities.Count.ToString());
            foreach (InfoEvent infoChannel in entities.Values)
            {
                infoChannel.Write(writer);
            }
            writer.WriteEndElement();

            writer.WriteEndElement();
        }

        public override void Read(XmlReader reader)
        {
            // Clearing first means a read never keeps events from before the read.
            Entities.Clear();

            // Advances to the InfoStreamEvent start element. Any other name throws
            // FieldAccessException, and the version is parsed only as a check.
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

                if ("Stream" == reader.Name)
                {
                    // Stream and SourceStream must hold GUID text, or the Guid constructor throws
                    // FormatException.
                    Stream = new Guid(reader.ReadString());
                }
                else if ("StreamType" == reader.Name)
                {
                    StreamType = (enStreamType)Enum.Parse(typeof(enStreamType), reader.ReadString());
                }
                else if ("SourceStream" == reader.Name)
                {
                    SourceStream = new Guid(reader.ReadString());
                }
                else if ("DataSubType" == reader.Name)
                {
                    DataSubType = (enEventSubType)Enum.Parse(typeof(enEventSubType), reader.ReadString());
                }
                else if ("Label" == reader.Name)
                {
                    Label = reader.ReadString();
                }
                else if ("Items" == reader.Name)
                {
                    // Reads exactly Count InfoEvent elements in sequence and adds them together.
                    var count = int.Parse(reader.GetAttribute("Count"));
                    var list = new List<InfoEvent>();
                    for (int j = 0; j < count; j++)
                    {
                        var info = new InfoEvent();
                        info.Read(reader);
                        list.Add(info);
                    }
                    Entities.AddRange(list);
                }
            }
        }
    }
}
