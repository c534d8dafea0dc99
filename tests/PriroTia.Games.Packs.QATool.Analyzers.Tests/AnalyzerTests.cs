/*
 * Tests the QA analyzers and their code fixes by compiling pack sources in memory with Roslyn
 * against the framework and PriroTia.Common. FAULTY holds packs that trip each analyzer, CLEAN
 * holds counterparts that must trip none, and Pack wraps given members in a single Demo class for
 * narrower cases. Analyze asserts that a source compiles without errors before it runs one
 * analyzer. ApplyFix runs an analyzer, gathers the code actions a fix provider registers, applies
 * the one with the given title and asserts that the fixed project no longer has that analyzer's
 * diagnostics; results are compared with whitespace removed.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CodeActions;
using Microsoft.CodeAnalysis.CodeFixes;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Diagnostics;
using Xunit;

namespace PriroTia.Games.Packs.QATool.Analyzers.Tests
{
    public class AnalyzerTests
    {
        /// <summary>
        /// Pack sources compile against the framework and the real PriroTia.Common assembly.
        /// </summary>
        private static readonly MetadataReference[] REFERENCES = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")).Split(Path.PathSeparator)
            .Where(p => Path.GetDirectoryName(p) == Path.GetDirectoryName(typeof(object).Assembly.Location))
            .Append(typeof(PriroTia.Common.Effect).Assembly.Location)
            .Select(p => MetadataReference.CreateFromFile(p)).ToArray();

        /// <summary>
        /// The blank last line gives USINGS a trailing newline, so the namespace that follows
        /// starts on its own line. The alias lets sources write LoginPromptType without its
        /// enclosing interface.
        /// </summary>
        private const string USINGS = """
            using System;
            using System.Collections.Generic;
            using ConnectorLib;
            using ConnectorLib.Inject.VersionProfiles;
            using ConnectorLib.Memory;
            using PriroTia.Common;
            using PriroTia.Games;
            using PriroTia.Games.Packs;
            using LoginPromptType = PriroTia.Games.Packs.ISimplePipelinePack.LoginPromptType;

            """;

        /// <summary>
        /// Appended right after a class name, as in Faulty{{CTOR}}, it forms a constructor that
        /// passes its three arguments to the base class.
        /// </summary>
        private const string CTOR = "(UserRecord p, Func<PriroTiaBlock, bool> r, Action<object> s) : base(p, r, s) { }";

        /// <summary>
        /// The $$ raw string reads {{CTOR}} as an interpolation while single braces stay literal
        /// C#. The packs hold, among other things, a game ID unlike the class name, malformed and
        /// case-duplicated effect IDs, effects without alignment, an empty ROMTable, a new Random,
        /// an uncached AOB chain, unchecked connector calls and calls of mismatched size, failure
        /// responses with no reason or a 101-character reason, an inject pack without version
        /// profiles, and TCP packs with MessageFormat, a login prompt naming Host and Port while
        /// overriding both, and a LoginErrorHandler. The line layout of this text fixes the
        /// StartEffect position checked in Diagnostics_FillTheirMessages.
        /// </summary>
        private static readonly string FAULTY = USINGS + $$"""
            namespace PriroTia.Games.Packs.Other
            {
                public class Faulty : SNESEffectPack
                {
                    public Faulty{{CTOR}}
                    public override Game Game { get; } = new Game("2Faulty", "Faulty", "SNES", ConnectorType.SNESConnector);
                    public override EffectList Effects { get; } = new EffectList(new[]
                    {
                        new Effect("Fire (30 seconds)", "fire"),
                        new Effect("Ice", "bad id") { Alignment = (Alignment)Morality.Neutral + Orderliness.Neutral },
                        new Effect("Hot", "FIRE") { Alignment = (Alignment)Morality.Neutral + Orderliness.Neutral },
                    });
                    public override ROMTable ROMTable => new ROMTable();
                    protected override bool IsReady(EffectRequest request) => true;
                    protected override GameState GetGameState() => GameState.Ready;
                    public override bool StopEffect(EffectRequest request) => true;
                    public override bool StopAllEffects() => true;
                    private AddressChain<SNESConnector> _lives;
                    public override void StartEffect(EffectRequest request)
                    {
                        var rng = new Random();
                        Connector.Write8(0x7E0010, 1);
                        _lives = AddressChain<SNESConnector>.AOB(Connector, 0, 16, "AA ?? CC");
                        if (Connector.Read16(0x7E0010, out ushort lives)) Respond(request, EffectStatus.FailTemporary);
                        Respond(request, EffectStatus.FailPermanent, "{{new string('x', 101)}}");
                    }
                }
                public class FaultyInject : InjectEffectPack
                {
                    public FaultyInject(UserRecord p, Func<PriroTiaBlock, bool> r, Action<string> s) : base(p, r, s) { }
                    public override Game Game => new Game("FaultyInject", "Faulty", "PC", ConnectorType.InjectConnector);
                    public override EffectList Effects => new EffectList(new Effect[0]);
                    public override void StartEffect(EffectRequest request) => Respond(request, EffectStatus.Success);
                }
                public class FaultyTcp : SimpleTCPPack<ConnectorBase>
                {
                    public FaultyTcp{{CTOR}}
                    public override Game Game => new Game("FaultyTcp", "Faulty", "PC", ConnectorType.SimpleTCPServerConnector);
                    public override EffectList Effects => new EffectList(new Effect[0]);
                    public override void StartEffect(EffectRequest request) => Respond(request, EffectStatus.Success);
                    public override string MessageFormat => "text";
                    public override LoginPromptType LoginPrompt => LoginPromptType.Host | LoginPromptType.Port;
                    public override string Host => "localhost";
                    public override ushort Port => 1234;
                }
                public class FaultyHandler : SimpleTCPPack<ConnectorBase>
                {
                    public FaultyHandler{{CTOR}}
                    public override Game Game => new Game("FaultyHandler", "Faulty", "PC", ConnectorType.SimpleTCPServerConnector);
                    public override EffectList Effects => new EffectList(new Effect[0]);
                    public override void StartEffect(EffectRequest request) => Respond(request, EffectStatus.Success);
                    public override Func<string, string> LoginErrorHandler => m => m;
                }
            }
            """;

        /// <summary>
        /// Mirrors FAULTY with forms that every analyzer in the theory must accept: the RNG
        /// property, a cached AOB chain, a checked Write8, a failure with a reason, a filled
        /// ROMTable, alignment and duration on effects, calls to base in the overrides, a
        /// VersionProfiles list on the inject pack, and a TCP pack whose prompt does not name its
        /// overridden Host.
        /// </summary>
        private static readonly string CLEAN = USINGS + $$"""
            namespace PriroTia.Games.Packs.Clean
            {
                public class Clean : SNESEffectPack
                {
                    public Clean{{CTOR}}
                    public override Game Game { get; } = new Game("Clean", "Clean", "SNES", ConnectorType.SNESConnector);
                    public override EffectList Effects { get; } = new EffectList(new[]
                    {
                        new Effect("Fire", "fire") { Alignment = (Alignment)Morality.Harmful + Orderliness.Neutral, Duration = 30 },
                    });
                    public override ROMTable ROMTable => new ROMTable(new ROMInfo("Clean (USA)", null, "0123"));
                    protected override GameState GetGameState() => Connector.Read8(0x7E0010, out byte b) && b == 1 ? GameState.Ready : GameState.Menu;
                    public override bool StopEffect(EffectRequest request) => base.StopEffect(request);
                    public override bool StopAllEffects() => base.StopAllEffects();
                    private AddressChain<SNESConnector> _lives;
                    public override void StartEffect(EffectRequest request)
                    {
                        int pick = RNG.Next(3);
                        _lives = AddressChain<SNESConnector>.AOB(Connector, 0, 16, "AA ?? CC").Cache();
                        if (Connector.Write8(0x7E0010, (byte)pick)) Respond(request, EffectStatus.Success);
                        else Respond(request, EffectStatus.FailTemporary, "The game is busy.");
                    }
                }
                public class CleanInject : InjectEffectPack
                {
                    public CleanInject(UserRecord p, Func<PriroTiaBlock, bool> r, Action<string> s) : base(p, r, s) { VersionProfiles = new List<VersionProfile> { new VersionProfile() }; }
                    public override Game Game => new Game("CleanInject", "Clean", "PC", ConnectorType.InjectConnector);
                    public override EffectList Effects => new EffectList(new Effect[0]);
                    public override void StartEffect(EffectRequest request) => Respond(request, EffectStatus.Success);
                    protected override GameState GetGameState() => base.GetGameState();
                    public override bool StopAllEffects() => base.StopAllEffects();
                }
                public class CleanTcp : SimpleTCPPack<ConnectorBase>
                {
                    public CleanTcp{{CTOR}}
                    public override Game Game => new Game("CleanTcp", "Clean", "PC", ConnectorType.SimpleTCPServerConnector);
                    public override EffectList Effects => new EffectList(new Effect[0]);
                    public override void StartEffect(EffectRequest request) => Respond(request, EffectStatus.Success);
                    public override LoginPromptType LoginPrompt => LoginPromptType.Password;
                    public override string Host => "localhost";
                    public override Func<string, string> LoginErrorHandler => m => "Login failed: " + m;
                }
            }
            """;

        /// <summary>
        /// Analyzers are taken as the compiler takes them: the [DiagnosticAnalyzer] types of the
        /// assembly.
        /// </summary>
        private static DiagnosticAnalyzer Analyzer(string name) => (DiagnosticAnalyzer)Activator.CreateInstance(
            typeof(PriroTiaAnalyzerBase).Assembly.GetTypes().Single(t => t.Name == name && t.GetCustomAttribute<DiagnosticAnalyzerAttribute>() != null));

        /// <summary>
        /// Only errors are rejected, and compiler warnings are allowed. GetAnalyzerDiagnosticsAsync
        /// returns only the given analyzer's diagnostics, not the compiler's own.
        /// </summary>
        private static async Task<Diagnostic[]> Analyze(Compilation compilation, DiagnosticAnalyzer analyzer)
        {
            Assert.Empty(compilation.GetDiagnostics().Where(d => d.Severity == DiagnosticSeverity.Error));
            return (await compilation.WithAnalyzers(ImmutableArray.Create(analyzer)).GetAnalyzerDiagnosticsAsync()).ToArray();
        }

        /// <summary>
        /// Wraps one source as the single tree of a library compilation named Pack.
        /// </summary>
        private static Task<Diagnostic[]> Analyze(string source, DiagnosticAnalyzer analyzer) => Analyze(CSharpCompilation.Create("Pack",
            new[] { CSharpSyntaxTree.ParseText(source) }, REFERENCES, new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary)), analyzer);

        /// <summary>
        /// Each analyzer runs over both FAULTY and CLEAN; the second column lists the distinct IDs
        /// that FAULTY must produce.
        /// </summary>
        [Theory]
        [InlineData("CreatesNewSystemRandom", "CCPK5003")]
        [InlineData("EffectDefinition", "CCPK2000 CCPK2001 CCPK2002 CCPK2003 CCPK2004")]
        [InlineData("EmptyROMTable", "CCPK1008")]
        [InlineData("GameDefinition", "CCPK1000 CCPK1001 CCPK1007")]
        [InlineData("InconsistentConnectorCallSize", "CCPK4001")]
        [InlineData("IsReadyGameState", "CCPK5001 CCPK5002 CCPK5004")]
        [InlineData("LoginPromptClash", "CCPK1004 CCPK1005 CCPK1006")]
        [InlineData("MessageFormat", "CCPK8000")]
        [InlineData("RespondFailure", "CCPK7000 CCPK7001")]
        [InlineData("StopAllEffects", "CCPK5006 CCPK5007")]
        [InlineData("StopEffect", "CCPK5005")]
        [InlineData("UncachedAddressChainAOB", "CCPK4100")]
        [InlineData("UnusedConnectorCallReturn", "CCPK4000")]
        [InlineData("VersionProfile", "CCPK1003")]
        public async Task Analyzer_ReportsTheFaultyPack_AndNotTheCleanOne(string analyzer, string expected)
        {
            var faulty = await Analyze(FAULTY, Analyzer(analyzer));
            // Distinct and OrderBy reduce the result to the sorted set of IDs, so repeats of one
            // ID count once; the expected lists are written in ascending order to match.
            Assert.Equal(expected.Split(' '), faulty.Select(d => d.Id).Distinct().OrderBy(id => id));
            Assert.All(faulty, d => Assert.Equal("PriroTia", d.Descriptor.Category));
            // Selecting ToString makes a failure show the full text of any unexpected diagnostic.
            Assert.Empty((await Analyze(CLEAN, Analyzer(analyzer))).Select(d => d.ToString()));
        }

        [Fact]
        public async Task Diagnostics_FillTheirMessages()
        {
            // Messages from two analyzers run over FAULTY are pooled; each expected message only
            // has to appear somewhere in the pool.
            var messages = (await Analyze(FAULTY, Analyzer("RespondFailure"))).Concat(await Analyze(FAULTY, Analyzer("InconsistentConnectorCallSize")))
                .Select(d => d.GetMessage()).ToArray();
            // 33 is the one-based line of the FailTemporary Respond in the combined USINGS and
            // FAULTY text, so adding or removing lines above it changes this message.
            Assert.Contains("StartEffect:33 responds with a failure status but gives no reason", messages);
            // In Faulty, 0x7E0010 is both written with Write8 and read with Read16, and the
            // message prints the address as eight hex digits.
            Assert.Contains("Expression: accesses address 007E0010 with differing sizes", messages);
        }

        [Fact]
        public void Warning_ComparesByTypeAndArgs_AndPrintsOneLine()
        {
            // The two names are the same warning type.
            Assert.Equal(WarningType.CCPK1000, WarningType.NamespaceIDMismatch);
            Assert.Equal("CCPK1000", WarningType.NamespaceIDMismatch.ToDiagnosticID());
            var warnings = new List<Warning> { WarningType.CCPK4001.ToWarning("Init", 3, "0010") };
            // Warnings compare equal by type and arguments, so a second instance with the same
            // arguments is found and one with a different second argument is not.
            Assert.Contains(WarningType.CCPK4001.ToWarning("Init", 3, "0010"), warnings);
            Assert.DoesNotContain(WarningType.CCPK4001.ToWarning("Init", 4, "0010"), warnings);
            Assert.Equal("CCPK4001: Init:3 accesses address 0010 with differing sizes", warnings[0].ToString());
            // With no arguments, the message placeholders stay as written.
            Assert.Equal("CCPK7000: {0}:{1} responds with a failure status but gives no reason", WarningType.CCPK7000.ToWarning().ToString());
        }

        /// <summary>
        /// The class is always Demo. ns and id default to Demo and can be set apart to make the
        /// namespace or game ID differ from the class name. Only the first line of members gets the
        /// template's indentation, which does not matter because results are compared with
        /// whitespace removed.
        /// </summary>
        private static string Pack(string baseType, string members, string ns = "Demo", string id = "Demo") => USINGS + $$"""
            namespace PriroTia.Games.Packs.{{ns}}
            {
                public class Demo : {{baseType}}
                {
                    public Demo{{CTOR}}
                    public override Game Game { get; } = new Game("{{id}}", "Demo", "SNES", ConnectorType.SNESConnector);
                    {{members}}
                }
            }
            """;

        private const string START = "public override void StartEffect(EffectRequest request) => Respond(request, EffectStatus.Success);";

        /// <summary>
        /// The trailing newline keeps the following member on a line of its own.
        /// </summary>
        private const string EFFECTS = "public override EffectList Effects => new EffectList(new Effect[0]);\n";

        /// <summary>
        /// Unlike the theory above, this compares the exact sequence of IDs, so repeats and their
        /// order count. A ROMTable filled through a collection initializer passes, while hiding
        /// ROMTable with an empty ROMInfo array is reported. A LoginPrompt field that hides the
        /// property yields three CCPK1004 reports. A Write8 inside an if body is reported, and so
        /// is an Effect created as a field of a nested class.
        /// </summary>
        [Theory]
        [InlineData("EmptyROMTable", "SNESEffectPack", EFFECTS + START + "\npublic override ROMTable ROMTable => new ROMTable() { Entries = { new ROMInfo(\"Demo (USA)\", null, \"0123\") } };", "")]
        [InlineData("EmptyROMTable", "SNESEffectPack", EFFECTS + START + "\npublic new ROMInfo[] ROMTable => new ROMInfo[] { };", "CCPK1008")]
        [InlineData("LoginPromptClash", "SimpleTCPPack<ConnectorBase>", EFFECTS + START + "\npublic new LoginPromptType LoginPrompt = LoginPromptType.Host;\npublic override string Host => \"localhost\";", "CCPK1004 CCPK1004 CCPK1004")]
        [InlineData("UnusedConnectorCallReturn", "SNESEffectPack", EFFECTS + "public override void StartEffect(EffectRequest request) { if (request != null) Connector.Write8(0x7E0010, 1); Respond(request, EffectStatus.Success); }", "CCPK4000")]
        [InlineData("EffectDefinition", "SNESEffectPack", EFFECTS + START + "\nprivate class Inner { public Effect Ice = new Effect(\"Ice\", \"ice\"); }", "CCPK2002")]
        public async Task Analyzer_ReportsExactlyTheFaultsOfThePack(string analyzer, string baseType, string members, string expected)
        {
            var ids = (await Analyze(Pack(baseType, members), Analyzer(analyzer))).Select(d => d.Id);
            // RemoveEmptyEntries turns an empty expected string into no IDs.
            Assert.Equal(expected.Split(' ', StringSplitOptions.RemoveEmptyEntries), ids);
        }

        /// <summary>
        /// Each row gives the analyzer, the fix provider name without its CodeFixProvider suffix,
        /// the action title, the base type, and the members before and after the fix. The RNG rows
        /// cover a plain local, a parameter named RNG that makes the fix write this.RNG, an
        /// existing this.RNG use left alone, and another instance's RNG left alone. The alignment
        /// rows cover an effect in an array and one passed to list.Add.
        /// </summary>
        public static IEnumerable<object[]> Fixes => new[]
        {
            new object[] { "CreatesNewSystemRandom", "CreatesNewSystemRandom", "Use RNG property (remove local variable)", "SNESEffectPack",
                "public override EffectList Effects => new EffectList(new Effect[0]);\npublic override void StartEffect(EffectRequest request) { var rng = new Random(); Respond(request, EffectStatus.Success, rng.Next(3).ToString()); }",
                "public override EffectList Effects => new EffectList(new Effect[0]);\npublic override void StartEffect(EffectRequest request) { Respond(request, EffectStatus.Success, RNG.Next(3).ToString()); }" },
            new object[] { "CreatesNewSystemRandom", "CreatesNewSystemRandom", "Use RNG property (remove local variable)", "SNESEffectPack",
                EFFECTS + START + "\nprivate int Roll(int RNG) { var rng = new Random(); return rng.Next(RNG); }",
                EFFECTS + START + "\nprivate int Roll(int RNG) { return this.RNG.Next(RNG); }" },
            new object[] { "CreatesNewSystemRandom", "CreatesNewSystemRandom", "Use RNG property (remove local variable)", "SNESEffectPack",
                EFFECTS + "public override void StartEffect(EffectRequest request) { var rng = new Random(); Respond(request, EffectStatus.Success, rng.Next(3).ToString()); }\nprivate int Roll(int RNG) => this.RNG.Next(RNG);",
                EFFECTS + "public override void StartEffect(EffectRequest request) { Respond(request, EffectStatus.Success, RNG.Next(3).ToString()); }\nprivate int Roll(int RNG) => this.RNG.Next(RNG);" },
            new object[] { "CreatesNewSystemRandom", "CreatesNewSystemRandom", "Use RNG property (remove local variable)", "SNESEffectPack",
                EFFECTS + "public override void StartEffect(EffectRequest request) { var rng = new Random(); Respond(request, EffectStatus.Success, rng.Next(3).ToString()); }\nprivate int Roll(Demo other) => other.RNG?.Next(6) ?? 0;",
                EFFECTS + "public override void StartEffect(EffectRequest request) { Respond(request, EffectStatus.Success, RNG.Next(3).ToString()); }\nprivate int Roll(Demo other) => other.RNG?.Next(6) ?? 0;" },
            new object[] { "EffectDefinition", "EffectAlignment", "Add default alignment", "SNESEffectPack",
                "public override EffectList Effects => new EffectList(new[] { new Effect(\"Ice\", \"ice\") });\n" + START,
                "public override EffectList Effects => new EffectList(new[] { new Effect(\"Ice\", \"ice\") { Alignment = (Alignment)Morality.Neutral + Orderliness.Neutral } });\n" + START },
            new object[] { "EffectDefinition", "EffectAlignment", "Add default alignment", "SNESEffectPack",
                "public override EffectList Effects { get { var list = new EffectList(new Effect[0]); list.Add(new Effect(\"Ice\", \"ice\")); return list; } }\n" + START,
                "public override EffectList Effects { get { var list = new EffectList(new Effect[0]); list.Add(new Effect(\"Ice\", \"ice\") { Alignment = (Alignment)Morality.Neutral + Orderliness.Neutral }); return list; } }\n" + START },
            new object[] { "LoginPromptClash", "LoginPromptClash", "Remove Host flag from LoginPrompt", "SimpleTCPPack<ConnectorBase>",
                "public override EffectList Effects => new EffectList(new Effect[0]);\n" + START + "\npublic override LoginPromptType LoginPrompt => LoginPromptType.Host | LoginPromptType.Password;\npublic override string Host => \"localhost\";",
                "public override EffectList Effects => new EffectList(new Effect[0]);\n" + START + "\npublic override LoginPromptType LoginPrompt => LoginPromptType.Password;\npublic override string Host => \"localhost\";" },
            new object[] { "MessageFormat", "MessageFormat", "Remove MessageFormat property", "SimpleTCPPack<ConnectorBase>",
                "public override EffectList Effects => new EffectList(new Effect[0]);\n" + START + "\npublic override string MessageFormat => \"text\";",
                "public override EffectList Effects => new EffectList(new Effect[0]);\n" + START },
        };

        /// <summary>
        /// Fixes the diagnostics in source; other, when given, is a second file of the pack, and
        /// the result is then both files' text.
        /// </summary>
        private static async Task<string> ApplyFix(string analyzer, string fix, string title, string source, string other = null)
        {
            using var workspace = new AdhocWorkspace();
            // The project gets the same options and references as the string-based Analyze, so
            // diagnostics match those runs.
            var document = workspace.AddProject("Pack", LanguageNames.CSharp)
                .WithCompilationOptions(new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary))
                .AddMetadataReferences(REFERENCES).AddDocument("Pack.cs", source);
            // Adding a document yields a new project and solution, so document is looked up again
            // by its ID in that project; otherwise the fix would run against a solution without
            // Other.cs.
            if (other != null) document = document.Project.AddDocument("Other.cs", other).Project.GetDocument(document.Id);
            // Analyze also asserts that the starting project compiles without errors.
            var diagnostics = await Analyze(await document.Project.GetCompilationAsync(), Analyzer(analyzer));
            // The provider type is found in the analyzer assembly by the name fix followed by
            // CodeFixProvider, and exactly one such type must exist.
            var fixer = (CodeFixProvider)Activator.CreateInstance(typeof(PriroTiaAnalyzerBase).Assembly.GetTypes().Single(t => t.Name == fix + "CodeFixProvider"));
            var actions = new List<CodeAction>();
            var tree = await document.GetSyntaxTreeAsync();
            // Only diagnostics the provider can fix and that lie in Pack.cs are offered to it, and
            // every action it registers is collected.
            foreach (var diagnostic in diagnostics.Where(d => fixer.FixableDiagnosticIds.Contains(d.Id) && d.Location.SourceTree == tree))
                await fixer.RegisterCodeFixesAsync(new CodeFixContext(document, diagnostic, (a, _) => actions.Add(a), CancellationToken.None));
            // First throws if no collected action has the title, which fails the test.
            var operations = await actions.First(a => a.Title == title).GetOperationsAsync(CancellationToken.None);
            // The action must produce exactly one ApplyChangesOperation, whose solution holds the
            // fixed documents.
            var changed = operations.OfType<ApplyChangesOperation>().Single().ChangedSolution;
            var fixedDocument = changed.GetDocument(document.Id);
            // The fixed pack still compiles and no longer has the fault.
            Assert.Empty(await Analyze(await fixedDocument.Project.GetCompilationAsync(), Analyzer(analyzer)));
            // The texts of all the project's documents are joined in project order, Pack.cs then
            // Other.cs, which the partial-class comparison relies on.
            return string.Concat(await Task.WhenAll(fixedDocument.Project.Documents.Select(async d => (await d.GetTextAsync()).ToString())));
        }

        /// <summary>
        /// Removes all whitespace, so comparisons ignore line breaks and indentation, including any
        /// whitespace inside string literals.
        /// </summary>
        private static string Squeeze(string text) => Regex.Replace(text, @"\s+", "");

        [Theory]
        [MemberData(nameof(Fixes))]
        public async Task CodeFix_ChangesThePackAsItsTitleSays(string analyzer, string fix, string title, string baseType, string before, string after)
        {
            // Both sides go through Pack with the same base type, so only the members differ.
            Assert.Equal(Squeeze(Pack(baseType, after)), Squeeze(await ApplyFix(analyzer, fix, title, Pack(baseType, before))));
        }

        [Fact]
        public async Task GameDefinitionFix_RenamesTheClassToTheGameID()
        {
            var members = "public override EffectList Effects => new EffectList(new Effect[0]);\n" + START;
            // The namespace and game ID are Dmo while the class is Demo, so the fix renames the
            // class and its constructor to match.
            var result = await ApplyFix("GameDefinition", "GameDefinition", "Rename class to 'Dmo'", Pack("SNESEffectPack", members, "Dmo", "Dmo"));
            // Replacing "Demo(" and "class Demo" changes the constructor and the declaration but
            // leaves the game name argument "Demo" as it is.
            Assert.Equal(Squeeze(Pack("SNESEffectPack", members, "Dmo", "Dmo").Replace("Demo(", "Dmo(").Replace("class Demo", "class Dmo")), Squeeze(result));
        }

        [Fact]
        public async Task GameDefinitionFix_ChangesTheGameIDInTheOtherFileOfAPartialClass()
        {
            // The Game property is removed from Pack.cs and the class is made partial, so the game
            // ID Dmo appears only in the second file.
            var pack = Pack("SNESEffectPack", EFFECTS + START).Replace("public override Game Game { get; } = new Game(\"Demo\", \"Demo\", \"SNES\", ConnectorType.SNESConnector);", "")
                .Replace("public class Demo", "public partial class Demo");
            var game = USINGS + "namespace PriroTia.Games.Packs.Demo { public partial class Demo { public override Game Game { get; } = new Game(\"Dmo\", \"Demo\", \"SNES\", ConnectorType.SNESConnector); } }";
            var result = await ApplyFix("GameDefinition", "GameDefinition", "Unify to class name 'Demo'", pack, game);
            // The fix changes the ID in Other.cs to the class name and leaves Pack.cs unchanged.
            Assert.Equal(Squeeze(pack + game.Replace("\"Dmo\"", "\"Demo\"")), Squeeze(result));
        }
    }
}
