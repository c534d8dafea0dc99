using System;

namespace PriroTia.Client.Slim.RpcHandlers
{
    /// <summary>
    /// Marks a public method as an RPC function; overloads share one name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class RpcFunctionAttribute : Attribute
    {
        public readonly string Name;

        public RpcFunctionAttribute(string name)
        {
            Name = name;
        }
    }
}
