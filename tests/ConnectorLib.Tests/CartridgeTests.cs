using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ConnectorLib;
using ConnectorLib.sd2snes;
using Stubs.Cartridge;
using Xunit;

namespace ConnectorLib.Tests
{
    /// <summary>
    /// The connectors over loopback: sd2snes through the connection manager, the EverDrive directly, each
    /// against its cartridge stand-in.
    /// </summary>
    public class CartridgeTests : IClassFixture<CartridgeTests.Devices>
    {
        /// <summary>
        /// Class fixture: xUnit builds one instance before the first test in CartridgeTests, and
        /// all of the class's tests share its devices and manager.
        /// </summary>
        public class Devices
        {
            public Devices()
            {
                // Each device gets its own subfolder of one fresh temp directory, so files written
                // through one connector never appear on the other device.
                string card = Directory.CreateTempSubdirectory().FullName;
                Start("SD2SNES_DEVICE_PORT", new CartridgeDevice("sd2snes", Path.Combine(card, "sd2snes"), 0x1000000));
                Start("EDN8_DEVICE_PORT", new CartridgeDevice("edn8", Path.Combine(card, "edn8"), 0x10000));
                // The manager's own port is set before the manager is constructed, and the device
                // port variables were set by Start just above.
                Environment.SetEnvironmentVariable("SD2SNES_PORT", FreePort().ToString());
                // The instance is not kept; only its construction matters here, after all three
                // port settings are in place.
                new sd2snesConnectionManager();
            }

            private static void Start(string setting, CartridgeDevice device)
            {
                // The variable is set before the serving thread starts, so it holds the port by
                // the time anything reads it.
                int port = FreePort();
                Environment.SetEnvironmentVariable(setting, port.ToString());
                new Thread(() => device.Serve(port)) { IsBackground = true }.Start();
                // Polls by opening and closing a connection until the listener accepts or 5000 ms
                // pass; each probe connection ends at once, because the device's ReadLine returns
                // null.
                SpinWait.SpinUntil(() =>
                {
                    try { new TcpClient("127.0.0.1", port).Dispose(); return true; }
                    catch (SocketException) { return false; }
                }, 5000);
            }
        }

        /// <summary>
        /// Binding to port 0 lets the operating system choose an unused port; the listener is
        /// stopped so the caller can bind that number itself.
        /// </summary>
        private static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void sd2snes_FileFunctions_ThroughTheManager()
        {
            sd2snesConnector connector = new sd2snesConnector();
            Assert.True(connector.Connect());

            Assert.True(connector.PutFile("/roms/game.sfc", new byte[] { 1, 2, 3 }));
            Assert.True(connector.List("/roms", out var items));
            Assert.Equal(new[] { (IROMFileSystem.FileType.File, "/roms/game.sfc") }, items);
            Assert.True(connector.GetFile("/roms/game.sfc", out byte[] data));
            Assert.Equal(new byte[] { 1, 2, 3 }, data);

            Assert.True(connector.BootROM("/roms/game.sfc"));
            Assert.True(connector.Info(out object info));
            // Info carries the booted ROM's path, which Boot recorded.
            Assert.Contains("/roms/game.sfc", info.ToString());

            Assert.True(connector.Remove("/roms/game.sfc"));
            Assert.True(connector.List("/roms", out items));
            Assert.Empty(items);
            Assert.False(connector.BootROM("/roms/game.sfc"));
            connector.Disconnect();
        }

        [Fact]
        public void sd2snes_Memory_ThroughTheManager()
        {
            sd2snesConnector connector = new sd2snesConnector();
            Assert.True(connector.Connect());

            // Write16 of 0xBEEF at 0x7E0010 must put 0xEF at 0x7E0010 and 0xBE at 0x7E0011, so
            // reading the next address gives the high byte (little-endian).
            Assert.True(connector.Write16(0x7E0010, 0xBEEF));
            Assert.True(connector.Read8(0x7E0011, out byte high));
            Assert.Equal(0xBE, high);
            Assert.True(connector.MemoryTest());

            // The test expects a frozen byte to return to 5 within 200 ms after being overwritten
            // with 9.
            Assert.True(connector.Freeze8(0x7E0020, 5));
            Assert.True(connector.Write8(0x7E0020, 9));
            Thread.Sleep(200);
            Assert.True(connector.Read8(0x7E0020, out byte frozen));
            Assert.Equal(5, frozen);
            connector.Disconnect();
        }

        [Fact]
        public void EverDrive_FileFunctions_Directly()
        {
            EverDriveN8ProConnector connector = new EverDriveN8ProConnector();
            Assert.True(connector.Connect());

            // The EverDrive is used without the manager, and its card root is "/".
            Assert.True(connector.PutFile("/game.nes", new byte[] { 7 }));
            Assert.True(connector.List("/", out var items));
            Assert.Equal(new[] { (IROMFileSystem.FileType.File, "/game.nes") }, items);
            Assert.True(connector.BootROM("/game.nes"));
            Assert.True(connector.Remove("/game.nes"));
            connector.Disconnect();
        }

        [Fact]
        public void Unreachable_ManagerOrDevice_Fails()
        {
            // Saved so the finally block can restore the fixture's ports for the other tests in
            // this class.
            string managerPort = Environment.GetEnvironmentVariable("SD2SNES_PORT"), devicePort = Environment.GetEnvironmentVariable("SD2SNES_DEVICE_PORT");
            try
            {
                // A fresh free port has no listener, so Connect fails and Status becomes Error.
                Environment.SetEnvironmentVariable("SD2SNES_PORT", FreePort().ToString());
                sd2snesConnector noManager = new sd2snesConnector();
                Assert.False(noManager.Connect());
                Assert.Equal(ConnectionStatus.Error, noManager.Status);

                // A manager whose cartridge is not there answers every request with a failure.
                Environment.SetEnvironmentVariable("SD2SNES_DEVICE_PORT", FreePort().ToString());
                // This manager is built with the new SD2SNES_PORT from above and a device port
                // with nothing listening; noDevice connects to it.
                new sd2snesConnectionManager();
                sd2snesConnector noDevice = new sd2snesConnector();
                Assert.True(noDevice.Connect());
                Assert.False(noDevice.List("/", out _));
            }
            finally
            {
                Environment.SetEnvironmentVariable("SD2SNES_PORT", managerPort);
                Environment.SetEnvironmentVariable("SD2SNES_DEVICE_PORT", devicePort);
            }
        }
    }
}
