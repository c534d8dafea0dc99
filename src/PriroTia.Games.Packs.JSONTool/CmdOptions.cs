/*
 * Holds the command-line switches that CommandLineParser fills from the arguments: where the pack
 * assembly is, where the JSON is written, and two flags. Program rejects a blank source path and
 * uses the source's folder when no destination is given.
 */
using CommandLine;

namespace PriroTia.Games.Packs.JSONTool;

public class CmdOptions
{
    [Option('s', "src", Required = false, HelpText = "Pack assembly path", Default = null)]
    public string SrcPath { get; set; }

    [Option('d', "dest", Required = false, HelpText = "JSON dest path", Default = null)]
    public string DestPath { get; set; }

    [Option('r', "recurse", Required = false, HelpText = "Recursively search for packs", Default = false)]
    public bool Recurse { get; set; }

    [Option('e', "errors", Required = false, HelpText = "Show build errors", Default = false)]
    public bool Errors { get; set; }
}
