/*
 * States a connector passes through; Connect sets Opening, then Open or Error.
 */
namespace ConnectorLib
{
    public enum ConnectionStatus
    {
        Closed,
        Opening,
        Open,
        Error
    }
}
