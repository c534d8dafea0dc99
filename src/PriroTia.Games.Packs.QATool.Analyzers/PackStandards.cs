using System.Text.RegularExpressions;

namespace PriroTia.Games.Packs.QATool.Analyzers
{
    internal static class PackStandards
    {
        /// <summary>
        /// A number followed by a time unit, e.g. "Fire (30 seconds)" or "Slow 10s"; the same
        /// pattern as PriroTia.Common.Effect.DURATION, which the QA tool reads.
        /// </summary>
        public static readonly Regex DURATION = new Regex(@"\d+\s*(?:s|sec|secs|seconds?|m|min|mins|minutes?|h|hours?)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    }
}
