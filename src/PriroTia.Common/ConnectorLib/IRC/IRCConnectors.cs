namespace ConnectorLib.IRC
{
    /// <summary>
    /// Connector kinds named by pack checks (IRCEffectPack type arguments); no profile creates them.
    /// </summary>
    public abstract class IRCClientConnector : ConnectorBase { }

    public abstract class IRCServerConnector : ConnectorBase { }
}
