using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Xunit;
using YAXLib;

namespace DataManager.Tests
{
    public class YaxLibTests
    {
        public enum EnKind { First, Second, Third }

        [YAXSerializeAs("Probe")]
        public class YaxProbe
        {
            public YaxProbe() { Version = 1; }
            public YaxProbe(int version) { Version = version; }

            [YAXAttributeForClass]
            public int Version { get; private set; }
            public string Name { get; private set; }
            public int NameLength => Name?.Length ?? 0;
            public decimal Rate { get; set; }
            public EnKind Kind { get; set; }
            public Guid Id { get; set; }
            public int? Optional { get; set; }
            [YAXFormat("O")]
            public DateTime Start { get; set; }
            public List<bool> Selection { get; set; }
            public List<YaxItem> Items { get; set; }
            public YaxItem Nested { get; set; }
            public Dictionary<string, YaxItem> Plain { get; set; }
            [YAXDictionary(EachPairName = "State", KeyName = "HwID", ValueName = "Value")]
            public Dictionary<int, EnKind> Tagged { get; set; }
            [YAXDontSerialize]
            public string Hidden { get; set; }
            internal int Internal { get; set; }
            public void SetName(string name) { Name = name; }
        }

        public class YaxItem
        {
            public int Value { get; set; }
        }

        public class YaxDefaults
        {
            [YAXErrorIfMissed(YAXExceptionTypes.Warning)]
            public string Needed { get; set; }
            [YAXErrorIfMissed(YAXExceptionTypes.Ignore, DefaultValue = -1)]
            public long Window { get; set; }
            [YAXErrorIfMissed(YAXExceptionTypes.Ignore, DefaultValue = EnKind.Third)]
            public EnKind Kind { get; set; }
            [YAXAttributeForClass]
            [YAXErrorIfMissed(YAXExceptionTypes.Ignore, DefaultValue = true)]
            public bool Flag { get; set; }
            public YaxItem Item { get; set; } = new YaxItem();
        }

        private static YaxProbe MakeProbe()
        {
            var probe = new YaxProbe(3)
            {
                Rate = 12.5m, Kind = EnKind.Second, Id = Guid.NewGuid(), Start = new DateTime(2024, 5, 6, 7, 8, 9, 123, DateTimeKind.Utc),
                Selection = new List<bool> { true, false },
                Items = new List<YaxItem> { new YaxItem { Value = 4 }, new YaxItem { Value = 5 } },
                Plain = new Dictionary<string, YaxItem> { ["a"] = new YaxItem { Value = 6 } },
                Tagged = new Dictionary<int, EnKind> { [7] = EnKind.Third },
                Hidden = "secret", Internal = 9
            };
            probe.SetName("probe");
            return probe;
        }

        [Fact]
        public void Serialize_WritesYaxLayout()
        {
            var probe = MakeProbe();
            var xml = XElement.Parse(new YAXSerializer(typeof(YaxProbe)).Serialize(probe));

            Assert.Equal("Probe", xml.Name.LocalName);
            Assert.Equal("3", xml.Attribute("Version").Value);
            Assert.Null(xml.Element("Version"));
            Assert.Equal("5", xml.Element("NameLength").Value);
            Assert.Equal("12.5", xml.Element("Rate").Value);
            Assert.Equal("Second", xml.Element("Kind").Value);
            Assert.Equal(probe.Start.ToString("O"), xml.Element("Start").Value);
            Assert.Equal(new[] { "Boolean", "Boolean" }, xml.Element("Selection").Elements().Select(e => e.Name.LocalName));
            Assert.Equal(new[] { "True", "False" }, xml.Element("Selection").Elements().Select(e => e.Value));
            Assert.Equal(new[] { "YaxItem", "YaxItem" }, xml.Element("Items").Elements().Select(e => e.Name.LocalName));
            var pair = xml.Element("Plain").Element("KeyValuePairOfStringYaxItem");
            Assert.Equal("a", pair.Element("Key").Value);
            Assert.Equal("6", pair.Element("Value").Element("Value").Value);
            var state = xml.Element("Tagged").Element("State");
            Assert.Equal("7", state.Element("HwID").Value);
            Assert.Equal("Third", state.Element("Value").Value);
            Assert.True(xml.Element("Nested").IsEmpty);
            Assert.Null(xml.Element("Hidden"));
            Assert.Null(xml.Element("Internal"));
        }

        [Fact]
        public void Deserialize_RestoresWrittenValues()
        {
            var probe = MakeProbe();
            var serializer = new YAXSerializer(typeof(YaxProbe));
            string xml = serializer.Serialize(probe).Replace("</Probe>", "<Unknown>1</Unknown></Probe>");

            var back = (YaxProbe)serializer.Deserialize(xml);

            Assert.Equal(3, back.Version);
            Assert.Equal("probe", back.Name);
            Assert.Equal(probe.Rate, back.Rate);
            Assert.Equal(probe.Kind, back.Kind);
            Assert.Equal(probe.Id, back.Id);
            Assert.Null(back.Optional);
            Assert.Equal(probe.Start, back.Start);
            Assert.Equal(DateTimeKind.Utc, back.Start.Kind);
            Assert.Equal(probe.Selection, back.Selection);
            Assert.Equal(new[] { 4, 5 }, back.Items.Select(i => i.Value));
            Assert.Null(back.Nested);
            Assert.Equal(6, back.Plain["a"].Value);
            Assert.Equal(EnKind.Third, back.Tagged[7]);
            Assert.Null(back.Hidden);
            Assert.Equal(0, back.Internal);
        }

        [Fact]
        public void Deserialize_MissingElement_ThrowsOrAppliesDefaultsByPolicy()
        {
            const string xml = "<YaxDefaults><Item><Value>2</Value></Item></YaxDefaults>";

            var missing = Assert.Throws<YAXElementMissingException>(
                () => new YAXSerializer(typeof(YaxDefaults), YAXExceptionHandlingPolicies.ThrowWarningsAndErrors).Deserialize(xml));
            Assert.Equal("Needed", missing.ElementName);

            var read = (YaxDefaults)new YAXSerializer(typeof(YaxDefaults), YAXExceptionHandlingPolicies.ThrowErrorsOnly).Deserialize(xml);
            Assert.Null(read.Needed);
            Assert.Equal(-1L, read.Window);
            Assert.Equal(EnKind.Third, read.Kind);
            Assert.True(read.Flag);
            Assert.Equal(2, read.Item.Value);
        }

        [Fact]
        public void Deserialize_MissingElementWithoutAttribute_IsAnError()
        {
            var serializer = new YAXSerializer(typeof(YaxDefaults), YAXExceptionHandlingPolicies.ThrowErrorsOnly);

            var missing = Assert.Throws<YAXElementMissingException>(() => serializer.Deserialize("<YaxDefaults><Needed>x</Needed></YaxDefaults>"));

            Assert.Equal("Item", missing.ElementName);
        }

        [Fact]
        public void Deserialize_BadlyFormedXml_Throws()
        {
            Assert.Throws<YAXBadlyFormedXML>(() => new YAXSerializer(typeof(YaxItem)).Deserialize("<YaxItem><Value>1</YaxItem>"));
        }
    }
}
