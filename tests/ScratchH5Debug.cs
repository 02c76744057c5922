using System;
using System.IO;
using System.Linq;
using Branelor.Hdf5.FileIO;
using BranelorDataTools.H5;
using BranelorDataTools.Utilities;
using Xunit;
using Xunit.Abstractions;
namespace DataManager.Tests
{
    public class ScratchH5Debug
    {
        private readonly ITestOutputHelper o; public ScratchH5Debug(ITestOutputHelper o) { this.o = o; }
        [Fact]
        public void Dbg()
        {
            string dir = Directory.CreateTempSubdirectory("dbg").FullName;
            var (path, stream) = ExportTestData.WriteCmosMeaRecording(dir);
            var raw = new Branelor.RawDataFileIO.Reader(); raw.FileOpen(path);
            string cmcr = Path.Combine(dir, "c.cmcr");
            new H5RawDataFileNew(cmcr, new System.Collections.Generic.Dictionary<Filter.TypeId, Filter>()).ConvertData(raw, new AdditionalConversionInfo{DefaultAdcBits=16});
            var r = new Reader(); Assert.True(r.Open(cmcr));
            var io = r.File.Acquisition.SensorData[stream].DataIO;
            foreach (var kv in io) foreach (var kv2 in kv.Value) o.WriteLine($"{kv.Key} {kv2.Key} from {kv2.Value.From} to {kv2.Value.To} frame {kv2.Value.Meta.Frame.Left},{kv2.Value.Meta.Frame.Top},{kv2.Value.Meta.Frame.Right},{kv2.Value.Meta.Frame.Bottom} tick {kv2.Value.Meta.Tick}");
            var h = new Hdf5File(); h.Open(cmcr, Hdf5File.enFileOpenAccess.ReadOnly); h.LoadHdf5Objects();
            void Dump(Hdf5Group g, string ind) { foreach (var a in g.Attributes) o.WriteLine(ind+"@"+a.Name+"="+a.Value); foreach (var d in g.Datasets) { o.WriteLine(ind+"D "+d.Name+" "+string.Join("x", d.FileSpace.Dims)); foreach (var a in d.Attributes) o.WriteLine(ind+"  @"+a.Name+"="+a.Value);} foreach (var c in g.Groups) { o.WriteLine(ind+"G "+c.Name); Dump(c, ind+"  "); } }
            foreach (var g in h.Groups) { o.WriteLine("G "+g.Name); Dump(g, "  "); }
        }
    }
}
