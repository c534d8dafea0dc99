using System;
using ConnectorLib;
using PriroTia.Common;

namespace PriroTia.Games.Packs
{
    public interface ISimplePipelinePack
    {
        /// <summary>What the host asks the user before connecting.</summary>
        [Flags]
        enum LoginPromptType
        {
            None = 0,
            Host = 1,
            Port = 2,
            Password = 4,
            Custom = 8
        }

        LoginPromptType LoginPrompt { get; }
    }

    public interface ISimpleTCPPack : ISimplePipelinePack { }

    /// <summary>
    /// A pipeline pack reached over TCP or WebSocket at <see cref="Host"/>:<see cref="Port"/>.
    /// </summary>
    public abstract class SimpleTCPPack<T> : PipelinePackBase<T>, ISimpleTCPPack where T : ConnectorBase
    {
        protected SimpleTCPPack(UserRecord player, Func<PriroTiaBlock, bool> responseHandler, Action<object> statusUpdate)
            : base(player, responseHandler, statusUpdate) { }

        public virtual ISimplePipelinePack.LoginPromptType LoginPrompt => ISimplePipelinePack.LoginPromptType.None;

        public virtual string Host => "127.0.0.1";

        public virtual ushort Port => 0;

        /// <summary>The prompt shown for <see cref="ISimplePipelinePack.LoginPromptType.Custom"/>.</summary>
        public virtual string PromptType => null;

        /// <summary>Turns a failed login's message into the text shown to the user.</summary>
        public virtual Func<string, string> LoginErrorHandler => message => message;
    }
}
