namespace ConnectorLib.Inject.Emulator
{
    /// <summary>
    /// Connector kind named by pack checks (the QA tool's ROM table exemption); no profile creates it.
    /// </summary>
    public abstract class DolphinConnector : ConnectorBase { }
}
