/*
 * Checks the menu JSON built from the compiled StarPilot sample assembly, both through
 * JSONBuilder.TryGetMenu and through Program.Main writing a file to a destination folder or beside
 * the assembly. It also checks that a null, blank or missing source returns ERROR_CANT_FIND_PACK.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PriroTia.Games.Packs.JSONTool.Tests
{
    public class JSONToolTests
    {
        /// <summary>
        /// The sample pack is referenced by the test project, so the path of its loaded assembly
        /// serves as the source.
        /// </summary>
        private static readonly string PackPath = typeof(StarPilot.StarPilot).Assembly.Location;

        [Fact]
        public void MenuOfSamplePackHoldsMetaEffectsVariablesAndScaleGroups()
        {
            Assert.True(JSONBuilder.TryGetMenu(PackPath, out string json));
            JObject menu = JObject.Parse(json);

            Assert.Equal("SNES", (string)menu["meta"]["platform"]);
            Assert.Equal(new[] { "sd2snes" }, menu["meta"]["connector"].Values<string>());
            Assert.True((bool)menu["meta"]["patch"]);

            JObject game = (JObject)menu["effects"]["game"];
            // The effects object keeps the pack's declaration order.
            Assert.Equal(new[] { "lives", "heal", "kill", "slow", "fast", "shield", "color" }, game.Properties().Select(p => p.Name));
            // Durations are written as hours:minutes:seconds.milliseconds.
            Assert.Equal("0:0:30.000", (string)game["slow"]["duration"]["value"]);
            Assert.Null(game["slow"]["duration"]["immutable"]);
            Assert.True((bool)game["fast"]["duration"]["immutable"]);
            Assert.Equal("0:1:0.000", (string)game["slow"]["scale"]["duration"]);
            Assert.Equal(9, (int)game["lives"]["quantity"]["max"]);
            // Heal has no quantity key at all, unlike lives with its max of 9.
            Assert.Null(game["heal"]["quantity"]);
            Assert.Equal("0:2:0.000", (string)game["kill"]["sessionCooldown"]);

            Assert.Equal("[NULL]", (string)menu["effects"]["meta"]["variables"]["color"]);
            Assert.Equal(new[] { "slow", "fast" }, menu["scaleGroups"]["speed"].Values<string>());
        }

        [Fact]
        public void DestinationFolderReceivesPackJson()
        {
            // The output folder sits inside a unique parent that does not yet exist, so the tool
            // must create it, and deleting that parent afterwards removes everything written.
            string dest = Path.Combine(Path.GetTempPath(), "jsontool-" + Path.GetRandomFileName(), "out");
            var result = Program.Main(new CmdOptions { SrcPath = PackPath, DestPath = dest });

            Assert.Equal(Program.RETURN.SUCCESS, result);
            Assert.Contains("\"scaleGroups\"", File.ReadAllText(Path.Combine(dest, "StarPilot.json")));
            Directory.Delete(Path.GetDirectoryName(dest), true);
        }

        // With a bare file name and no destination: the menu is written beside the assembly.
        [Fact]
        public void BareSourceNameWritesBesideTheAssembly()
        {
            string dir = Path.GetDirectoryName(PackPath);
            // Changes the process's current directory so that the bare name resolves to the
            // assembly's folder.
            Directory.SetCurrentDirectory(dir);
            // Removes any earlier output so the check reads a freshly written file; File.Delete
            // does nothing when the file is absent.
            File.Delete(Path.Combine(dir, "StarPilot.json"));

            Assert.Equal(Program.RETURN.SUCCESS, Program.Main(new CmdOptions { SrcPath = "StarPilot.dll" }));
            Assert.Contains("\"scaleGroups\"", File.ReadAllText(Path.Combine(dir, "StarPilot.json")));
        }

        [Theory]
        [InlineData(null)]
        [InlineData("  ")]
        [InlineData("/nonexistent/Nope.dll")]
        public void MissingSourceIsRejected(string src)
        {
            // A null source, a blank source and a path to no file all map to the same return code.
            Assert.Equal(Program.RETURN.ERROR_CANT_FIND_PACK, Program.Main(new CmdOptions { SrcPath = src }));
        }
    }
}
