namespace ConnectorLib
{
    /// <summary>
    /// An EverDrive N8 Pro cartridge in a NES, reached on the local port of setting EDN8_DEVICE_PORT
    /// (default 47402).
    /// </summary>
    public class EverDriveN8ProConnector : NESConnector, IROMFileSystem
    {
        public EverDriveN8ProConnector() : base(new TcpCartridgeLink(Settings.Port(Settings.EDN8_DEVICE_PORT, 47402))) { }
    }
}
