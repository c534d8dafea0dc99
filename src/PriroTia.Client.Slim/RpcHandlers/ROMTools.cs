/*
 * Registers an RPC handler named "rom". The class declares no RPC functions of its own.
 */
using System.Diagnostics.CodeAnalysis;
using ConnectorLib.sd2snes;
using PriroTia.Common;
using PriroTia.Games;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PriroTia.Client.Slim.RpcHandlers
{
    [RpcHandler("rom")]
    [SuppressMessage("Microsoft.Performance", "CA1812:Remove internal classes that are never instantiated", Justification = "This class declaration is all that's needed to register the handler at startup.")]
    internal class ROMTools
    {
        public ROMTools() { }
    }
}
