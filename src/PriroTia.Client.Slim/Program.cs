/*
 * Starts a console client that talks over standard input and output. Main installs a last-chance
 * exception logger, routes console output through RedirectingTextWriter, pins the working
 * directory and assembly probing to the executable's folder, then runs an RpcServer until it
 * returns. RedirectingTextWriter lets JSON objects carrying id and type reach stdout and turns
 * other writes into log entries, keeping stray text off the RPC stream.
 */
using PriroTia.Client.Slim.IO;
using PriroTia.Common;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using System.Text;
using System.Threading;


namespace PriroTia.Client.Slim
{

	internal static class ClientInfo
	{
		private static string Version => VersionNumber.GetPackVersion();

		/// <summary>
		/// Built once, when ClientInfo is first touched, so workingPath records the current
		/// directory at that moment, which may be before or after Main changes it.
		/// </summary>
		public static readonly JObject Serialization = new()
		{
			["version"] = Version,
			["workingPath"] = Path.GetFullPath("."),
			["assemblyPath"] = Path.GetFullPath(Assembly.GetExecutingAssembly().Location),
		};
	}

	public static class ErrorHandler
	{
		public static void Install()
		{
			AppDomain.CurrentDomain.UnhandledException += FinalCatch;
		}

		private static void FinalCatch(object sender, EventArgs args)
		{
			Handle(sender, args);
		}

		public static void Handle(object sender, EventArgs args)
		{
			Exception e;
			// Only the two event argument types below carry an exception; any other argument type
			// is ignored silently.
			switch (args)
			{
				case UnhandledExceptionEventArgs ue:
					e = (Exception)ue.ExceptionObject;
					break;
				case ThreadExceptionEventArgs te:
					e = te.Exception;
					break;
				default:
					return;
			}

			try {
				Log.Error(e, false);
			} catch {
				// If log throws an exception, dump the exception into the console error.
				Console.Error.WriteLine(e);
			}
		}
	}

	static class Program
	{
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		static int Main()
		{
			ErrorHandler.Install();

			Log.ConsoleOutput = false;
			Log.FileOutput = true;

			ConsoleEx.AllocConsole();
			// UTF-8 without a byte order mark, so no preamble bytes precede the first message on
			// either stream.
			var encoding = new UTF8Encoding(false);
			Console.SetIn(new StreamReader(Console.OpenStandardInput(8192), encoding));
			var writer = new StreamWriter(Console.OpenStandardOutput(8192), encoding) { AutoFlush = true };
			// Stdout and stderr share one auto-flushed writer. Stderr text is always logged at
			// Warning, while stdout text is logged at Message unless it looks like an RPC object.
			Console.SetOut(new RedirectingTextWriter(writer, LogLevel.Message));
			Console.SetError(new RedirectingTextWriter(writer, LogLevel.Warning, true));

			//Run In-Place 
			//Address potential issues if started with elevated privileges.
			string assemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			string workingDir = Directory.GetCurrentDirectory();
			// Plain string comparison, so a difference only in letter case also triggers the
			// switch.
			if (assemblyDir != workingDir)
			{
				Log.Message($"The working directory was set to {workingDir}. This is known to cause issues. The working directory has been changed to {assemblyDir}.");
				Directory.SetCurrentDirectory(assemblyDir);
			}

			// Assembly Resolver
			AssemblyLoadContext.Default.Resolving += (_, name) => {
				// Looks for a missing assembly by simple name next to the executable; returning
				// null lets the normal load failure occur.
				string location = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), name.Name + ".dll");
				return File.Exists(location) ? AssemblyLoadContext.Default.LoadFromAssemblyPath(location) : null;
			};

			// NUlid configuration
			PriroTiaBlock.IDSource = () => NUlid.Ulid.NewUlid().ToGuid();

			// On Windows the semaphore is named and shared across processes; elsewhere it is
			// unnamed and local. With a zero timeout WaitOne only tests and takes a slot, and
			// isRunning records whether the finally block owes a release.
			using var running = new Semaphore(int.MaxValue, int.MaxValue, OperatingSystem.IsWindows() ? nameof(PriroTia) : null);
			var isRunning = running.WaitOne(TimeSpan.Zero);
			try {
				var rpcProcessor = new RpcServer((PassthroughReader)Console.In, (PassthroughWriter)Console.Out);
				Log.OnMessage += rpcProcessor.OnLogMessage;
				rpcProcessor.Run();
			}
			finally {
				if (isRunning) {
					running.Release();
				}
			}
			ConsoleEx.FreeConsole();
			return 0;
		}
	}

	public class RedirectingTextWriter : TextWriter
	{
		private readonly TextWriter _orig_writer;
		private readonly LogLevel _redirect_log_level;
		private readonly bool _redirect_always;

		public override Encoding Encoding => _orig_writer.Encoding;

		public RedirectingTextWriter(TextWriter origWriter, LogLevel redirectLogLevel, bool redirectAlways = false)
		{
			_orig_writer = origWriter;
			_redirect_log_level = redirectLogLevel;
			_redirect_always = redirectAlways;
		}

		public override void Write(string value)
		{
			if (!System.Runtime.CompilerServices.RuntimeHelpers.TryEnsureSufficientExecutionStack())
				return;

			// Example: writing {"id":"x","type":"ping"} passes through unchanged, while "hello"
			// becomes a log entry at this writer's level.
			if (!_redirect_always && IsRPCOutput(value))
				_orig_writer.Write(value);
			else
				Log.Message(value, _redirect_log_level);
		}

		[DebuggerStepThrough]
		private bool IsRPCOutput(string value)
		{
			try {
				// A bare line break counts as RPC output and stays on the raw stream; text that
				// fails to parse as a JSON object counts as not RPC.
				if (value == Environment.NewLine) return true;
				var json = JObject.Parse(value);
				return json.ContainsKey("id") && json.ContainsKey("type");
			}
			catch {
				return false;
			}
		}
	}
}
