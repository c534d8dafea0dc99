/*
 * Declares the command-line switches that the CommandLine library binds into a CmdOptions
 * instance: a pack assembly or source path, a report destination, and flags for console output, a
 * master report, recursive pack search and build errors.
 */
using CommandLine;

namespace PriroTia.Games.Packs.QATool
{
	public class CmdOptions
	{
		/// <summary>
		/// With no Default given, AsmPath stays null when the switch is omitted.
		/// </summary>
		[Option('a', "asm", Required = false, HelpText = "Pack assembly path")]
		public string AsmPath { get; set; }

		[Option('s', "src", Default = null, Required = false, HelpText = "Pack source path")]
		public string SrcPath { get; set; }

		[Option('d', "dest", Default = null, Required = false, HelpText = "Report dest path")]
		public string DestPath { get; set; }

		[Option('c', "console", Default = false, Required = false, HelpText = "Output to console")]
		public bool Console { get; set; }

		[Option('m', "master", Default = false, Required = false, HelpText = "Generate master report")]
		public bool Master { get; set; }

		[Option('r', "recurse", Default = false, Required = false, HelpText = "Recursively search for packs")]
		public bool Recurse { get; set; }

		[Option('e', "errors", Default = false, Required = false, HelpText = "Show build errors")]
		public bool Errors { get; set; }
	}
}
