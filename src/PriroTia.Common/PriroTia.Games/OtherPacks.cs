using System;
using System.Collections.Generic;
using ConnectorLib;
using ConnectorLib.Inject.VersionProfiles;
using PriroTia.Common;

namespace PriroTia.Games
{
    /// <summary>
    /// A pack that injects into a running game; it lists the game versions it supports.
    /// </summary>
    public abstract class InjectEffectPack : EffectPack
    {
        protected InjectEffectPack(UserRecord player, Func<PriroTiaBlock, bool> responseHandler, Action<string> statusUpdate)
            : base(player, responseHandler, o => statusUpdate?.Invoke(o?.ToString())) { }

        public List<VersionProfile> VersionProfiles { get; protected set; }
    }

    public abstract class RESTEffectPack : EffectPack
    {
        protected RESTEffectPack(UserRecord player, Func<PriroTiaBlock, bool> responseHandler, Action<object> statusUpdate)
            : base(player, responseHandler, statusUpdate) { }
    }

    public abstract class RCONEffectPack : EffectPack
    {
        protected RCONEffectPack(UserRecord player, Func<PriroTiaBlock, bool> responseHandler, Action<object> statusUpdate)
            : base(player, responseHandler, statusUpdate) { }
    }

    public abstract class IRCEffectPack<T> : EffectPack where T : ConnectorBase
    {
        protected IRCEffectPack(UserRecord player, Func<PriroTiaBlock, bool> responseHandler, Action<object> statusUpdate)
            : base(player, responseHandler, statusUpdate) { }
    }

    /// <summary>
    /// A pack whose game talks to it in messages over the connector <typeparamref name="T"/>.
    /// </summary>
    public abstract class PipelinePackBase<T> : EffectPack where T : ConnectorBase
    {
        protected PipelinePackBase(UserRecord player, Func<PriroTiaBlock, bool> responseHandler, Action<object> statusUpdate)
            : base(player, responseHandler, statusUpdate) { }

        /// <summary>The message format spoken with the game.</summary>
        public virtual string MessageFormat => "json";
    }
}
