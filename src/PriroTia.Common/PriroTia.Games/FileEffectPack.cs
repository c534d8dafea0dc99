using System;
using System.IO;
using PriroTia.Common;

namespace PriroTia.Games
{
    /// <summary>
    /// A pack that acts through the game's files under <see cref="BasePath"/>.
    /// </summary>
    public abstract class FileEffectPack : EffectPack
    {
        protected FileEffectPack(UserRecord player, Func<PriroTiaBlock, bool> responseHandler, Action<object> statusUpdate)
            : base(player, responseHandler, statusUpdate) { }

        /// <summary>The game's folder, set by the host.</summary>
        public string BasePath { get; set; }

        public override IEffectPack.PrecheckResult Precheck(out string message)
        {
            if (string.IsNullOrWhiteSpace(BasePath) || !Directory.Exists(BasePath))
            {
                message = "The game folder was not set or does not exist.";
                return IEffectPack.PrecheckResult.Failure;
            }
            return base.Precheck(out message);
        }
    }
}
