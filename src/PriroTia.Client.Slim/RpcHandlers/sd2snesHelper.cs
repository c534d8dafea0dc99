/*
 * Registers the ROM file-system RPC functions of ROMProcessorHelper under the handler name
 * "sd2snes". Every call needs the loaded pack's connector to be an sd2snesConnector, and throws
 * otherwise.
 */
using System.Diagnostics.CodeAnalysis;
using ConnectorLib.sd2snes;
using PriroTia.Common;
using PriroTia.Games;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PriroTia.Client.Slim.RpcHandlers
{
    [RpcHandler("sd2snes")]
    [SuppressMessage("Microsoft.Performance", "CA1812:Remove internal classes that are never instantiated", Justification = "This class declaration is all that's needed to register the handler at startup.")]
    internal class sd2snesHelper : ROMProcessorHelper<sd2snesConnector>
    {
        public sd2snesHelper(IPackProvider packProvider)
            : base(packProvider) { }
    }
}
