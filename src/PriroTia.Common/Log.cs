using System;
using System.IO;

namespace PriroTia.Common
{
    [Flags]
    public enum LogLevel
    {
        Message = 1,
        Warning = 2,
        Error = 4
    }

    /// <summary>
    /// Process-wide log. Every entry raises <see cref="OnMessage"/>; it is also written to the console
    /// (when <see cref="ConsoleOutput"/> is set) and appended to PriroTia.log beside the program (when
    /// <see cref="FileOutput"/> is set).
    /// </summary>
    public static class Log
    {
        private static readonly object _file_lock = new object();
        public static bool ConsoleOutput { get; set; } = true;

        public static bool FileOutput { get; set; }

        private static readonly string _file_path = Path.Combine(AppContext.BaseDirectory, "PriroTia.log");

        public static event Action<string, LogLevel> OnMessage;

        public static void Message(string message) => Message(message, LogLevel.Message);

        public static void Message(string message, LogLevel level) => Write(message, level, true);

        /// <param name="console">False keeps this entry off the console even when <see cref="ConsoleOutput"/> is set.</param>
        public static void Error(string message, bool console = true) => Write(message, LogLevel.Error, console);

        /// <param name="console">False keeps this entry off the console even when <see cref="ConsoleOutput"/> is set.</param>
        public static void Error(Exception exception, bool console = true) => Write(exception?.ToString() ?? "Unknown error.", LogLevel.Error, console);

        private static void Write(string message, LogLevel level, bool console)
        {
            OnMessage?.Invoke(message, level);

            if (console && ConsoleOutput)
            {
                if (level == LogLevel.Message) Console.Out.WriteLine(message);
                else Console.Error.WriteLine(message);
            }

            if (FileOutput)
            {
                lock (_file_lock)
                {
                    try { File.AppendAllText(_file_path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {message}{Environment.NewLine}"); }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
            }
        }
    }
}
