/*
 * Abstract bases for settings that serialize themselves to XML. Instrument settings add a
 * window-open flag and a user-chosen name, which are written and read as two child elements in
 * that order.
 */
using System.Xml;
using YAXLib;

namespace NorneMex.Core.Instruments.Accessories
{
    public abstract class Settings
    {
        [YAXAttributeForClass]
        public int Version { get; protected set; }

        protected Settings()
        {

        }

        public abstract string GetXmlString();
    }

    public abstract class InstrumentSettings : Settings
    {
        public bool IsInstrumentWindowOpen { get; set; }

        public string UserDefinedName { get; set; }

        /// <summary>
        /// Writes the two elements into the writer's current element, and ReadXml expects them in
        /// this order.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            writer.WriteElementString("IsInstrumentWindowOpen", IsInstrumentWindowOpen.ToString());
            writer.WriteElementString("UserDefinedName", UserDefinedName);
        }

        /// <summary>
        /// Reads forward until UserDefinedName has been read or its end element is reached, so
        /// IsInstrumentWindowOpen has to come first. A value that does not parse as a bool sets the
        /// flag to false.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            reader.MoveToContent();
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "UserDefinedName")
                {
                    break;
                }

                if (reader.Name == "IsInstrumentWindowOpen")
                {
                    if (bool.TryParse(reader.ReadString(), out bool isOpen))
                    {
                        IsInstrumentWindowOpen = isOpen;
                    }
                    else
                    {
                        IsInstrumentWindowOpen = false;
                    }
                }

                if (reader.Name == "UserDefinedName")
                {
                    UserDefinedName = reader.ReadString();
                    break;
                }
            }
        }
    }
}
