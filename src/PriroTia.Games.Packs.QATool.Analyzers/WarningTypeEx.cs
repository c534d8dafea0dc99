/*
 * Holds the message format for each warning type and the helpers that turn a type into its
 * diagnostic ID or a Warning. The formats are read in two places: Warning.ToString fills them with
 * a warning's arguments, and the analyzer base builds one DiagnosticDescriptor per entry, using
 * the same text as title and message. Alias names share their CCPK values, so each dictionary key
 * covers both names. A type without an entry here would make both lookups throw.
 */
using System.Collections.Generic;

namespace PriroTia.Games.Packs.QATool.Analyzers
{
    /// <summary>
    /// IDs and message formats of the warnings. This holds no Roslyn types, so the QA tool can use
    /// it without the compiler assemblies.
    /// </summary>
    public static class WarningTypeEx
    {
        /// <summary>
        /// The location-style warnings start with "{0}:{1}" (method and line, or type and member).
        /// </summary>
        internal static readonly IReadOnlyDictionary<WarningType, string> MESSAGES = new Dictionary<WarningType, string>
        {
            { WarningType.CCPK0000, "All pack standards warnings" },
            { WarningType.CCPK1000, "Namespace should be '{0}'" },
            { WarningType.CCPK1001, "Class name does not match the game ID" },
            { WarningType.CCPK1002, "Pack base class does not match the game's connector" },
            { WarningType.CCPK1003, "Inject pack sets no version profiles" },
            { WarningType.CCPK1004, "Login prompt asks for the host while the pack sets Host" },
            { WarningType.CCPK1005, "Login prompt asks for the port while the pack sets Port" },
            { WarningType.CCPK1006, "LoginErrorHandler is overridden but there is no LoginPrompt" },
            { WarningType.CCPK1007, "Game ID '{0}' is not a safe name" },
            { WarningType.CCPK1008, "ROM table is empty" },
            { WarningType.CCPK2000, "Effect name '{0}' contains a duration" },
            { WarningType.CCPK2001, "Effect '{0}' names a duration but sets none" },
            { WarningType.CCPK2002, "Effect '{0}' has no alignment" },
            { WarningType.CCPK2003, "Effect ID '{0}' is not a safe name" },
            { WarningType.CCPK2004, "Effect ID '{0}' is used more than once" },
            { WarningType.CCPK3000, "{0}:{1} calls deprecated method {2}" },
            { WarningType.CCPK3001, "{0}:{1} uses deprecated field {2}" },
            { WarningType.CCPK3002, "{0}:{1} uses deprecated property {2}" },
            { WarningType.CCPK3003, "{0}:{1} uses deprecated event {2}" },
            { WarningType.CCPK4000, "{0}:{1} ignores the result of {2}" },
            { WarningType.CCPK4001, "{0}:{1} accesses address {2} with differing sizes" },
            { WarningType.CCPK4100, "{0}:{1} keeps an AOB address chain without Cache()" },
            { WarningType.CCPK5000, "Pack overrides neither IsReady nor GetGameState" },
            { WarningType.CCPK5001, "IsReady always returns true" },
            { WarningType.CCPK5002, "Pack does not override GetGameState" },
            { WarningType.CCPK5003, "{0}.{1} creates a new System.Random; use RNG" },
            { WarningType.CCPK5004, "GetGameState always returns {0}" },
            { WarningType.CCPK5005, "StopEffect does not call base.StopEffect" },
            { WarningType.CCPK5006, "Pack does not override StopAllEffects" },
            { WarningType.CCPK5007, "StopAllEffects does not call base.StopAllEffects" },
            { WarningType.CCPK6000, "{0} can end without responding" },
            { WarningType.CCPK6001, "{0} has paths with differing outcomes" },
            { WarningType.CCPK7000, "{0}:{1} responds with a failure status but gives no reason" },
            { WarningType.CCPK7001, "Respond gives a failure reason longer than 100 characters" },
            { WarningType.CCPK8000, "Pipeline pack overrides MessageFormat" },
        };

        /// <summary>
        /// The ID is built from the numeric value, not the enum name, so an alias such as
        /// DurationInName still gives "CCPK2000". D4 pads with zeros to four digits, so 0 gives
        /// "CCPK0000"; a value above 9999 would simply print more digits. SuppressMessage check IDs
        /// are compared against this string.
        /// </summary>
        public static string ToDiagnosticID(this WarningType type) => $"CCPK{(int)type:D4}";

        /// <summary>
        /// The arguments are kept as given and only used later, when ToString fills the {0}, {1}
        /// and {2} placeholders of the message. A call with no arguments passes an empty array. If
        /// the arguments don't fill the format, ToString shows the raw format instead.
        /// </summary>
        public static Warning ToWarning(this WarningType type, params object[] args) => new Warning(type, args);
    }
}
