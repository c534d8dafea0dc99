/*
 * Validates one pack assembly through PackStandards and writes a text QA report of its warnings,
 * returning a RETURN code that the static Main passes back as the process exit code. Main parses
 * the command line, runs GenerateReport, and calls WriteMasterReports only when that succeeded and
 * the master option is set. With master on, GenerateReport fills two shared buffers, the master
 * text and the byType warning lists. WriteMasterReports must come after every report it should
 * include, and it clears the master text when it finishes.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using PriroTia.Games;
using PriroTia.Common;
using PriroTia.Games.Packs.QATool.Analyzers;
using CommandLine;

namespace PriroTia.Games.Packs.QATool
{
    public class Program
    {
        /// <summary>
        /// Holds each game's full report text followed by a separator while master mode is on;
        /// WriteMasterReports writes it out, then reuses and clears it.
        /// </summary>
        readonly StringBuilder master = new StringBuilder();
        /// <summary>
        /// Groups every warning from each validated pack under its WarningType, paired with the
        /// game's ID, for the by-type master report.
        /// </summary>
        readonly Dictionary<WarningType, List<(string gameID, Warning warning)>> byType = new Dictionary<WarningType, List<(string gameID, Warning warning)>>();
        static readonly string REPORT_SEPARATOR = new string('=', 40);

        private static int Main(string[] args)
        {
            // If parsing fails, WithParsed never runs and this value is returned, which equals
            // RETURN.ERROR_EXCEPTION.
            int result = int.MinValue;
            Parser.Default
                .ParseArguments<CmdOptions>(args)
                .WithParsed(o =>
                {
                    // The enum value becomes the exit code: 0 on success, negative on failure.
                    result = (int)new Program().Main(o);
                });
            return result;
        }
        private RETURN Main(CmdOptions options)
        {
            RETURN r = GenerateReport(options, out string destPath);
            if (r == RETURN.SUCCESS)
            {
                // Master files go into this run's destination directory, and only after a
                // successful report.
                if (options.Master)
                    WriteMasterReports(destPath);
            }

            return r;
        }

        /// <summary>
        /// Returns ERROR_CANT_FIND_PACK when no assembly path is given or validation fails, and
        /// ERROR_EXCEPTION when anything throws; destPath is null after a blank path or an outer
        /// exception, otherwise it holds the normalized directory.
        /// </summary>
        public RETURN GenerateReport(CmdOptions options, out string destPath)
        {
            try
            {
                // check to see if source is specified.
                if (string.IsNullOrWhiteSpace(options.AsmPath))
                {
                    Console.Error.WriteLine("Pack assembly path was null or blank.");
                    destPath = null;
                    return RETURN.ERROR_CANT_FIND_PACK;
                }
                // set default destination path
                if (string.IsNullOrWhiteSpace(options.DestPath))
                {
                    // Without a destination, the report goes next to the assembly.
                    options.DestPath = Path.GetDirectoryName(options.AsmPath);
                }

                // The full path has trailing separators removed, then one separator is
                // appended so the destination is treated as a directory below.
                destPath = NormalizePath(Path.GetFullPath(options.DestPath.Trim('"'))) + Path.DirectorySeparatorChar;

                // When the pack can't be loaded or validated, nothing is written and
                // ERROR_CANT_FIND_PACK is returned.
                if (PackStandards.TryValidate(options.AsmPath, options.SrcPath, out var pack, out var report))
                {
                    try
                    {
                        // if it's a dir, then create it
                        if (destPath.Last() == Path.DirectorySeparatorChar)
                            Directory.CreateDirectory(destPath);

                        // if destPath is a directory
                        string writePath = Directory.Exists(destPath) ?
                            destPath + Path.GetFileNameWithoutExtension(options.AsmPath) + ".txt"
                            : destPath; // assume it's a path to a file 

                        int warningCount = report.WarningCount;
                        // The suppression line appears only when at least one warning was
                        // suppressed.
                        string suppressionMessage = report.SuppressionCount > 0 ?
                            $"{report.SuppressionCount} warnings were suppressed." + Environment.NewLine.Repeat(2) : string.Empty;
                        string warnings = warningCount > 0 ? string.Join(Environment.NewLine, report.Warnings) + Environment.NewLine.Repeat(2) : string.Empty;

                        if (options.Master)
                        {
                            // create a master list of all warnings, stored by WarningType.
                            // this is used to assemble the second report at the end.
                            foreach (var warning in report.Warnings)
                            {
                                if (!byType.TryGetValue(warning.Type, out var warningsByType))
                                    byType.Add(warning.Type, warningsByType = new List<(string gameID, Warning warning)>());

                                // The game ID tags each entry so the by-type report shows which
                                // game raised it.
                                warningsByType.Add((pack.Game.ID, warning));
                            }
                        }
                        string totalText = $"{warningCount} total warnings.";

                        string result = "QA Report for "
                            + pack.Game.Name
                            + Environment.NewLine.Repeat(3)
                            + suppressionMessage
                            + warnings + totalText;

                        // File.WriteAllText replaces any existing report at this path.
                        File.WriteAllText(writePath, result);
                        if (options.Console)
                            Console.WriteLine(result);

                        if (options.Master)
                        {
                            // This runs after the file write, so a write that throws leaves this
                            // game out of the by-game master text.
                            master.Append(result + Environment.NewLine.Repeat(2) + REPORT_SEPARATOR + Environment.NewLine.Repeat(2));
                        }
                    }
                    catch (Exception e)
                    {
                        // Exceptions while writing are logged here, while outer ones go to
                        // standard error.
                        Log.Error(e, false);
                        return RETURN.ERROR_EXCEPTION;
                    }
                }
                else
                    return RETURN.ERROR_CANT_FIND_PACK;

                return RETURN.SUCCESS;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                destPath = null;
                return RETURN.ERROR_EXCEPTION;
            }
        }

        public void WriteMasterReports(string destPath)
        {
            // The by-game file is written first, because the same builder is then cleared and
            // refilled for the by-type file.
            File.WriteAllText(Path.Combine(destPath, "qa_master_report_by_game.txt"), master.ToString());

            master.Clear();
            foreach (var kvp in byType)
            {
                // Each type section starts with its diagnostic ID, then one gameID : warning line
                // per entry.
                master.Append(kvp.Key.ToDiagnosticID() + Environment.NewLine.Repeat(2));
                foreach (var (gameID, warning) in kvp.Value)
                {
                    master.Append($"{gameID} : {warning}" + Environment.NewLine);
                }
                master.Append(Environment.NewLine + REPORT_SEPARATOR + Environment.NewLine.Repeat(2));
            }
            File.WriteAllText(Path.Combine(destPath, "qa_master_report_by_type.txt"), master.ToString());
            // The builder is left empty, but byType is not cleared, so a later call writes its
            // entries again.
            master.Clear();
        }

        private static string NormalizePath(string path)
        {
            // For example /tmp/out/ becomes /tmp/out.
            return Path.GetFullPath(new Uri(path).LocalPath)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        /// <summary>
        /// Returned by the static Main as the process exit code.
        /// </summary>
        public enum RETURN
        {
            SUCCESS = 0,
            ERROR_CANT_FIND_PACK = -1,
            ERROR_EXCEPTION = int.MinValue
        }
    }
}
