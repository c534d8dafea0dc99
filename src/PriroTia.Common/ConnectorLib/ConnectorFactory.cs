/*
 * Lists the attachable connector profiles by connector type, with one profile under each of the
 * two types. Each inner key matches its profile's ID, and exposing the table only as an
 * IEnumerable stops callers from adding or removing entries.
 */
using System.Collections.Generic;
using ConnectorLib.sd2snes;
using PriroTia.Common;

namespace ConnectorLib
{
    /// <summary>
    /// The connector profiles a pack may attach, grouped by the pack's connector type.
    /// </summary>
    public static class ConnectorFactory
    {
        public static IEnumerable<KeyValuePair<ConnectorType, Dictionary<string, ConnectorProfile>>> Available { get; } = new Dictionary<ConnectorType, Dictionary<string, ConnectorProfile>>
        {
            [ConnectorType.SNESConnector] = new Dictionary<string, ConnectorProfile>
            {
                ["sd2snes"] = new ConnectorProfile("sd2snes", ConnectorVisibility.Visible, typeof(sd2snesConnector))
            },
            [ConnectorType.NESConnector] = new Dictionary<string, ConnectorProfile>
            {
                ["edn8"] = new ConnectorProfile("edn8", ConnectorVisibility.Visible, typeof(EverDriveN8ProConnector))
            }
        };
    }
}
