// Stand-in for the YAXLib XML serializer library: reflection-based XML serialization of public
// properties with the YAXLib 2.x default rules the tree relies on (element per property, class name
// or [YAXSerializeAs] as element name, collections as container elements, [YAXErrorIfMissed] handling).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;

namespace YAXLib
{
    public class YAXSerializer
    {
        private readonly Type type;
        private readonly YAXExceptionHandlingPolicies policy;

        public YAXSerializer(Type type) : this(type, YAXExceptionHandlingPolicies.ThrowWarningsAndErrors)
        {
        }

        public YAXSerializer(Type type, YAXExceptionHandlingPolicies exceptionPolicy)
        {
            this.type = type;
            policy = exceptionPolicy;
        }

        public string Serialize(object obj)
        {
            return WriteObject(Alias(type), type, obj).ToString();
        }

        public object Deserialize(string input)
        {
            XDocument doc;
            try
            {
                doc = XDocument.Parse(input);
            }
            catch (XmlException e)
            {
                throw new YAXBadlyFormedXML(e);
            }
            return ReadObject(type, doc.Root);
        }

        #region Serialization

        private static XElement WriteObject(XName name, Type t, object obj)
        {
            var elem = new XElement(name);
            if (obj == null)
            {
                return elem;
            }
            // Attributes such as YAXCollection, YAXNotCollection or YAXComment are not read
            // anywhere in this stub, so their effect on the XML is absent, unlike YAXLib, which
            // applies them.
            foreach (var p in Members(t).Where(p => p.CanRead))
            {
                object value = p.GetValue(obj);
                string format = p.GetCustomAttribute<YAXFormatAttribute>()?.Format;
                if (format != null && value is IFormattable formattable)
                {
                    value = formattable.ToString(format, CultureInfo.InvariantCulture);
                }
                if (IsAttributeForClass(p))
                {
                    elem.Add(new XAttribute(MemberName(p), ToText(value) ?? string.Empty));
                }
                else
                {
                    elem.Add(WriteValue(MemberName(p), value, p.GetCustomAttribute<YAXDictionaryAttribute>()));
                }
            }
            return elem;
        }

        private static XElement WriteValue(XName name, object value, YAXDictionaryAttribute dict = null)
        {
            if (value == null)
            {
                return new XElement(name);
            }
            Type t = value.GetType();
            if (IsBasic(t))
            {
                return new XElement(name, ToText(value));
            }
            if (IsDictionary(t, out _, out _))
            {
                var elem = new XElement(name);
                foreach (object pair in (IEnumerable)value)
                {
                    Type pairType = pair.GetType();
                    elem.Add(new XElement(dict?.EachPairName ?? FriendlyName(pairType),
                        WriteValue(dict?.KeyName ?? "Key", pairType.GetProperty("Key").GetValue(pair)),
                        WriteValue(dict?.ValueName ?? "Value", pairType.GetProperty("Value").GetValue(pair))));
                }
                return elem;
            }
            if (value is IEnumerable items)
            {
                var elem = new XElement(name);
                foreach (object item in items)
                {
                    // Each item is written under its runtime type's name with that type's members
                    // and no type marker, and ReadValue later reads every item as the declared
                    // item type; YAXLib instead marks a differing runtime type with a
                    // yaxlib:realtype attribute and restores it.
                    elem.Add(WriteValue(Alias(item.GetType()), item));
                }
                return elem;
            }
            return WriteObject(name, t, value);
        }

        private static string ToText(object value)
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        #endregion

        #region Deserialization

        private object ReadObject(Type t, XElement elem)
        {
            object obj = Activator.CreateInstance(t, true);
            bool foundAnyMember = false;
            foreach (var p in Members(t).Where(p => p.CanWrite))
            {
                string name = MemberName(p);
                var ifMissed = p.GetCustomAttribute<YAXErrorIfMissedAttribute>();
                var treatAs = ifMissed?.TreatAs ?? YAXExceptionTypes.Error;
                object defaultValue = ifMissed?.DefaultValue;
                XObject node = IsAttributeForClass(p) ? elem.Attribute(name) : elem.Element(name);
                if (node == null)
                {
                    OnError(IsAttributeForClass(p) ? new YAXAttributeMissingException(name) : new YAXElementMissingException(name), treatAs);
                    if (defaultValue != null || !p.PropertyType.IsValueType)
                    {
                        p.SetValue(obj, ConvertTo(defaultValue, p.PropertyType));
                    }
                    continue;
                }
                foundAnyMember = true;
                var child = node as XElement;
                if (child != null && !IsBasic(p.PropertyType) && ItemType(p.PropertyType) == null
                    && !child.HasElements && !child.HasAttributes && child.Value.Length == 0)
                {
                    // an empty element of a class member stands for null (or the member's default value)
                    p.SetValue(obj, ConvertTo(defaultValue, p.PropertyType));
                    continue;
                }
                object value;
                try
                {
                    value = child != null
                        ? ReadValue(p.PropertyType, child, p.GetCustomAttribute<YAXDictionaryAttribute>())
                        : Parse(p.PropertyType, ((XAttribute)node).Value, false);
                }
                catch (Exception e) when (!(e is YAXException))
                {
                    OnError(new YAXException($"The format of the value specified for the property '{name}' is not proper: {e.Message}"), treatAs);
                    value = ConvertTo(defaultValue, p.PropertyType);
                }
                p.SetValue(obj, value);
            }
            // an empty element none of whose members were found is read as null
            return !foundAnyMember && elem.IsEmpty && !elem.HasAttributes ? null : obj;
        }

