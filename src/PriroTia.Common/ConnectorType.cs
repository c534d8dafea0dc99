/*
 * Lists the kinds of connector a game can be reached through, from console connectors to network
 * and file ones. The members take the default numeric values from 0 upward in declaration order,
 * so inserting or reordering members changes their numbers.
 */
namespace PriroTia.Common
{
    /// <summary>
    /// The kind of connector a game is reached through.
    /// </summary>
    public enum ConnectorType
    {
        NESConnector,
        FDSConnector,
        SNESConnector,
        GenesisConnector,
        N64Connector,
        GBConnector,
        GBAConnector,
        WiiConnector,
        WiiUConnector,
        PS1Connector,
        PS2Connector,
        GCConnector,
        SMSConnector,
        RESTConnector,
        InjectConnector,
        IRCConnector,
        IRCServerConnector,
        RCONConnector,
        FileConnector,
        SimpleTCPClientConnector,
        SimpleTCPServerConnector,
        SimpleWebsocketClientConnector,
        SimpleWebsocketServerConnector,
        TwitchConnector
    }
}
