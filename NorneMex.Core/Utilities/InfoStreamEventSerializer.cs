/*
 * Custom YAXLib serializer for InfoStreamEvent. The element path delegates to the event's own XML
 * Write and Read, and the attribute and value paths return a fixed text or a new empty event.
 */
using System;
using System.Text;
using System.Xml;
using Branelor.DataStream;
using System.Xml.Linq;
using YAXLib;

namespace NorneMex.Utilities
{
    public class InfoStreamEventSerializer : ICustomSerializer<InfoStreamEvent>
    {
        public void SerializeToAttribute(InfoStreamEvent objectToSerialize, XAttribute attrToFill)
        {
        }

        /// <summary>
        /// Serializes an InfoStreamEvent.
        /// </summary>
        public void SerializeToElement(InfoStreamEvent objectToSerialize, XElement elemToFill)
        {
            // A null event leaves elemToFill without a child element.
            if (objectToSerialize != null)
            {
                StringBuilder sb = new StringBuilder();
                // The XML declaration is omitted so XElement.Parse receives a single element.
                // Disposing the writer at the end of the using block flushes it into the
                // StringBuilder before parsing.
                XmlWriterSettings writterSettings = new XmlWriterSettings
                {
                    Encoding = Encoding.UTF8,
                    OmitXmlDeclaration = true
                };

                // write an xml structure into the string builder
                using (XmlWriter writer = XmlWriter.Create(sb, writterSettings))
                {
                    objectToSerialize.Write(writer);
                }

                XElement xElementFrom = XElement.Parse(sb.ToString());
                elemToFill.Add(xElementFrom);
            }
        }

        public string SerializeToValue(InfoStreamEvent objectToSerialize)
        {
            return "SerializeToValue: InfoStreamEvent";
        }

        public InfoStreamEvent DeserializeFromAttribute(XAttribute attribute)
        {
            return new InfoStreamEvent();
        }

        public InfoStreamEvent DeserializeFromElement(XElement element)
        {
            InfoStreamEvent infoStream = new InfoStreamEvent();

            // The child that SerializeToElement added is the element's inner XML. An element with
            // no content yields a new, unread InfoStreamEvent.
            if (element.InnerXML() != String.Empty)
            {
                using (XmlReader reader = XmlReader.Create(new System.IO.StringReader(element.InnerXML())))
                {
                    infoStream.Read(reader);
                }
            }
            return infoStream;

        }

        public InfoStreamEvent DeserializeFromValue(string value)
        {
            return new InfoStreamEvent();
        }
    }
}
