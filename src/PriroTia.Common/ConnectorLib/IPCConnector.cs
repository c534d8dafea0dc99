/*
 * Routes every memory and file operation of a connector to one CartridgeLink, so a subclass only
 * picks the link and, through SNESConnector or NESConnector, the console type. Open and Close pass
 * straight to the link, letting ConnectorBase's Connect and Disconnect drive it. The
 * IROMFileSystem calls have the same signatures as the link's, which lets subclasses such as the
 * EverDrive connector implement that interface without writing any code.
 */
namespace ConnectorLib
{
    /// <summary>
    /// A connector that reaches the console's memory and the cartridge's files through a message link.
    /// </summary>
    public abstract class IPCConnector : ConnectorBase
    {
        private readonly CartridgeLink _link;

        /// <summary>
        /// The link is fixed for the connector's lifetime; each connect and disconnect reopens and
        /// closes the same instance.
        /// </summary>
        protected IPCConnector(CartridgeLink link) => _link = link;

        protected override bool Open(out string message) => _link.Open(out message);

        protected override void Close() => _link.Close();

        public override bool ReadBytes(ulong address, int count, out byte[] value) => _link.ReadBytes(address, count, out value);

        public override bool WriteBytes(ulong address, byte[] value) => _link.WriteBytes(address, value);

        public bool Info(out object info) => _link.Info(out info);

        public bool List(string path, out (IROMFileSystem.FileType, string)[] items) => _link.List(path, out items);

        public bool Remove(string path) => _link.Remove(path);

        public bool BootROM(string path) => _link.BootROM(path);

        public bool GetFile(string path, out byte[] data) => _link.GetFile(path, out data);

        public bool PutFile(string path, byte[] data) => _link.PutFile(path, data);

        /// <summary>
        /// Writes the inverse of the byte at address 0, reads it back and restores the byte.
        /// </summary>
        public bool MemoryTest()
        {
            if (!this.Read8(0, out byte old)) return false;
            if (!this.Write8(0, (byte)~old)) return false;
            bool success = this.Read8(0, out byte test) && test == (byte)~old;
            // The original byte is written back before success is checked, so the byte is restored
            // even when the readback differs; with old 0x5A the test writes 0xA5 and expects 0xA5
            // back.
            return this.Write8(0, old) && success;
        }
    }

    public abstract class SNESConnector : IPCConnector
    {
        protected SNESConnector(CartridgeLink link) : base(link) { }
    }

    public abstract class NESConnector : IPCConnector
    {
        protected NESConnector(CartridgeLink link) : base(link) { }
    }
}
