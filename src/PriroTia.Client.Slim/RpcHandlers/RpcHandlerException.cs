using System;

namespace PriroTia.Client.Slim.RpcHandlers
{
    /// <summary>
    /// An error whose message is meant for the user; the server sends it back as the exception text.
    /// </summary>
    public class RpcHandlerException : Exception
    {
        public RpcHandlerException(string message)
            : base(message) { }
    }
}
