using System;
using System.Linq;

namespace PriroTia.Games.Packs.QATool.Analyzers
{
    /// <summary>
    /// One warning of a QA report. Two warnings are equal when their types and all their
    /// arguments are equal.
    /// </summary>
    public class Warning : IEquatable<Warning>
    {
        public WarningType Type { get; }

        public object[] Args { get; }

        public Warning(WarningType type, params object[] args)
        {
            Type = type;
            Args = args ?? new object[0];
        }

        /// <summary>
        /// "CCPKnnnn: message". Like Roslyn, the raw format is shown when the arguments do not
        /// fill it.
        /// </summary>
        public override string ToString()
        {
            var format = WarningTypeEx.MESSAGES[Type];
            string message;
            try { message = string.Format(format, Args); }
            catch (FormatException) { message = format; }
            return $"{Type.ToDiagnosticID()}: {message}";
        }

        public bool Equals(Warning? other) => other != null && Type == other.Type && Args.SequenceEqual(other.Args);

        public override bool Equals(object? obj) => Equals(obj as Warning);

        public override int GetHashCode() => Args.Aggregate((int)Type, (hash, arg) => hash * 31 + (arg?.GetHashCode() ?? 0));
    }
}
