namespace ConnectorLib.sd2snes
{
    /// <summary>
    /// An sd2snes cartridge in an SNES, reached through the sd2snes connection manager on the local
    /// WebSocket port of setting SD2SNES_PORT (default 47400).
    /// </summary>
    public class sd2snesConnector : SNESConnector, IROMFileSystem
    {
        public sd2snesConnector() : base(new WebSocketCartridgeLink(Settings.Port(Settings.SD2SNES_PORT, 47400))) { }
    }
}
