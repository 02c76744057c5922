// Stand-in for the YAXLib XML serializer library (not served by any registry here):
// the attributes the tree puts on its classes and members.
using System;

namespace YAXLib
{
    /// <summary>How severe a missing element is.</summary>
    public enum YAXExceptionTypes
    {
        Ignore,
        Warning,
        Error
    }

    /// <summary>Which missing elements make the serializer throw.</summary>
    public enum YAXExceptionHandlingPolicies
    {
        ThrowWarningsAndErrors,
        ThrowErrorsOnly,
        DoNotThrow
    }

    /// <summary>What happens when the member's element is missing, and the value it then gets.</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class YAXErrorIfMissedAttribute : Attribute
    {
        public YAXErrorIfMissedAttribute(YAXExceptionTypes treatAs)
        {
            TreatAs = treatAs;
        }

        public YAXExceptionTypes TreatAs { get; }

        public object DefaultValue { get; set; }
    }

    /// <summary>The member is not serialized.</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class YAXDontSerializeAttribute : Attribute
    {
    }

    /// <summary>The member or class is written under another name.</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Class | AttributeTargets.Struct)]
    public class YAXSerializeAsAttribute : Attribute
    {
        public YAXSerializeAsAttribute(string serializeAs)
        {
            SerializeAs = serializeAs;
        }

        public string SerializeAs { get; }
    }

    /// <summary>The member is written as an attribute of the class element.</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class YAXAttributeForClassAttribute : Attribute
    {
    }

    /// <summary>Names of the pair, key and value elements of a dictionary.</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class YAXDictionaryAttribute : Attribute
    {
        public string EachPairName { get; set; }

        public string KeyName { get; set; }

        public string ValueName { get; set; }
    }

    /// <summary>The format string a value is written with.</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class YAXFormatAttribute : Attribute
    {
        public YAXFormatAttribute(string format)
        {
            Format = format;
        }

        public string Format { get; }
    }
}
