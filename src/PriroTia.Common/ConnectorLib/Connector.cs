namespace ConnectorLib
{
    /// <summary>
    /// The individual connectors, by profile ID (e.g. in an effect's incompatible connectors).
    /// </summary>
    public enum Connector
    {
        sd2snes,
        edn8
    }
}
