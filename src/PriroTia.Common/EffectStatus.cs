namespace PriroTia.Common
{
    /// <summary>
    /// The answer to an effect request; the high nibble groups success, failures, delays and timed-effect reports.
    /// </summary>
    public enum EffectStatus : sbyte
    {
        /// <summary>The effect was applied (or a timed effect started).</summary>
        Success = 0x00,
        /// <summary>The effect could not be applied now; it may be retried.</summary>
        FailTemporary = 0x10,
        /// <summary>The effect can never be applied in this session.</summary>
        FailPermanent = 0x11,
        /// <summary>The effect lost a bid war.</summary>
        FailBidWar = 0x12,
        /// <summary>The effect is waiting to be retried; never reaches the host.</summary>
        Retry = 0x20,
        /// <summary>The effect is queued behind others; never reaches the host.</summary>
        Queued = 0x21,
        /// <summary>A timed effect was paused.</summary>
        Paused = 0x30,
        /// <summary>A timed effect was resumed.</summary>
        Resumed = 0x31,
        /// <summary>A timed or repeating effect ended.</summary>
        Finished = 0x32
    }

    public static class EffectStatusEx
    {
        public static bool IsSuccess(this EffectStatus status) => status == EffectStatus.Success;

        public static bool IsFailure(this EffectStatus status) =>
            status is EffectStatus.FailTemporary or EffectStatus.FailPermanent or EffectStatus.FailBidWar;

        public static bool IsDelay(this EffectStatus status) => status is EffectStatus.Retry or EffectStatus.Queued;
    }
}
