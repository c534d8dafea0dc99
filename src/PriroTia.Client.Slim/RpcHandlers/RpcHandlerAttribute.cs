using System;

namespace PriroTia.Client.Slim.RpcHandlers
{
    /// <summary>
    /// Marks a handler class. Its function names are prefixed with "Name." unless Default is set.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class RpcHandlerAttribute : Attribute
    {
        public readonly string? Name;

        public bool Default { get; set; }

        public RpcHandlerAttribute() { }

        public RpcHandlerAttribute(string name)
        {
            Name = name;
        }
    }
}
