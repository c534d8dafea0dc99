using System;

namespace ConnectorLib
{
    public enum ConnectorVisibility
    {
        Hidden,
        Visible
    }

    /// <summary>
    /// One attachable connector: its ID, whether menus show it, and the connector class to create.
    /// </summary>
    public class ConnectorProfile
    {
        public string ID { get; }

        public ConnectorVisibility Visibility { get; }

        /// <summary>
        /// The connector class; it has a public parameterless constructor.
        /// </summary>
        public Type Type { get; }

        public ConnectorProfile(string id, ConnectorVisibility visibility, Type type)
        {
            ID = id;
            Visibility = visibility;
            Type = type;
        }
    }
}
