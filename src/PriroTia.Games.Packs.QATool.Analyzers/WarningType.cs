namespace PriroTia.Games.Packs.QATool.Analyzers
{
    /// <summary>
    /// Every pack-standards warning. The CCPKnnnn names are the diagnostic IDs (and SuppressMessage
    /// check IDs); the descriptive names are aliases of the same values. Enum.GetName may return
    /// either alias, so code needing a name uses ToDiagnosticID().
    /// </summary>
    public enum WarningType
    {
        /// <summary>Suppresses every warning; not a diagnostic of its own.</summary>
        CCPK0000 = 0,

        CCPK1000 = 1000, NamespaceIDMismatch = CCPK1000,
        CCPK1001 = 1001, ClassNameIDMismatch = CCPK1001,
        CCPK1002 = 1002,
        CCPK1003 = 1003, MissingVersionProfile = CCPK1003,
        CCPK1004 = 1004, HostPromptClash = CCPK1004,
        CCPK1005 = 1005, PortPromptClash = CCPK1005,
        CCPK1006 = 1006, ErrorHandlerPromptClash = CCPK1006,
        CCPK1007 = 1007, BadGameID = CCPK1007,
        CCPK1008 = 1008, EmptyROMTable = CCPK1008,

        CCPK2000 = 2000, DurationInName = CCPK2000,
        CCPK2001 = 2001, EffectDurationMissing = CCPK2001,
        CCPK2002 = 2002, EffectAlignmentMissing = CCPK2002,
        CCPK2003 = 2003, BadEffectID = CCPK2003,
        CCPK2004 = 2004, DuplicateEffectID = CCPK2004,

        CCPK3000 = 3000,
        CCPK3001 = 3001,
        CCPK3002 = 3002,
        CCPK3003 = 3003,

        CCPK4000 = 4000, UnusedConnectorCallReturn = CCPK4000,
        CCPK4001 = 4001, InconsistentConnectorCallSize = CCPK4001,
        CCPK4100 = 4100, UncachedAddressChainAOB = CCPK4100,

        CCPK5000 = 5000, IsReadyMissing = CCPK5000,
        CCPK5001 = 5001, IsReadyAlwaysTrue = CCPK5001,
        CCPK5002 = 5002, GetGameStateMissing = CCPK5002,
        CCPK5003 = 5003, CreatesNewSystemRandom = CCPK5003,
        CCPK5004 = 5004, GetGameStateConstant = CCPK5004,
        CCPK5005 = 5005, MissingStopEffectBaseCall = CCPK5005,
        CCPK5006 = 5006, MissingStopAllEffects = CCPK5006,
        CCPK5007 = 5007, MissingStopAllEffectsBaseCall = CCPK5007,

        CCPK6000 = 6000,
        CCPK6001 = 6001,

        CCPK7000 = 7000, RespondFailureWithoutReason = CCPK7000,
        CCPK7001 = 7001, RespondFailureReasonTooLong = CCPK7001,

        CCPK8000 = 8000, MessageFormat = CCPK8000,
    }
}
