using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace PriroTia.Games.Packs.BuildTool.Tests
{
    public class BuildToolTests
    {
        /// <summary>
        /// Climbs five directories from the test binaries' folder to reach the examples folder that
        /// holds the StarPilot and PixelKnight sources.
        /// </summary>
        static readonly string Examples = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../examples"));
        readonly string _dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        (int result, string output) Run(CmdOptions options)
        {
            StringWriter output = new StringWriter();
            TextWriter outWriter = Console.Out, errWriter = Console.Error;
            Console.SetOut(output);
            Console.SetError(output);
            try { return (Program.Run(options), output.ToString()); }
            finally { Console.SetOut(outWriter); Console.SetError(errWriter); }
        }

        [Fact]
        public void SamplePack_BuildsWithMenuAndQAReport()
        {
            // Builds StarPilot unsigned into the temporary folder and sends the menu JSON and QA
            // report to subfolders.
            var (result, _) = Run(new CmdOptions { SrcPath = Path.Combine(Examples, "StarPilot"), DestPath = _dir, NoSign = true,
                JSONDestination = Path.Combine(_dir, "json"), QADestination = Path.Combine(_dir, "qa") });

            Assert.Equal(0, result);
            Assert.True(File.Exists(Path.Combine(_dir, "StarPilot.pdb")));
            Assert.Contains("\"name\": \"Star Pilot\"", File.ReadAllText(Path.Combine(_dir, "json", "StarPilot.json")));
            Assert.EndsWith("0 total warnings.", File.ReadAllText(Path.Combine(_dir, "qa", "StarPilot.txt")));
        }

        [Theory]
        // The failing pack also includes a file with a compile error, which the analyzer run and Emit both report: each
        // error is counted and printed once.
        [InlineData("{\"include\":[\"Broken.cs\"],\"warnings\":{\"ignore\":[\"CCPK5006\"],\"asError\":[\"CCPK1008\"]}}", 1, "build failed with 2 errors.", "CCPK5006")]
        [InlineData("{\"warnings\":{\"ignore\":[\"CCPK1008\"]}}", 0, "warning CCPK5006", "CCPK1008")]
        public void Pragma_IgnoresAndRaisesWarnings(string pragma, int failures, string shown, string hidden)
        {
            string pack = Path.Combine(_dir, "PixelKnight");
            Directory.CreateDirectory(pack);
            File.WriteAllText(Path.Combine(pack, "PixelKnight.cs"), "// CCPragma " + pragma + Environment.NewLine
                + File.ReadAllText(Path.Combine(Examples, "PixelKnight", "PixelKnight.cs")));
            File.WriteAllText(Path.Combine(pack, "Broken.cs"), "class Broken { string A() => 5; }");

            var (result, output) = Run(new CmdOptions { SrcPath = pack, NoSign = true, Errors = true });

            Assert.Equal(failures, result);
            // A dll is produced only when the build succeeds.
            Assert.Equal(failures == 0, File.Exists(Path.Combine(pack, "PixelKnight.dll")));
            Assert.Contains(shown, output);
            Assert.DoesNotContain(hidden, output);
            // Counts the printed errors: two when the build fails and none otherwise.
            Assert.Equal(failures * 2, output.Split(": error ").Length - 1);
        }

        [Fact]
        public void MissingPackFiles_FailUnlessSkipped()
        {
            Directory.CreateDirectory(Path.Combine(_dir, "Empty"));
            File.WriteAllText(Path.Combine(_dir, "Empty", "Other.cs"), "class Other { }");

            // The Empty folder holds only Other.cs and no file named after the folder, which fails
            // the recursive build unless SkipMissing is set.
            Assert.Equal(1, Run(new CmdOptions { SrcPath = _dir, Recurse = true, RecursionDepth = 1, NoSign = true }).result);
            Assert.Equal(0, Run(new CmdOptions { SrcPath = _dir, Recurse = true, RecursionDepth = 1, NoSign = true, SkipMissing = true }).result);
        }

        [Fact]
        public async Task Upload_StoresTheBuiltPack()
        {
            await using WebApplication server = S3Server.S3Server.Build("https://127.0.0.1:0", Path.Combine(_dir, "s3"),
                "/usr/local/share/ca-certificates/s3server.crt", "/etc/ssl/private/s3server.key");
            await server.StartAsync();

            // UploadServiceURL is the server's bound https address, and the bucket is packs.
            var (result, _) = Run(new CmdOptions { SrcPath = Path.Combine(Examples, "StarPilot"), DestPath = _dir, NoSign = true,
                UploadServiceURL = server.Urls.Single(), UploadAccess = "a", UploadSecret = "s", UploadBucket = "packs" });

            Assert.Equal(0, result);
            // The object uploaded under bucket packs must match the built dll byte for byte.
            Assert.Equal(File.ReadAllBytes(Path.Combine(_dir, "StarPilot.dll")), File.ReadAllBytes(Path.Combine(_dir, "s3", "packs", "StarPilot.dll")));
        }
    }
}
