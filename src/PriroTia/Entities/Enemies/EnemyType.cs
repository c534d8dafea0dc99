namespace PriroTia.Entities.Enemies;

/// <summary>
/// The names are the level-file tokens; EventParser.StringToEnemy walks values 1..Count-1, so they
/// stay contiguous with Unknown at 0.
/// </summary>
public enum EnemyType
{
    Unknown,
    Fly,
    BotFly,
    BombSpider,
    BossFly
}
