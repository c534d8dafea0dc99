/*
 * Command-line entry point that turns one pack assembly into a menu JSON file. Arguments are
 * parsed into CmdOptions, the paths are resolved, and JSONBuilder builds the JSON, which is
 * written as <assembly name>.json in the destination folder. The result comes back as a RETURN
 * code, with int.MinValue when parsing fails.
 */
using CommandLine;
using PriroTia.Common;
using System;
using System.IO;
using System.Linq;

namespace PriroTia.Games.Packs.JSONTool
{
	public class Program
	{
		private static int Main(string[] args)
		{
			int? result = null;
			// WithParsed runs only when parsing succeeds, so result stays null for bad arguments
			// and the process returns int.MinValue.
			Parser.Default.ParseArguments<CmdOptions>(args).WithParsed(o => result = (int)Main(o));
			return result ?? int.MinValue;
		}

		public static RETURN Main(CmdOptions options)
		{
			try
			{
				if (String.IsNullOrWhiteSpace(options.SrcPath))
				{
					Console.Error.WriteLine("Pack assembly path was null or blank.");
					return RETURN.ERROR_CANT_FIND_PACK;
				}

				if (String.IsNullOrWhiteSpace(options.DestPath))
				{
					// With no destination, the JSON goes beside the assembly: src C:\packs\Foo.dll
					// gives C:\packs\Foo.json.
					options.DestPath = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(options.SrcPath));
				}

				string src = System.IO.Path.GetFullPath(options.SrcPath);
				// Surrounding quotes are trimmed from the destination, since shell quoting can
				// leave them in the argument.
				string dst = System.IO.Path.GetFullPath(options.DestPath.Trim('"'));
				// Given a trailing separator so it is always treated as a folder.
				dst = NormalizePath(dst) + System.IO.Path.DirectorySeparatorChar;

				if (JSONBuilder.TryGetMenu(src, out string jsonOutput))
				{
					try
					{
						// dst always ends in a separator here, so the folder is created first and
						// the file name is then appended from the source assembly's name.
						if (dst.Last() == System.IO.Path.DirectorySeparatorChar)
						{
							System.IO.Directory.CreateDirectory(dst);
						}

						if (System.IO.Directory.Exists(dst))
						{
							dst = System.IO.Path.Combine(dst, System.IO.Path.GetFileNameWithoutExtension(src) + ".json");
						}

						File.WriteAllText(dst, jsonOutput);
						return RETURN.SUCCESS;
					}
					catch (Exception ex)
					{
						Log.Error(ex);
						return RETURN.ERROR_EXCEPTION;
					}
				}

				// A menu that fails to build writes nothing; the error is logged.
				return RETURN.ERROR_CANT_FIND_PACK;
			}
			catch (Exception ex)
			{
				Console.Error.WriteLine(ex);
				return RETURN.ERROR_EXCEPTION;
			}
		}

		/// <summary>
		/// Resolves the path through Uri.LocalPath and strips trailing separators of either kind,
		/// so the caller can append exactly one.
		/// </summary>
		private static string NormalizePath(string path)
		{
			return System.IO.Path.GetFullPath(new Uri(path).LocalPath)
					   .TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
		}

		/// <summary>
		/// ERROR_EXCEPTION equals int.MinValue, the same code Main(string[]) returns when argument
		/// parsing fails, so callers cannot tell the two cases apart.
		/// </summary>
		public enum RETURN : int
		{
			SUCCESS = 0,                          // 0
			ERROR_CANT_FIND_PACK = -1,            // -1
			ERROR_EXCEPTION = int.MinValue        // -2147483648
		}
	}
}
