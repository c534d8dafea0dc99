using System;
using System.Runtime.InteropServices;

namespace PriroTia.Client.Slim.IO
{
    /// <summary>
    /// Console window calls; they exist only on Windows and do nothing elsewhere.
    /// </summary>
    public static class ConsoleEx
    {
        [DllImport("kernel32.dll", EntryPoint = "AllocConsole")]
        private static extern bool AllocConsoleNative();

        [DllImport("kernel32.dll", EntryPoint = "FreeConsole")]
        private static extern bool FreeConsoleNative();

        public static bool AllocConsole() => OperatingSystem.IsWindows() && AllocConsoleNative();

        public static bool FreeConsole() => OperatingSystem.IsWindows() && FreeConsoleNative();
    }
}
