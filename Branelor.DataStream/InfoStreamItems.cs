/*
 * Base for stream infos that carry a sub type enum and a list of entity infos of one type. A
 * subclass passes its XML element name to the constructor and supplies CopyItem, which Copy uses
 * to build the entity list of a deep copy. Write emits the stream fields and an Items element. The
 * Count attribute of Items tells Read how many TInfo elements to read back, in that order.
 */
namespace Branelor.DataStream
{
    using System;
    using System.Collections.Generic;
    using System.Xml;

    /// <summary>
    /// Stream info with a sub type and entities of one info type, written and read as InfoStreamEvent is
    /// (base of InfoStreamSpike, InfoStreamTimeValue, InfoStreamSegment, InfoStreamTimeStamp).
    /// </summary>
    public abstract class InfoStreamItems<TSubType, TInfo> : InfoStreamBase
        where TSubType : struct, Enum
        where TInfo : InfoBase, new()
    {
        public TSubType DataSubType { get; set; }

        public StreamItems<TInfo> Entities { get; private set; }

        protected InfoStreamItems(string streamName)
        {
            name = streamName;
            // Written as the Version attribute; Read does not look at it.
            writeVersion = 1;

            Entities = new StreamItems<TInfo>();
            // Hooks SendEvtEntities to the EvtState event of the entity list, so changes to
            // Entities reach that handler.
            Entities.EvtState += SendEvtEntities;
        }

        protected abstract TInfo CopyItem(TInfo info);

        //deep copy
        public void Copy(InfoStreamItems<TSubType, TInfo> info)
        {
            base.Copy(info);
            DataSubType = info.DataSubType;
            // Clearing first makes Copy replace the entities instead of appending to them.
            Entities.Clear();

            var list = new List<TInfo>();
            foreach (TInfo item in info.Entities.GetItems().Values)
            {
                list.Add(CopyItem(item));
            }
            Entities.AddRange(list);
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

            writer.WriteStartElement("Items");
            var entities = Entities.GetItems();
            writer.WriteAttributeString("Count", entities.Count.ToString());
            foreach (TInfo item in entities.Values)
            {
                item.Write(writer);
            }
            writer.WriteEndElement();

            writer.WriteEndElement();
        }

        public override void Read(XmlReader reader)
        {
            Entities.Clear();

            // Read expects the reader just before the stream element: one Read moves onto it, and
            // a node with another name throws FieldAccessException.
            reader.Read();
            reader.IsStartElement();
            if (name != reader.Name)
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

                // We want elements that are not empty
                if (reader.NodeType != XmlNodeType.Element || reader.IsEmptyElement)
                {
                    // Empty elements are skipped, so an empty element leaves its property
                    // unchanged, and an empty Items element leaves Entities cleared.
                    continue;
                }

                if ("Stream" == reader.Name)
                {
                    Stream = new Guid(reader.ReadString());
                }
                else if ("StreamType" == reader.Name)
                {
                    // Enum.Parse throws ArgumentException for a name the enum does not define.
                    StreamType = (enStreamType)Enum.Parse(typeof(enStreamType), reader.ReadString());
                }
                else if ("SourceStream" == reader.Name)
                {
                    SourceStream = new Guid(reader.ReadString());
                }
                else if ("DataSubType" == reader.Name)
                {
                    DataSubType = (TSubType)Enum.Parse(typeof(TSubType), reader.ReadString());
                }
                else if ("Label" == reader.Name)
                {
                    Label = reader.ReadString();
                }
                else if ("Items" == reader.Name)
                {
                    // A missing Count attribute makes int.Parse throw ArgumentNullException. Each
                    // TInfo.Read consumes one item element, so Count has to match the number of
                    // items written.
                    var count = int.Parse(reader.GetAttribute("Count"));
                    var list = new List<TInfo>();
                    for (int j = 0; j < count; j++)
                    {
                        var info = new TInfo();
                        info.Read(reader);
                        list.Add(info);
                    }
                    Entities.AddRange(list);
                }
            }
        }
    }
}
