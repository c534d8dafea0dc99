using System;

namespace ConnectorLib
{
    /// <summary>
    /// Connector settings, read from environment variables of the same name.
    /// </summary>
    internal static class Settings
    {
        /// <summary>WebSocket port of the sd2snes connection manager.</summary>
        public const string SD2SNES_PORT = "SD2SNES_PORT";

        /// <summary>Local port where the sd2snes cartridge (its stand-in) is reached.</summary>
        public const string SD2SNES_DEVICE_PORT = "SD2SNES_DEVICE_PORT";

        /// <summary>Local port where the EverDrive N8 Pro cartridge (its stand-in) is reached.</summary>
        public const string EDN8_DEVICE_PORT = "EDN8_DEVICE_PORT";

        public static int Port(string name, int fallback) => int.TryParse(Environment.GetEnvironmentVariable(name), out int port) ? port : fallback;
    }
}
