namespace PriroTia
{
    internal class Logger
    {
        public static void Log(string prefix, string message)
        {
            System.Console.WriteLine($"[ {prefix} ]: {message}");
        }

        public static void InfoLog(string message)
        {
            Log("INFO", message);
        }

        public static void WarningLog(string message)
        {
            Log("WARN", message);
        }

        public static void ErrorLog(string message)
        {
            Log("ERROR", message);
        }

        public static void DebugLog(string message)
        {
#if DEBUG
		Log("DEBUG", message);
#endif
        }
    }
}
