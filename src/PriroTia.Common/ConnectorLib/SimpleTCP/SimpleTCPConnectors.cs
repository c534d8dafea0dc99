namespace ConnectorLib.SimpleTCP
{
    /// <summary>
    /// Connector kinds named by pack checks (SimpleTCPPack type arguments); no profile creates them.
    /// </summary>
    public abstract class SimpleTCPClientConnector : ConnectorBase { }

    public abstract class SimpleTCPServerConnector : ConnectorBase { }

    public abstract class SimpleWebsocketClientConnector : ConnectorBase { }

    public abstract class SimpleWebsocketServerConnector : ConnectorBase { }
}
