using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PriroTia.Client.Slim
{
    [RpcObject("return")]
    public class RpcReturn : RpcObject
    {
        /// <summary>
        /// Left out of the message when null, so a void reply has no "value".
        /// </summary>
        [JsonProperty(PropertyName = "value")]
        public readonly object? Value;

        public RpcReturn(Guid id)
        {
            ID = id;
        }
        /// <summary>
        /// A tuple goes out as an array, like the object[] results of the handlers.
        /// </summary>
        public RpcReturn(Guid id, object? value)
        {
            ID = id;
            Value = value is ITuple tuple ? Enumerable.Range(0, tuple.Length).Select(i => tuple[i]).ToArray() : value;
        }
        [JsonConstructor]
        public RpcReturn(Guid id, JToken? value)
        {
            ID = id;
            Value = value;
        }
        public RpcReturn(Guid id, params object?[] value)
        {
            ID = id;
            Value = value;
        }
    }
}
