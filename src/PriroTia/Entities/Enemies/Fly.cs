using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace PriroTia.Entities.Enemies;

/// <summary>
/// The plain fly: it chases and hovers like the bot fly, but is weaker and is drawn from the "fly"
/// sheet untinted.
/// </summary>
public class Fly : BotFly
{
    private const int SpriteSize = 256;

    public Fly()
    {
        MaxHealth = 3;
        Health = MaxHealth;
        Scale = 0.5f;
        Speed = 120;
        Attack = 3f;
        XP = 1;

        Type = EnemyType.Fly;

        Size = new MonoGame.Extended.SizeF(110, 110);
    }

    public override void Draw(SpriteBatch spriteBatch, Camera camera)
    {
        Vector2 origin = new Vector2(SpriteSize / 2f, SpriteSize / 2f);
        SpriteEffects flip = FacingEast ? SpriteEffects.FlipHorizontally : SpriteEffects.None;
        // frames 0-1 flap, 2 hit, 3 and 4 the corpse as it fades
        int frame = Alive ? (HitTime > 0 ? 2 : AnimationCycleIndex) : (DeadTime <= 0.15f ? 3 : 4);
        float alpha = Alive ? Alpha : 1f - (DeadTime / Manager.CorpseTime);

        if (Alive)
            Graphics.Draw(spriteBatch, Graphics.GetTexture("shadow"), camera.GetScreenPosition(Position),
                new Rectangle(0, 0, SpriteSize, SpriteSize), 0, origin, new Vector2(Scale) * camera.Zoom);

        Graphics.Draw(spriteBatch, Graphics.GetTexture("fly"), camera.GetScreenPosition(Position + new Vector2(0, HeightOffset)),
            new Rectangle(frame * SpriteSize, 0, SpriteSize, SpriteSize), 0, origin, new Vector2(Scale) * camera.Zoom, flip, new Color(new Vector4(1f, 1f, 1f, alpha)));
    }
}
