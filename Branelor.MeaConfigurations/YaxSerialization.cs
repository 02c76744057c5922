/*
 * Wraps YAXLib to turn XML strings into objects and objects into XML. Deserialization outcomes
 * come back as a ResultTuple instead of YAXLib exceptions escaping. The two FromXmlString
 * overloads differ in which value is returned and which is passed out through a parameter.
 */
using System;
using YAXLib;
using Branelor.Tools;

namespace Branelor.MeaConfigurations
{
    public static class YaxSerialization
    {
        /// <summary>
        /// Returns the object, or null on failure, with the outcome in result. With the default
        /// policy YAXLib reports problems by throwing, and missing elements, badly formed XML and
        /// other YAXLib exceptions become a false result with a message. Exceptions of any other
        /// kind propagate.
        /// </summary>
        public static T FromXmlString<T>(string xmlString, out ResultTuple result, YAXExceptionHandlingPolicies exceptionHandlingPolicies = YAXExceptionHandlingPolicies.ThrowWarningsAndErrors) where T : class, new()
        {
            var deserializer = new YAXSerializer(typeof(T), exceptionHandlingPolicies);
            T objAsT = null;
            try
            {
                var obj = deserializer.Deserialize(xmlString);
                if (obj != null)
                {
                    result = new ResultTuple(true, "Xml-Data successfully converted.");
                    objAsT = obj as T;
                }
                else
                {
                    result = new ResultTuple(false, "Something happened while converting string to object.");
                }
            }
            catch (YAXElementMissingException e)
            {
                result = new ResultTuple(false, $"Element is missing in XML: {e.ElementName}");
            }
            catch (YAXBadlyFormedXML e)
            {
                result = new ResultTuple(false, $"XML is badley formed: {e.Message}");
            }
            catch (YAXException e)
            {
                result = new ResultTuple(false, $"An YAXLib error occured: {e.Message}");
            }
            return objAsT;
        }
        
        /// <summary>
        /// Works like the overload above but returns the outcome and passes the object out. It adds
        /// a message for missing attributes and names the target type when deserialization yields
        /// null.
        /// </summary>
        public static ResultTuple FromXmlString<T>(string xmlString, out T obj, YAXExceptionHandlingPolicies exceptionHandlingPolicies = YAXExceptionHandlingPolicies.ThrowWarningsAndErrors) where T:class, new()
        {
            var deserializer = new YAXLib.YAXSerializer(typeof(T), exceptionHandlingPolicies);
            obj = null;
            ResultTuple result;
            try
            {
                var deserializedObj = deserializer.Deserialize(xmlString);
                if (deserializedObj != null)
                {
                    result = new ResultTuple(true, "Xml-Data successfully converted.");
                    obj = deserializedObj as T;
                }
                else
                {
                    result = new ResultTuple(false, "Something happened while converting string to object. Xml-File might not fit the object model " + typeof(T) + ".");
                }
            }
            catch (YAXElementMissingException e)
            {
                result = new ResultTuple(false, $"Element is missing in XML: {e.ElementName}");
            }
            catch (YAXAttributeMissingException e)
            {
                result = new ResultTuple(false, $"Attribute is missing in XML: {e.Message}");
            }
            catch (YAXBadlyFormedXML e)
            {
                result = new ResultTuple(false, $"XML is badley formed: {e.Message}");
            }
            catch (YAXException e)
            {
                result = new ResultTuple(false, $"An YAXLib error occured: {e.Message}");
            }
            return result;
        }

        /// <summary>
        /// The serializer is built for the compile-time type T, not for the runtime type of obj.
        /// </summary>
        public static string ToXmlString<T>(T obj)
        {
            var serializer = new YAXLib.YAXSerializer(typeof(T));
            return serializer.Serialize(obj);
        }
    }
}
