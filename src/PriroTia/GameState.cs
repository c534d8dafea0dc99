namespace PriroTia;

/// <summary>
/// Game-wide state flags; several can be held at once (e.g. InGame | Paused), so every value is
/// its own non-zero bit.
/// </summary>
[Flags]
public enum GameState
{
    Menu = 1,
    InGame = 2,
    Paused = 4,
    LevelUp = 8,
    FirstEffect = 16,
    Dead = 32,
    Loading = 64,
    Quit = 128
}

[Flags]
public enum MenuState
{
    Main = 1
}
