using System.Linq;
using Newtonsoft.Json.Linq;

namespace PriroTia.Client.Slim.RpcHandlers
{
    public partial class SessionManager
    {
        /// <summary>
        /// Calls a public method of the loaded pack (one of its menu actions) with the JSON arguments.
        /// </summary>
        [RpcFunction("packRemoteFunction")]
        public object PackRemoteFunction(string funcName, JArray? args)
        {
            var pack = GetPack();
            args ??= new JArray();

            foreach (var (name, method) in _pack.MenuActions.Where(a => a.Item1 == funcName))
                if (RpcHandler.TryConvertArguments(args, method.GetParameters(), out object?[] values))
                    return method.Invoke(pack, values);

            throw new RpcHandlerException($"The pack has no remote function \"{funcName}\" taking {args.Count} argument(s).");
        }
    }
}
