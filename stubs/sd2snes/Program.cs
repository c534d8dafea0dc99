// Stand-in for an SD2SNES cartridge: starts the cartridge device on local port SD2SNES_DEVICE_PORT
// (default 47401) with its SD card in folder SD2SNES_SDCARD (default ./sd2snes-sdcard) and 16 MiB of
// SNES address space.
using System;

namespace Stubs.Cartridge
{
    internal static class Program
    {
        private static void Main()
        {
            int port = int.TryParse(Environment.GetEnvironmentVariable("SD2SNES_DEVICE_PORT"), out int p) ? p : 47401;
            string root = Environment.GetEnvironmentVariable("SD2SNES_SDCARD") ?? "sd2snes-sdcard";
            new CartridgeDevice("sd2snes stand-in", root, 0x1000000).Serve(port);
        }
    }
}
