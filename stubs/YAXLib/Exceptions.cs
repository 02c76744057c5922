// Stand-in for the YAXLib XML serializer library: the exceptions its callers catch.
using System;

namespace YAXLib
{
    public class YAXException : Exception
    {
        public YAXException(string message) : base(message)
        {
        }
    }

    /// <summary>A required element is missing.</summary>
    public class YAXElementMissingException : YAXException
    {
        public YAXElementMissingException(string elementName) : base($"No element with the name '{elementName}' is found.")
        {
            ElementName = elementName;
        }

        public string ElementName { get; }
    }

    /// <summary>A required attribute is missing.</summary>
    public class YAXAttributeMissingException : YAXException
    {
        public YAXAttributeMissingException(string attributeName) : base($"No attribute with the name '{attributeName}' is found.")
        {
            AttributeName = attributeName;
        }

        public string AttributeName { get; }
    }

    /// <summary>The input is not well-formed XML.</summary>
    public class YAXBadlyFormedXML : YAXException
    {
        public YAXBadlyFormedXML(Exception innerException) : base("The input xml file is not properly formatted: " + innerException?.Message)
        {
        }
    }
}
