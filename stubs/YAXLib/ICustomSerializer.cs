// Stand-in for the YAXLib XML serializer library: the custom serializer contract.
using System.Xml.Linq;

namespace YAXLib
{
    public interface ICustomSerializer<T>
    {
        void SerializeToAttribute(T objectToSerialize, XAttribute attrToFill);

        void SerializeToElement(T objectToSerialize, XElement elemToFill);

        string SerializeToValue(T objectToSerialize);

        T DeserializeFromAttribute(XAttribute attrib);

        T DeserializeFromElement(XElement element);

        T DeserializeFromValue(string value);
    }
}
