/*
 * A command-line tool that compiles each pack folder's main source file into a DLL with Roslyn,
 * running the QA tool's analyzers alongside the compiler, then writes the DLL and its portable
 * PDB. After a successful build it can rename non-public members, sign the DLL with osslsigncode,
 * write the pack's menu JSON, generate a QA report and upload the DLL, each step switched on by an
 * option. Run returns the count of packs that failed, so zero means every pack built. Main returns
 * -1 when the arguments do not parse.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using CommandLine;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Diagnostics;
using Microsoft.CodeAnalysis.Emit;
using Microsoft.CodeAnalysis.Text;
using Mono.Cecil;
using Newtonsoft.Json;
using PriroTia.Common.Internal;
using PriroTia.Games.Packs.JSONTool;
using PriroTia.Games.Packs.QATool.Analyzers;

namespace PriroTia.Games.Packs.BuildTool
{
    /// <summary>
    /// Builds each pack found under --src: a pack is a folder holding a source file named like the folder
    /// (class = Game ID = file name). A line "// CCPragma {json}" in that file gives its CCPragma.
    /// </summary>
    static class Program
    {
        const string PRAGMA = "// CCPragma ";

        static int Main(string[] args)
        {
            int result = -1;
            // WithParsed runs only when parsing succeeds, so on bad arguments result keeps its -1.
            Parser.Default.ParseArguments<CmdOptions>(args).WithParsed(o => result = Run(o));
            return result;
        }

        internal static int Run(CmdOptions options)
        {
            // Interactive mode fills blank options before the blank-source check, so an unanswered
            // source prompt still ends with -1.
            if (options.Interactive) Ask(options);
            if (string.IsNullOrWhiteSpace(options.SrcPath))
            {
                Console.Error.WriteLine("Pack source path was null or blank.");
                return -1;
            }

            int failed = 0;
            // Without recursion the depth is 0, so only the source folder itself is considered,
            // and only if it holds .cs files.
            foreach (string folder in FindFolders(Path.GetFullPath(options.SrcPath), options.Recurse ? options.RecursionDepth : 0))
            {
                // A pack's main file must share its folder's name: folder Foo needs Foo/Foo.cs,
                // and that name also names the assembly and the output DLL.
                string source = Path.Combine(folder, Path.GetFileName(folder) + ".cs");
                if (!File.Exists(source))
                {
                    // With SkipMissing, a folder without a matching file is passed over instead of
                    // being counted as a failure.
                    if (options.SkipMissing) continue;
                    Console.Error.WriteLine($"Pack file missing: {source}");
                    failed++;
                }
                else if (!Build(options, source)) failed++;
            }
            return failed;
        }

        /// <summary>The source folder and, when recursing, its subfolders down to the given depth that hold C# files.</summary>
        static IEnumerable<string> FindFolders(string path, int depth)
        {
            // A folder is yielded only when it directly contains .cs files, but its subfolders are
            // searched either way.
            if (Directory.GetFiles(path, "*.cs").Length > 0) yield return path;
            if (depth <= 0) yield break;
            // bin and obj folders are skipped, and subfolders are visited sorted by path so the
            // build order is stable.
            foreach (string sub in Directory.GetDirectories(path).Where(d => !new[] { "bin", "obj" }.Contains(Path.GetFileName(d))).OrderBy(d => d))
                foreach (string folder in FindFolders(sub, depth - 1))
                    yield return folder;
        }

        static void Ask(CmdOptions options)
        {
            // Keeps any value already set and prompts only for blank ones; an empty answer becomes
            // null.
            string ask(string question, string value)
            {
                if (!string.IsNullOrWhiteSpace(value)) return value;
                Console.Write(question + ": ");
                string answer = Console.ReadLine()?.Trim();
                return string.IsNullOrEmpty(answer) ? null : answer;
            }
            options.SrcPath = ask("Pack source path", options.SrcPath);
            options.DestPath = ask("Pack dest path (blank: beside the source)", options.DestPath);
            if (!options.NoSign)
            {
                options.CertFile = ask("Certificate file (blank: don't sign)", options.CertFile);
                // A password is asked for only when a certificate was given and the password
                // option is exactly empty; a blank answer stays an empty string.
                if (options.CertFile != null && options.CertPass == "") options.CertPass = ask("Certificate password", null) ?? "";
            }
        }

        static bool Build(CmdOptions options, string source)
        {
            string name = Path.GetFileNameWithoutExtension(source);
            string folder = Path.GetDirectoryName(source);
            // Without a destination the DLL goes beside the source; the folder is created if it
            // does not exist.
            string dest = Path.GetFullPath(options.DestPath ?? folder);
            Directory.CreateDirectory(dest);
            string dll = Path.Combine(dest, name + ".dll");

            CCPragma pragma = File.ReadLines(source).Where(l => l.TrimStart().StartsWith(PRAGMA))
                .Select(l => JsonConvert.DeserializeObject<CCPragma>(l.TrimStart().Substring(PRAGMA.Length))).FirstOrDefault() ?? new CCPragma();

            // The main source comes first, then each include path resolved relative to the pack
            // folder. Each tree keeps its file path so diagnostics name the right file.
            IEnumerable<SyntaxTree> trees = new[] { source }.Concat((pragma.include ?? new string[0]).Select(f => Path.GetFullPath(Path.Combine(folder, f))))
                .Select(f => CSharpSyntaxTree.ParseText(SourceText.From(File.ReadAllText(f), Encoding.UTF8), new CSharpParseOptions(LanguageVersion.Latest), f));
            // References every assembly in the running runtime's trusted platform list, so packs
            // compile against the same framework the tool runs on.
            IEnumerable<MetadataReference> references = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")).Split(Path.PathSeparator)
                .Select(p => MetadataReference.CreateFromFile(p));
            Dictionary<string, ReportDiagnostic> warnings = new Dictionary<string, ReportDiagnostic>();
            // Ignores are applied before asError, so an ID listed in both ends up as an error.
            foreach (string id in pragma.warnings.ignore ?? new string[0]) warnings[id] = ReportDiagnostic.Suppress;
            foreach (string id in pragma.warnings.asError ?? new string[0]) warnings[id] = ReportDiagnostic.Error;

            CSharpCompilation compilation = CSharpCompilation.Create(name, trees, references,
                new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary, optimizationLevel: OptimizationLevel.Release, specificDiagnosticOptions: warnings));
            // Every concrete type in the analyzer assembly that carries
            // DiagnosticAnalyzerAttribute is instantiated and run.
            ImmutableArray<DiagnosticAnalyzer> analyzers = typeof(PriroTiaAnalyzerBase).Assembly.GetTypes()
                .Where(t => !t.IsAbstract && t.GetCustomAttribute<DiagnosticAnalyzerAttribute>() != null)
                .Select(t => (DiagnosticAnalyzer)Activator.CreateInstance(t)).ToImmutableArray();
            // Collects compiler and analyzer diagnostics at warning level or above; Result blocks
            // until analysis ends.
            List<Diagnostic> diagnostics = compilation.WithAnalyzers(analyzers).GetAllDiagnosticsAsync().Result
                .Where(d => d.Severity >= DiagnosticSeverity.Warning).ToList();

            using (MemoryStream pe = new MemoryStream(), pdb = new MemoryStream())
            {
                EmitResult result = compilation.Emit(pe, pdb, options: new EmitOptions(debugInformationFormat: DebugInformationFormat.PortablePdb));
                // Emit errors are added only when no diagnostic with the same text is already
                // listed, so each error is reported once.
                diagnostics.AddRange(result.Diagnostics.Where(d => d.Severity == DiagnosticSeverity.Error && !diagnostics.Any(e => e.ToString() == d.ToString())));
                foreach (Diagnostic d in diagnostics.Where(d => d.Severity == DiagnosticSeverity.Warning)) Console.WriteLine(d);
                List<Diagnostic> errors = diagnostics.Where(d => d.Severity == DiagnosticSeverity.Error).ToList();
                // The build fails when emit fails or any error exists, including analyzer errors
                // and warnings promoted by asError; no file is written in that case.
                if (!result.Success || errors.Count > 0)
                {
                    Console.Error.WriteLine($"{name}: build failed with {errors.Count} errors.");
                    if (options.Errors) foreach (Diagnostic d in errors) Console.Error.WriteLine(d);
                    return false;
                }
                // The PDB gets the DLL's base name, which the renaming step relies on when it
                // reads the symbols back.
                File.WriteAllBytes(dll, pe.ToArray());
                File.WriteAllBytes(Path.ChangeExtension(dll, ".pdb"), pdb.ToArray());
            }
            Console.WriteLine($"{name}: built {dll}");

            // Renaming runs before signing, since rewriting the DLL afterwards would leave the
            // signature not matching the file.
            if (options.Obfuscate) Obfuscate(dll);
            if (!options.NoSign && !Sign(options, dll)) return false;

            if (options.JSONDestination != null)
            {
                // A failed menu extraction or QA report fails this pack even though the DLL was
                // already written.
                if (!JSONBuilder.TryGetMenu(dll, out string json)) return false;
                Directory.CreateDirectory(options.JSONDestination);
                File.WriteAllText(Path.Combine(options.JSONDestination, name + ".json"), json);
            }
            if (options.QADestination != null &&
                new QATool.Program().GenerateReport(new QATool.CmdOptions { AsmPath = dll, SrcPath = source, DestPath = options.QADestination }, out _) != QATool.Program.RETURN.SUCCESS)
                return false;

            if (options.UploadServiceURL != null)
            {
                using FileStream stream = File.OpenRead(dll);
                // The upload result becomes the pack's result, so a failed upload counts as a
                // failure.
                bool uploaded = new S3Uploader(options.UploadServiceURL, options.UploadAccess, options.UploadSecret, options.UploadBucket)
                    .TryUpload(name + ".dll", stream).Result;
                Console.WriteLine($"{name}: upload {(uploaded ? "succeeded" : "failed")}");
                return uploaded;
            }
            return true;
        }

        /// <summary>Renames the non-public fields and methods that no [Obfuscation(Exclude = true)] keeps.</summary>
        static void Obfuscate(string dll)
        {
            // A type or member is kept when it carries the exclusion attribute with Exclude set to
            // true; a kept type's fields and methods are all left untouched as well.
            bool excluded(Mono.Cecil.ICustomAttributeProvider member) => member.CustomAttributes.Any(a => a.AttributeType.FullName == typeof(ObfuscationAttribute).FullName &&
                a.Properties.Any(p => p.Name == nameof(ObfuscationAttribute.Exclude) && (bool)p.Argument.Value));

            using AssemblyDefinition assembly = AssemblyDefinition.ReadAssembly(new MemoryStream(File.ReadAllBytes(dll)),
                new ReaderParameters { ReadSymbols = true, SymbolStream = new MemoryStream(File.ReadAllBytes(Path.ChangeExtension(dll, ".pdb"))) });
            // One counter spans all types, so every new name in the module is unique: _0, _1 and
            // so on.
            int n = 0;
            foreach (TypeDefinition type in assembly.MainModule.GetTypes().Where(t => !excluded(t)))
            {
                foreach (FieldDefinition field in type.Fields.Where(f => !f.IsPublic && !f.IsSpecialName && !excluded(f)))
                    field.Name = "_" + n++;
                // Public, virtual, special-name and constructor methods keep their names, since
                // overrides, accessors and outside callers bind to them by name.
                foreach (MethodDefinition method in type.Methods.Where(m => !m.IsPublic && !m.IsVirtual && !m.IsSpecialName && !m.IsConstructor && !excluded(m)))
                    method.Name = "_" + n++;
            }
            // Rewrites the DLL in place together with its symbols, so the PDB matches the renamed
            // members.
            assembly.Write(dll, new WriterParameters { WriteSymbols = true });
        }

        /// <summary>Authenticode-signs the assembly with osslsigncode; without a certificate nothing is signed.</summary>
        static bool Sign(CmdOptions options, string dll)
        {
            if (string.IsNullOrWhiteSpace(options.CertFile))
            {
                Console.WriteLine("No certificate given: not signed.");
                return true;
            }
            // The signed copy goes to a side file and replaces the DLL only when osslsigncode
            // exits with 0; otherwise the unsigned DLL stays and this pack fails.
            string signed = dll + ".signed";
            ProcessStartInfo start = new ProcessStartInfo("osslsigncode") { ArgumentList = { "sign", "-pkcs12", options.CertFile, "-pass", options.CertPass ?? "", "-in", dll, "-out", signed } };
            // With a time server set, -t adds a timestamp to the signature.
            if (options.TimeServer != null) { start.ArgumentList.Add("-t"); start.ArgumentList.Add(options.TimeServer); }
            using Process process = Process.Start(start);
            process.WaitForExit();
            if (process.ExitCode != 0) return false;
            File.Move(signed, dll, true);
            return true;
        }
    }
}
