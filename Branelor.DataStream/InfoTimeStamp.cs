/*
 * Entity info of a time stamp stream that adds the channels it was taken from, keyed by channel
 * ID. Its static helpers copy, write and read such channel dictionaries, and InfoTimeValue uses
 * them too. ReadInfo walks the entity element and fills ID, GroupID, Label and the channels
 * itself. It hands every other child element to a callback, which is how InfoTimeValue reads its
 * extra fields while InfoTimeStamp ignores them.
 */
namespace Branelor.DataStream
{
    using System;
    using System.Collections.Generic;
    using System.Xml;

    public class InfoTimeStamp : InfoBase
    {
        public Dictionary<int, InfoChannel> SourceChannels { get; set; }

        public InfoTimeStamp()
        {
            name = "InfoTimeStamp";
            SourceChannels = new Dictionary<int, InfoChannel>();
        }

        public override void Copy(InfoBase info)
        {
            // Throws InvalidCastException when info is not an InfoTimeStamp.
            var infoTimeStamp = (InfoTimeStamp)info;
            base.Copy(infoTimeStamp);
            CopyChannels(infoTimeStamp.SourceChannels, SourceChannels);
        }

        public InfoTimeStamp Copy()
        {
            var info = new InfoTimeStamp();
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
            WriteChannels(writer, SourceChannels);
            writer.WriteEndElement();
        }

        public override void Read(XmlReader reader)
        {
            ReadInfo(reader, this, SourceChannels, null);
        }

        internal static void CopyChannels(Dictionary<int, InfoChannel> from, Dictionary<int, InfoChannel> to)
        {
            // The target is cleared first, so it ends with one copy of each source channel under
            // the same key.
            to.Clear();
            foreach (var channelID in from.Keys)
            {
                to.Add(channelID, from[channelID].Copy());
            }
        }

        internal static void WriteChannels(XmlWriter writer, Dictionary<int, InfoChannel> channels)
        {
            writer.WriteStartElement("SourceChannels");
            // ReadInfo reads back exactly Count channel elements.
            writer.WriteAttributeString("Count", channels.Count.ToString());
            foreach (var chan in channels.Values)
            {
                chan.Write(writer);
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// Reads the element of info: ID, GroupID, Label and SourceChannels into info and channels,
        /// any other child element by readElement (called with the reader at that element).
        /// </summary>
        internal static void ReadInfo(XmlReader reader, InfoBase info, Dictionary<int, InfoChannel> channels, Action<string> readElement)
        {
            // The reader must stand just before the entity element; a node whose name differs from
            // info.Name throws FieldAccessException.
            reader.Read();
            reader.IsStartElement();
            if (info.Name != reader.Name)
            {
                throw new FieldAccessException("Cannot read " + info.Name);
            }
            while (reader.Read())
            {
                // Are we at the end of the element?
                if (reader.NodeType == XmlNodeType.EndElement && reader.Name == info.Name)
                {
                    break;
                }

                // We want elements that are not empty
                if (reader.NodeType != XmlNodeType.Element || reader.IsEmptyElement)
                {
                    // Non-elements and empty elements are skipped, so an empty ID, Label or
                    // callback element leaves its value unchanged.
                    continue;
                }

                if ("ID" == reader.Name)
                {
                    info.ID = int.Parse(reader.ReadString());
                }
                else if ("GroupID" == reader.Name)
                {
                    info.GroupID = int.Parse(reader.ReadString());
                }
                else if ("Label" == reader.Name)
                {
                    info.Label = reader.ReadString();
                }
                else if ("SourceChannels" == reader.Name)
                {
                    // A second SourceChannels element replaces the first. Two channels with the
                    // same ID make Dictionary.Add throw ArgumentException.
                    channels.Clear();
                    var count = int.Parse(reader.GetAttribute("Count"));
                    for (int k = 0; k < count; k++)
                    {
                        var channel = new InfoChannel();
                        channel.Read(reader);
                        channels.Add(channel.ID, channel);
                    }
                }
                else
                {
                    // With a null callback, as InfoTimeStamp passes, unknown elements are skipped.
                    // A callback is called with the reader on that element and may read its text.
                    readElement?.Invoke(reader.Name);
                }
            }
        }
    }
}