        private object ReadValue(Type t, XElement elem, YAXDictionaryAttribute dict = null)
        {
            if (IsBasic(t))
            {
                return Parse(t, elem.Value, elem.IsEmpty);
            }
            if (IsDictionary(t, out Type keyType, out Type valueType))
            {
                var dictionary = (IDictionary)Activator.CreateInstance(t.IsInterface ? typeof(Dictionary<,>).MakeGenericType(keyType, valueType) : t);
                var pairs = dict?.EachPairName != null ? elem.Elements(dict.EachPairName) : elem.Elements();
                foreach (var pair in pairs)
                {
                    dictionary[ReadValue(keyType, pair.Element(dict?.KeyName ?? "Key"))] = ReadValue(valueType, pair.Element(dict?.ValueName ?? "Value"));
                }
                return dictionary;
            }
            Type itemType = ItemType(t);
            if (itemType != null)
            {
                var items = elem.Elements().Select(e => ReadValue(itemType, e)).ToList();
                if (t.IsArray)
                {
                    var array = Array.CreateInstance(itemType, items.Count);
                    for (int i = 0; i < items.Count; i++)
                    {
                        array.SetValue(items[i], i);
                    }
                    return array;
                }
                var list = (IList)Activator.CreateInstance(t.IsInterface ? typeof(List<>).MakeGenericType(itemType) : t);
                items.ForEach(i => list.Add(i));
                return list;
            }
            return ReadObject(t, elem);
        }

        private static object Parse(Type t, string text, bool isEmptyElement)
        {
            if (t == typeof(string))
            {
                return text.Length == 0 && isEmptyElement ? null : text;
            }
            text = text.Trim();
            Type underlying = Nullable.GetUnderlyingType(t);
            if (underlying != null)
            {
                if (text.Length == 0)
                {
                    return null;
                }
                t = underlying;
            }
            if (t.IsEnum)
            {
                return Enum.Parse(t, text);
            }
            if (t == typeof(bool))
            {
                return text == "1" || (text != "0" && bool.Parse(text));
            }
            if (t == typeof(Guid))
            {
                return Guid.Parse(text);
            }
            if (t == typeof(DateTime))
            {
                return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            }
            return Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
        }

        private static object ConvertTo(object value, Type t)
        {
            if (value == null || t.IsInstanceOfType(value))
            {
                return value;
            }
            Type target = Nullable.GetUnderlyingType(t) ?? t;
            return target.IsEnum ? Enum.ToObject(target, value) : Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }

        private void OnError(YAXException exception, YAXExceptionTypes exceptionType)
        {
            // Warnings and errors that are not thrown are simply dropped here, whereas YAXLib also
            // collects them in the serializer's ParsingErrors list.
            if (exceptionType == YAXExceptionTypes.Ignore)
            {
                return;
            }
            if (policy == YAXExceptionHandlingPolicies.ThrowWarningsAndErrors
                || (policy == YAXExceptionHandlingPolicies.ThrowErrorsOnly && exceptionType == YAXExceptionTypes.Error))
            {
                throw exception;
            }
        }

        #endregion

        #region Type helpers

        /// <summary>Public instance properties not marked [YAXDontSerialize], taken from their declaring type so private setters work.</summary>
        private static IEnumerable<PropertyInfo> Members(Type t)
        {
            // Only properties are considered; YAXLib can also serialize fields when a class asks
            // for it through YAXSerializableType, which this stub never reads.
            return t.GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Where(p => p.GetIndexParameters().Length == 0 && !p.IsDefined(typeof(YAXDontSerializeAttribute), true)
                            && !typeof(Delegate).IsAssignableFrom(p.PropertyType))
                .Select(p => p.DeclaringType.GetProperty(p.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly) ?? p);
        }

        private static string MemberName(PropertyInfo p)
        {
            return p.GetCustomAttribute<YAXSerializeAsAttribute>()?.SerializeAs ?? p.Name;
        }

        private static bool IsAttributeForClass(PropertyInfo p)
        {
            return p.IsDefined(typeof(YAXAttributeForClassAttribute), true) && IsBasic(p.PropertyType);
        }

        private static string Alias(Type t)
        {
            return t.GetCustomAttribute<YAXSerializeAsAttribute>()?.SerializeAs ?? FriendlyName(t);
        }

        private static string FriendlyName(Type t)
        {
            if (t.IsArray)
            {
                return "Array" + t.GetArrayRank() + "Of" + FriendlyName(t.GetElementType());
            }
            if (!t.IsGenericType)
            {
                return t.Name;
            }
            return t.Name.Substring(0, t.Name.IndexOf('`')) + "Of" + string.Concat(t.GetGenericArguments().Select(FriendlyName));
        }

        private static bool IsBasic(Type t)
        {
            t = Nullable.GetUnderlyingType(t) ?? t;
            return t == typeof(string) || t.IsPrimitive || t.IsEnum || t == typeof(decimal) || t == typeof(DateTime) || t == typeof(Guid);
        }

        private static bool IsDictionary(Type t, out Type keyType, out Type valueType)
        {
            var dictionary = new[] { t }.Concat(t.GetInterfaces())
                .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IDictionary<,>));
            keyType = dictionary?.GetGenericArguments()[0];
            valueType = dictionary?.GetGenericArguments()[1];
            return dictionary != null;
        }

        /// <summary>The item type of an array or generic enumerable (not string), else null.</summary>
        private static Type ItemType(Type t)
        {
            if (IsBasic(t))
            {
                return null;
            }
            if (t.IsArray)
            {
                return t.GetElementType();
            }
            return new[] { t }.Concat(t.GetInterfaces())
                .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>))?.GetGenericArguments()[0];
        }

        #endregion
    }
}
