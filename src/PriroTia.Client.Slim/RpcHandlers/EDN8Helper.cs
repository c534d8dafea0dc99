/*
 * Registers the ROM file-system RPC functions of ROMProcessorHelper under the handler name "edn8".
 * Every call needs the loaded pack's connector to be an EverDriveN8ProConnector, and throws
 * otherwise.
 */
using System.Diagnostics.CodeAnalysis;
using ConnectorLib;
using ConnectorLib.sd2snes;
using PriroTia.Common;
using PriroTia.Games;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PriroTia.Client.Slim.RpcHandlers
{
    [RpcHandler("edn8")]
    [SuppressMessage("Microsoft.Performance", "CA1812:Remove internal classes that are never instantiated", Justification = "This class declaration is all that's needed to register the handler at startup.")]
    internal class EDN8Helper : ROMProcessorHelper<EverDriveN8ProConnector>
    {
        public EDN8Helper(IPackProvider packProvider)
            : base(packProvider) { }
    }
}
