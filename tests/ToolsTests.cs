/*
 * Unit tests for the Branelor.Tools helpers: an ini file handler round trip, command-line switch
 * parsing, indexed enumeration, decimal-to-mantissa/exponent conversion and a bidirectional
 * dictionary. The tests share no state. The ini test works under a fresh temp directory and
 * deletes it at the end.
 */
using System;
using System.IO;
using System.Linq;
using Branelor.Tools;
using Xunit;

namespace DataManager.Tests
{
    public class ToolsTests
    {
        [Fact]
        public void IniFileHandlerSavesAndReloadsSections()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            // Passing true makes the helper create the directory, as the next assertion checks.
            string file = new ConfigFileHelper("Test.ini", dir).GetUserAppDataIniFileName(true);
            Assert.True(Directory.Exists(Path.GetDirectoryName(file)));

            var ini = new IniFileHandler(file, false);
            // The value contains '=' to show that it survives saving and reparsing intact.
            ini["Config"].SetString("InputDataPath", "/data/in=x");
            ini["GUI"].SetBool("RestoreMainWindow", false);
            ini["GUI"].SetInt("WindowHeight", 321);
            ini.Save();

            var reloaded = new IniFileHandler(file, false);
            // The section is looked up as "config" although it was saved as "Config", so section
            // names match without regard to case.
            Assert.Equal("/data/in=x", reloaded["config"].GetValue<string>("InputDataPath", null));
            Assert.False(reloaded["GUI"].GetBool("RestoreMainWindow", true));
            Assert.Equal(321, reloaded["GUI"].GetInt("WindowHeight", 0));
            // A section that was never written yields the supplied default.
            Assert.Equal(5, reloaded["HDF5Export"].GetInt("GzipCompressionLevel", 5));

            // a new file whose root key is set after a named section
            string second = Path.Combine(Path.GetDirectoryName(file), "Second.ini");
            var fresh = new IniFileHandler(second, false);
            fresh["GUI"].SetInt("WindowHeight", 5);
            fresh[string.Empty].SetString("Version", "2");
            fresh.Save();
            var freshReloaded = new IniFileHandler(second, false);
            // The root key must be readable from the empty-named section and absent from GUI, even
            // though GUI was created first.
            Assert.Equal(("2", "none"), (freshReloaded[string.Empty].GetString("Version", "none"), freshReloaded["GUI"].GetString("Version", "none")));
            Directory.Delete(Path.GetDirectoryName(file), true);
        }

        [Fact]
        public void CmdLineParserMatchesSwitchesAndReportsUnknownOnes()
        {
            var parser = new CmdLineParser();
            CmdLineParser.Option list = parser.AddBoolSwitch("-l", "List Files on Startup");
            CmdLineParser.Option other = parser.AddBoolSwitch("-x", "unused");
            Assert.Throws<CmdLineParser.InvalidOptionsException>(() => parser.Parse(new[] { "-l", "-q" }));
            Assert.True(list.IsMatched);
            Assert.False(other.IsMatched);

            parser.ThrowInvalidOptionsException = false;
            // With the flag off, parsing raises no exception and -x is still matched.
            parser.Parse(new[] { "app.exe", "-x" });
            Assert.True(other.IsMatched);
        }

        [Fact]
        public void WithIndexMarksOnlyTheLastItem()
        {
            var items = new[] { "a", "b", "c" }.WithIndex().ToList();
            Assert.Equal(new[] { 0, 1, 2 }, items.Select(i => i.Index));
            Assert.Equal(new[] { false, false, true }, items.Select(i => i.IsLast));
            Assert.Equal("c", items[2].Value);
            // An empty input gives an empty sequence, called here in static form.
            Assert.Empty(ForeachHelper.WithIndex(new int[0]));
        }

        [Fact]
        public void DecimalFractionToLongExpKeepsTheRequestedDigits()
        {
            // 12.3456 becomes 123456 × 10^-4.
            Assert.Equal(Tuple.Create(123456L, -4), Branelor.Tools.Convert.DecimalFractionToLongExp(12.3456m));
            // With 9 digits requested, 1234567.3333333333333 keeps 16 significant digits, giving
            // 1234567333333333 × 10^-9; the rest of the fraction is dropped.
            Assert.Equal(Tuple.Create(1234567333333333L, -9), Branelor.Tools.Convert.DecimalFractionToLongExp(1234567.3333333333333m, 9));
        }

        [Fact]
        public void BiDirectionalDictionaryGivesNullForMissingKey()
        {
            var dictionary = new BiDirectionalDictionary<int, string> { { 1, "one" } };
            Assert.Equal("one", dictionary[1]);
            // A missing key gives null rather than throwing.
            Assert.Null(dictionary[2]);
        }
    }
}
