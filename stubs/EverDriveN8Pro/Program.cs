// Stand-in for an EverDrive N8 Pro cartridge: the same cartridge device as the sd2snes stand-in, on
// local port EDN8_DEVICE_PORT (default 47402) with its SD card in folder EDN8_SDCARD (default
// ./edn8-sdcard) and the NES's 64 KiB address space.
using System;
using Stubs.Cartridge;

namespace Stubs.EverDriveN8Pro
{
    internal static class Program
    {
        private static void Main()
        {
            int port = int.TryParse(Environment.GetEnvironmentVariable("EDN8_DEVICE_PORT"), out int p) ? p : 47402;
            string root = Environment.GetEnvironmentVariable("EDN8_SDCARD") ?? "edn8-sdcard";
            new CartridgeDevice("EverDrive N8 Pro stand-in", root, 0x10000).Serve(port);
        }
    }
}
