namespace PriroTia.Games
{
    /// <summary>
    /// What the game is doing, as far as effects care; only Ready lets effects start.
    /// </summary>
    public enum GameState : sbyte
    {
        Unknown = 0,
        Ready = 1,
        Error = -1,
        Paused = -2,
        Menu = -3,
        Cutscene = -4
    }

    /// <summary>
    /// Whether the pack can run effects: Ready while its connector is open.
    /// </summary>
    public enum PackState
    {
        NotReady,
        Ready,
        Error
    }

    /// <summary>
    /// What an identifier given to the scheduler names.
    /// </summary>
    public enum IdentifierType
    {
        /// <summary>An effect ID.</summary>
        Code
    }
}
