/*
 * Runs the pack QA tool end to end through its real entry point and checks the exit codes, the
 * text files it writes and what it prints. BuildBadPack compiles pack source with Roslyn into a
 * throwaway folder, and Run hands the tool its command-line switches, as the tests use them: -a
 * for the assembly, -d for the destination, -s for the source, -c to print and -m for the master
 * reports. Capture swaps the console writer around each call, so tests can compare printed text
 * with the report file. Each test works in its own NewFolder, so runs cannot read each other's
 * output.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Emit;
using Xunit;

namespace PriroTia.Games.Packs.QATool.Tests
{
	public class QAToolTests
	{
		// A console pack that breaks the pack rules; line numbers below are the ones in this text.
		private const string BAD_PACK = @"#define CODE_ANALYSIS
using System;
using ConnectorLib;
using ConnectorLib.Memory;
using PriroTia.Common;

namespace PriroTia.Games.Packs.Other
{
    [System.Diagnostics.CodeAnalysis.SuppressMessage(""PriroTia"", ""CCPK1000"")]
    public class BadPack : NESEffectPack
    {
        public BadPack(UserRecord player, Func<PriroTiaBlock, bool> responseHandler, Action<object> statusUpdate)
            : base(player, responseHandler, statusUpdate) { }

        public override Game Game { get; } = new Game(""2 Bad"", ""Bad Pack"", ""SNES"", ConnectorType.SNESConnector);

        public override EffectList Effects { get; } = new EffectList(new[]
        {
            new Effect(""Fire (30 seconds)"", ""bad id!""),
            new Effect(""Twin"", ""twin""),
            new Effect(""Twin Again"", ""twin"")
        });

        [Obsolete] private void Old() { }

        public override void StartEffect(EffectRequest request)
        {
            if (request.Code == ""quiet"") return;
            Old();
            Connector.Write8(0x7E0010, 1);
            if (Connector.Read8(0x7E0020, out byte a) && Connector.Read16(0x7E0020, out ushort b)) { }
            Respond(request, EffectStatus.FailPermanent);
        }

        private AOBAddressChain<NESConnector> Scan() => AddressChain<NESConnector>.AOB(Connector, 0, 0x100, ""AA BB"");

        public override bool StopEffect(EffectRequest request) => true;
    }
}
";

		// A console pack whose StartEffect hands the request to a Helper that each test fills in.
		private const string HELPER_PACK = @"using System;
using ConnectorLib;
using PriroTia.Common;

namespace PriroTia.Games.Packs.HelperPack
{
    public class HelperPack : NESEffectPack
    {
        public HelperPack(UserRecord player, Func<PriroTiaBlock, bool> responseHandler, Action<object> statusUpdate)
            : base(player, responseHandler, statusUpdate) { }

        public override Game Game { get; } = new Game(""HelperPack"", ""Helper Pack"", ""NES"", ConnectorType.NESConnector);

        public override EffectList Effects { get; } = new EffectList(new[] { new Effect(""Go"", ""go"") });

        public override void StartEffect(EffectRequest request) => Helper(request);

        /*HELPER*/
    }
}
";

		/// <summary>
		/// Returns the full path of a new, uniquely named folder under the temp path, created at
		/// once so that tests can write into it.
		/// </summary>
		private static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "qatool-" + Path.GetRandomFileName())).FullName;

		/// <summary>
		/// Calls the tool's Main by reflection, with the whole args array as its one parameter, and
		/// casts the result to int; this works only while Main returns int.
		/// </summary>
		private static int Run(params string[] args) => (int)typeof(Program).Assembly.EntryPoint.Invoke(null, new object[] { args });

		/// <summary>
		/// Output is always named BadPack.dll with a portable pdb beside it, whatever pack the
		/// source holds, so every test reads its report from BadPack.txt.
		/// </summary>
		private static string BuildBadPack(string folder, string source = BAD_PACK)
		{
			string src = Path.Combine(folder, "BadPack.cs");
			File.WriteAllText(src, source);
			// The runtime's trusted platform assemblies are the test host's own dependencies, so
			// the pack libraries that the source uses resolve without listing them one by one.
			var refs = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")).Split(Path.PathSeparator).Select(p => MetadataReference.CreateFromFile(p));
			// Giving the tree its file path and an encoding lets the pdb carry the source path and
			// checksum, which the tool uses for the StartEffect:N positions in its reports.
			var compilation = CSharpCompilation.Create("BadPack", new[] { CSharpSyntaxTree.ParseText(source, path: src, encoding: System.Text.Encoding.UTF8) }, refs,
				new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary, optimizationLevel: OptimizationLevel.Release));
			string dll = Path.Combine(folder, "BadPack.dll");
			using (var pe = File.Create(dll))
			using (var pdb = File.Create(Path.ChangeExtension(dll, ".pdb")))
			{
				EmitResult result = compilation.Emit(pe, pdb, options: new EmitOptions(debugInformationFormat: DebugInformationFormat.PortablePdb));
				// On a failed compile, the assertion message lists every diagnostic.
				Assert.True(result.Success, string.Join("\n", result.Diagnostics));
			}
			return dll;
		}

		/// <summary>
		/// Restores the original writer in finally, so a throwing action cannot leave later tests
		/// writing into this StringWriter.
		/// </summary>
		private static string Capture(bool error, Action action)
		{
			var writer = new StringWriter();
			TextWriter old = error ? Console.Error : Console.Out;
			if (error) Console.SetError(writer); else Console.SetOut(writer);
			try { action(); }
			finally { if (error) Console.SetError(old); else Console.SetOut(old); }
			return writer.ToString();
		}

		[Fact]
		public void SamplePackReportIsWrittenIntoDestFolderAndPrinted()
		{
			// The out folder does not exist yet, so the tool itself has to create it.
			string dest = Path.Combine(NewFolder(), "out");
			// Starts at 1, so the test fails if the lambda never assigns the exit code.
			int rc = 1;
			string printed = Capture(false, () => rc = Run("-a", typeof(StarPilot.StarPilot).Assembly.Location, "-d", dest, "-c"));

			Assert.Equal(0, rc);
			string report = File.ReadAllText(Path.Combine(dest, "StarPilot.txt"));
			Assert.StartsWith("QA Report for Star Pilot", report);
			Assert.EndsWith("0 total warnings.", report);
			// The expected substring is the report itself, so the whole report must appear in what
			// -c printed.
			Assert.Contains(report, printed);
			Directory.Delete(Path.GetDirectoryName(dest), true);
		}

		[Fact]
		public void FaultyPackGetsItsWarningsAndMasterReports()
		{
			string folder = NewFolder();
			string dll = BuildBadPack(folder);
			// Without -d the reports go beside the pack assembly.
			Assert.Equal(0, Run("-a", dll, "-s", Path.Combine(folder, "BadPack.cs"), "-m"));

			string report = File.ReadAllText(Path.Combine(folder, "BadPack.txt"));
			// The first eight characters of each line beginning with CCPK are its warning id, for
			// example CCPK4000.
			string[] ids = report.Split(Environment.NewLine).Where(l => l.StartsWith("CCPK")).Select(l => l.Substring(0, 8)).ToArray();
			// The order is the report's order; CCPK1000, suppressed by the SuppressMessage
			// attribute, is missing, which gives 18 ids and the one suppressed warning.
			Assert.Equal(new[] { "CCPK1001", "CCPK1002", "CCPK1007", "CCPK2000", "CCPK2001", "CCPK2003", "CCPK5002", "CCPK5000", "CCPK5005", "CCPK5006",
				"CCPK4000", "CCPK4000", "CCPK4100", "CCPK7000", "CCPK4001", "CCPK3000", "CCPK6000", "CCPK1008" }, ids);
			Assert.Contains("1 warnings were suppressed.", report);
			Assert.Contains("CCPK1007: ", report);
			Assert.Contains("'2 Bad'", report);
			Assert.Contains("'bad id!'", report);
			// Each number after StartEffect: is a pdb position in BAD_PACK: 28 is the early return
			// on quiet, 30 the Write8, 31 the Read8 and Read16 test, and 32 the Respond.
			Assert.Contains("CCPK4000: StartEffect:30 ", report);
			Assert.Contains("CCPK7000: StartEffect:32 ", report);
			Assert.Contains("CCPK4001: StartEffect:31 ", report);
			Assert.Contains("CCPK6000: StartEffect:28 ", report);
			Assert.EndsWith("18 total warnings.", report);

			string byGame = File.ReadAllText(Path.Combine(folder, "qa_master_report_by_game.txt"));
			// The by-game master report starts with the pack's whole report, followed by a row of
			// 40 equals signs.
			Assert.StartsWith(report, byGame);
			Assert.Contains(new string('=', 40), byGame);
			string byType = File.ReadAllText(Path.Combine(folder, "qa_master_report_by_type.txt"));
			// The by-type report opens with the id on a line of its own; its entries take the form
			// game : id: method:, so splitting on one of them and subtracting one counts its
			// occurrences.
			Assert.StartsWith("CCPK1001" + Environment.NewLine, byType);
			Assert.Equal(2, byType.Split("2 Bad : CCPK4000: StartEffect:").Length - 1);
			Directory.Delete(folder, true);
		}

		[Fact]
		public void RespondWithAStatusFromAFieldStillGetsItsReport()
		{
			string folder = NewFolder();
			// The status passed to Respond comes from a field, not a constant; the report must
			// still be written.
			string dll = BuildBadPack(folder, HELPER_PACK.Replace("/*HELPER*/",
				"private EffectStatus status; private void Helper(EffectRequest request) => Respond(request, status);"));

			Assert.Equal(0, Run("-a", dll));
			Assert.StartsWith("QA Report for Helper Pack", File.ReadAllText(Path.Combine(folder, "BadPack.txt")));
			Directory.Delete(folder, true);
		}

		[Fact]
		public void HelperFailingOnItsBranchButRespondingOnFallThroughHasDifferingOutcomes()
		{
			string folder = NewFolder();
			// Helper responds only when the code is go and falls through otherwise, so the warning
			// goes to Helper as CCPK6001, and StartEffect, which only forwards, gets no CCPK6000.
			string dll = BuildBadPack(folder, HELPER_PACK.Replace("/*HELPER*/",
				"private void Helper(EffectRequest request) { if (request.Code == \"go\") Respond(request, EffectStatus.Success); }"));

			Assert.Equal(0, Run("-a", dll));
			string report = File.ReadAllText(Path.Combine(folder, "BadPack.txt"));
			Assert.Contains("CCPK6001: Helper has paths with differing outcomes", report);
			Assert.DoesNotContain("CCPK6000", report);
			Directory.Delete(folder, true);
		}

		/// <summary>
		/// The first case has no -a at all and the second gives a whitespace path; both must return
		/// -1 and print only this message to standard error.
		/// </summary>
		[Theory]
		[InlineData("-d", "out")]
		[InlineData("-a", " ", "-c")]
		public void MissingPackAssemblyIsRejected(params string[] args)
		{
			int rc = 0;
			string error = Capture(true, () => rc = Run(args));

			Assert.Equal(-1, rc);
			Assert.Equal("Pack assembly path was null or blank.", error.Trim());
		}

		[Fact]
		public void PackThatCannotBeLoadedIsAFailure()
		{
			// The path is inside a new, empty folder, so the file cannot exist.
			Assert.Equal(-1, Run("-a", Path.Combine(NewFolder(), "Nope.dll")));
		}
	}
}
