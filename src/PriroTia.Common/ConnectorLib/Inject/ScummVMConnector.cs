namespace ConnectorLib.Inject
{
    /// <summary>
    /// Connector kind named by pack checks (the QA tool's ROM table exemption); no profile creates it.
    /// </summary>
    public abstract class ScummVMConnector : ConnectorBase { }
}
