/*
 * Declares the command-line switches for the build tool; the CommandLine library's attribute-based
 * parser fills these properties, with each Option attribute giving the short letter, long name,
 * default and help text, so every setting starts at its default unless passed.
 */
using Newtonsoft.Json;
using CommandLine;

namespace PriroTia.Games.Packs.BuildTool
{
    class CmdOptions
    {
        [Option('i', "interactive", Default = false, HelpText = "Interactive CLI mode")]
        public bool Interactive { get; set; }

        /// <summary>
        /// With no Default given, this flag is false unless the switch appears.
        /// </summary>
        [Option('n', "nosign", HelpText = "Don't sign the assemblies")]
        public bool NoSign { set; get; }

        [Option('c', "cert", Default = null, HelpText = "Certificate file")]
        public string CertFile { set; get; }

        /// <summary>
        /// Defaults to an empty string rather than null, so an omitted password still yields a
        /// usable string.
        /// </summary>
        [Option('p', "pass", Default = "", HelpText = "Certificate password")]
        public string CertPass { set; get; }

        [Option('t', "timeServer", Default = null, HelpText = "Timestamp server")]
        public string TimeServer { set; get; }

        /// <summary>
        /// Has only a short name, so it can be set with -m alone.
        /// </summary>
        [Option('m', HelpText = "Ignore missing pack files")]
        public bool SkipMissing { get; set; }

        [Option('s', "src", Default = null, HelpText = "Pack source path")]
        public string SrcPath { set; get; }

        [Option('d', "dest", Default = null, HelpText = "Pack dest path")]
        public string DestPath { set; get; }

        [Option('r', "recurse", Default = false, HelpText = "Resursively search for packs")]
        public bool Recurse { set; get; }

        /// <summary>
        /// The int.MaxValue default leaves recursive search effectively unbounded unless a smaller
        /// depth is passed.
        /// </summary>
        [Option("rdepth", Default = int.MaxValue, HelpText = "Maximum recursive search depth")]
        public int RecursionDepth { set; get; }

        [Option('e', "errors", Default = false, HelpText = "Show build errors")]
        public bool Errors { set; get; }

        [Option('o', "obfuscate", Default = false, HelpText = "Obfuscate output assembly")]
        public bool Obfuscate { set; get; }

        /// <summary>
        /// These four upload settings all default to null when not supplied.
        /// </summary>
        [Option("upu", Default = null, HelpText = "Upload service URL")]
        public string UploadServiceURL { set; get; }

        [Option("upa", Default = null, HelpText = "Upload access key")]
        public string UploadAccess { set; get; }

        [Option("ups", Default = null, HelpText = "Upload secret key")]
        public string UploadSecret { set; get; }

        [Option("upb", Default = null, HelpText = "Upload bucket name")]
        public string UploadBucket { set; get; }

        [Option("json", Default = null, HelpText = "Menu JSON destination")]
        public string JSONDestination { set; get; }

        [Option("qa", Default = null, HelpText = "QA report destination")]
        public string QADestination { set; get; }
    }
}
