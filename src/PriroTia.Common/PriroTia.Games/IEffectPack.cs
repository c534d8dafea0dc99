using System.Collections.Generic;
using PriroTia.Common;

namespace PriroTia.Games
{
    public interface IEffectPack
    {
        enum PrecheckResult
        {
            Success,
            Failure
        }

        Game Game { get; }

        EffectList Effects { get; }

        /// <summary>
        /// The pack's metadata variables and their starting values.
        /// </summary>
        IEnumerable<KeyValuePair<string, object>> MetadataDefaults { get; }
    }
}
