/*
 * Holds three helpers. InnerXML returns an element's child markup. GlobalEnvironment carries
 * program-wide settings and third-party vendor names. YaxSerialization turns objects to and from
 * XML strings with YAXLib, reporting deserialization failures as a ResultTuple instead of throwing
 * for YAXLib exceptions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Branelor.Tools;
using NorneMex.Core.Instruments.Accessories.VisualAppearance;
using YAXLib;

namespace NorneMex.Utilities
{
    public static class XElementExtension
    {
        /// <summary>
        /// MoveToContent places the reader on the element itself, and ReadInnerXml returns only its
        /// children's markup. For example, &lt;a&gt;&lt;b/&gt;&lt;/a&gt; gives "&lt;b/&gt;", and an
        /// element with no content gives an empty string.
        /// </summary>
        public static string InnerXML(this XElement el)
        {
            var reader = el.CreateReader();
            reader.MoveToContent();
            return reader.ReadInnerXml();
        }
    }

    /// <summary>
    /// Program-wide settings. Name, version and processor architecture are fixed at construction,
    /// and the other options are settable.
    /// </summary>
    public class GlobalEnvironment
    {
        public string ProgramName { get; }

        public Version ProgramVersion { get; }

        public Int32 InstanceIndex { get; set; }

        public Int32 MaxInstanceCount { get; set; }

        public bool DebugMode { get; set; }

        public bool TestMode { get; set; }

        public bool ExperimentalMode { get; set; }

        public bool SimulationMode { get; set; }

        public bool ReplayUntilStop { get; set; }

        public bool GrapheneOffsetCorrection { get; set; }

        public bool MultipleStimulationElectrodes { get; set; }

        public Theme Theme { get; set; }

        public TraceLevel TraceLevel { get; set; }

        /// <summary>
        /// Read from the current culture on each access, so it is not stored or copied.
        /// </summary>
        public string CultureName => CultureInfo.CurrentCulture.Name;

        public ProcessorArchitecture ProcessorArchitecture { get; }

        /// <summary>
        /// Vendor names are kept in insertion order; duplicates are allowed.
        /// </summary>
        public class ThirdPartyVendors
        {
            readonly List<string> vendors;

            public ThirdPartyVendors(ThirdPartyVendors other)
            {
                // GetRange builds a new list, so the copy and the original do not share vendors.
                this.vendors = other.vendors.GetRange(0, other.vendors.Count);
            }

            public ThirdPartyVendors()
            {
                this.vendors = new List<string>();
            }

            public void Add(string tpv)
            {
                this.vendors.Add(tpv);
            }
            /// <summary>
            /// Matches the exact, case-sensitive name.
            /// </summary>
            public bool IsCampden()
            {
                return vendors.Contains("Campden");
            }

            public bool IsPanlab()
            {
                return vendors.Contains("Panlab");
            }

            /// <summary>
            /// The returned list is the internal one, so later Add calls show through it.
            /// </summary>
            public IReadOnlyList<string> GetVendorList()
            {
                return vendors;
            }
        }

        public ThirdPartyVendors ThirdPartyVendor { get; set; }
        
        public GlobalEnvironment(string programName, Version programVersion, ProcessorArchitecture processorArchitecture)
        {
            // ThirdPartyVendor starts empty instead of null.
            this.ThirdPartyVendor = new ThirdPartyVendors();
            this.ProgramName = programName;
            this.ProgramVersion = programVersion;
            this.ProcessorArchitecture = processorArchitecture;
        }

        /// <summary>
        /// Deepcopy of object.
        /// </summary>
        public GlobalEnvironment Copy()
        {
            // InstanceIndex is not transferred and keeps its default 0 in the copy.
            var ge = new GlobalEnvironment(ProgramName, ProgramVersion, ProcessorArchitecture);
            ge.MaxInstanceCount = MaxInstanceCount;
            ge.DebugMode = DebugMode;
            ge.TestMode = TestMode;
            ge.ExperimentalMode = ExperimentalMode;
            ge.SimulationMode = SimulationMode;
            ge.ReplayUntilStop = ReplayUntilStop;
            ge.GrapheneOffsetCorrection = GrapheneOffsetCorrection;
            ge.MultipleStimulationElectrodes = MultipleStimulationElectrodes;
            ge.TraceLevel = TraceLevel;
            ge.Theme = Theme;
            // The vendor list is duplicated through the copy constructor, so adding a vendor to
            // either environment leaves the other unchanged.
            ge.ThirdPartyVendor = new ThirdPartyVendors(ThirdPartyVendor);
            return ge;
        }
    }

    /// <summary>
    /// With the default ThrowWarningsAndErrors policy, YAXLib raises warnings and errors as
    /// exceptions, which the FromXmlString overloads turn into a failed ResultTuple.
    /// </summary>
    public static class YaxSerialization
    {
        /// <summary>
        /// deserializes an object from an xml string using YAXLib
        /// </summary>
        /// <typeparam name="T">type to be deserialized</typeparam>
        /// <param name="xmlString">xml string</param>
        /// <param name="result">Tuple informing about deserialize was successful (OK) or an error with further infos</param>
        /// <param name="exceptionHandlingPolicies">exceptionHandlingPolicies of yaxlib</param>
        /// <returns></returns>
        public static T FromXmlString<T>(string xmlString, out ResultTuple result,
            YAXExceptionHandlingPolicies exceptionHandlingPolicies = YAXExceptionHandlingPolicies.ThrowWarningsAndErrors)
            where T : class, new()
        {
            // A new serializer is built on each call.
            YAXSerializer serializer = new YAXSerializer(typeof(T), exceptionHandlingPolicies);
            T obj = null;
            try
            {
                var deserialize = serializer.Deserialize(xmlString);
                if (deserialize != null)
                {
                    result = new ResultTuple(true, "OK");
                    // The specific YAXLib exceptions below are caught before their base
                    // YAXException, so each gets its own message. Exceptions that are not
                    // YAXException propagate to the caller.
                    obj = deserialize as T;
                }
                else result = new ResultTuple(false, "Deserialize failed");
            }
            catch (YAXElementMissingException e)
            {
                result = new ResultTuple(false, "Missing Element: " + e.ElementName);
            }
            catch (YAXBadlyFormedXML e)
            {
                result = new ResultTuple(false, "File format error: Badly formed XML: " + e.Message);
            }
            catch (YAXException e)
            {
                result = new ResultTuple(false, "Could not load xml file. File is not compatible\n" + e.Message);
            }

            // obj stays null unless deserialization returned an object.
            return obj;
        }

        /// <summary>
        /// Deserializes an object from an xml string using YAXLib.
        /// </summary>
        /// <param name="xmlString">xml string</param>
        /// <param name="obj">Filled object, null if an error occured</param>
        /// <param name="exceptionHandlingPolicies">exceptionHandlingPolicies of yaxlib</param>
        /// <returns>Returns ResultTuple OK==true if successfull and obj not null. Otherwise error message</returns>
        public static ResultTuple FromXmlString<T>(string xmlString, out T obj,
            YAXExceptionHandlingPolicies exceptionHandlingPolicies = YAXExceptionHandlingPolicies.ThrowWarningsAndErrors)
            where T : class, new()
        {
            // Unlike the overload returning T, this one also catches YAXAttributeMissingException,
            // and its failure message names the type.
            YAXSerializer serializer = new YAXSerializer(typeof(T), exceptionHandlingPolicies);
            obj = null;
            ResultTuple result;
            try
            {
                var deserialize = serializer.Deserialize(xmlString);
                if (deserialize != null)
                {
                    result = new ResultTuple(true, "OK");
                    obj = deserialize as T;
                }
                else result = new ResultTuple(false, "Deserialize of " + typeof(T).ToString() + " failed");
            }
            catch (YAXElementMissingException e)
            {
                result = new ResultTuple(false, "Missing element in XML file: " + e.ElementName);
            }
            catch (YAXAttributeMissingException e)
            {
                result = new ResultTuple(false, "Missing attribute in XML file: " + e.Message);
            }
            catch (YAXBadlyFormedXML e)
            {
                result = new ResultTuple(false, "File format error: Badly formed XML: " + e.Message);
            }
            catch (YAXException e)
            {
                result = new ResultTuple(false, "Could not load XML file. File is not compatible\n" + e.Message);
            }

            return result;
        }


        public static string ToXmlString<T>(T obj)
        {
            // Serializes with the default YAXLib exception policy; no errors are caught here.
            YAXSerializer serializer = new YAXSerializer(typeof(T));
            return serializer.Serialize(obj);
        }
    }
}
