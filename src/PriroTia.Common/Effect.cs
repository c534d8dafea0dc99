using System.Collections.Generic;
using System.Text.RegularExpressions;
using ConnectorLib;

namespace PriroTia.Common
{
    /// <summary>
    /// One effect a viewer can buy, as the pack defines it and the menu shows it.
    /// </summary>
    public class Effect
    {
        /// <summary>
        /// Matches effect names that state a duration, e.g. "Slow (30 seconds)".
        /// </summary>
        public static readonly Regex DURATION = new Regex(@"\d+\s*(?:s|sec|secs|seconds?|m|min|mins|minutes?|h|hours?)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public string ID { get; set; }
        public string Name { get; set; }
        public string SortName { get; set; }
        public string Description { get; set; }
        public string Note { get; set; }
        public string Image { get; set; }
        public uint Price { get; set; }
        public bool Disabled { get; set; }
        public bool Inactive { get; set; }
        public bool? NoPooling { get; set; }
        public Alignment Alignment { get; set; }
        public uint? QueueWarning { get; set; }
        public SITimeSpan? ViewerCooldown { get; set; }
        public Connector[] IncompatibleConnectors { get; set; }
        public SITimeSpan? SessionCooldown { get; set; }
        public double ScaleFactor { get; set; }
        public SITimeSpan? ScaleDecayTime { get; set; }
        public string[] ScaleGroups { get; set; }
        public Dictionary<string, object> Parameters { get; set; }
        public string[] Category { get; set; }
        public string[] Group { get; set; }
        public uint? QueueMax { get; set; }
        public Quantity Quantity { get; set; }
        public SITimeSpan? Duration { get; set; }
        public bool IsDurationEditable { get; set; } = true;

        /// <param name="name">Name shown to viewers.</param>
        /// <param name="id">Safe name (lower case, digits and underscores) the pack is asked for.</param>
        /// <param name="duration">How long a timed effect lasts.</param>
        public Effect(string name, string id, SITimeSpan? duration = null)
        {
            Name = name;
            ID = id;
            Duration = duration;
        }
    }

    /// <summary>
    /// How many of an effect one purchase asks for; the default (0, 0) and (1, 1) mean exactly one.
    /// </summary>
    public readonly struct Quantity
    {
        public uint Minimum { get; }
        public uint Maximum { get; }

        public bool IsOne => Maximum <= 1;

        public Quantity(uint minimum, uint maximum)
        {
            Minimum = minimum;
            Maximum = maximum;
        }
    }

    public enum Morality : sbyte
    {
        VeryHarmful = -2,
        Harmful = -1,
        Neutral = 0,
        Helpful = 1,
        VeryHelpful = 2
    }

    public enum Orderliness : sbyte
    {
        VeryChaotic = -2,
        Chaotic = -1,
        Neutral = 0,
        Controlled = 1,
        VeryControlled = 2
    }

    /// <summary>
    /// Where an effect sits between harmful and helpful and between chaotic and controlled.
    /// Written as (Alignment)Morality.Neutral + Orderliness.Neutral.
    /// </summary>
    public class Alignment
    {
        public Morality Morality { get; set; }
        public Orderliness Orderliness { get; set; }

        public static explicit operator Alignment(Morality morality) => new Alignment { Morality = morality };

        public static Alignment operator +(Alignment alignment, Orderliness orderliness) =>
            new Alignment { Morality = alignment.Morality, Orderliness = orderliness };
    }
}
