namespace ConnectorLib.Inject.VersionProfiles
{
    /// <summary>
    /// One supported game version of an inject pack.
    /// </summary>
    public class VersionProfile { }
}
