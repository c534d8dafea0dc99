/*
 * Defines a ground enemy that walks straight at the player. Once it is within twice the minimum
 * enemy distance, it burns a half-second fuse while shaking. It then deals its attack to the
 * player, drops its own health to zero and plays an explosion sound. Update drives the fade-in,
 * steering, fuse and animation clock each frame. Draw reads that shared state (Alpha, ShakeOffset,
 * AnimationCycle, FacingEast, HitTime, DeadTime) to pick a 256-pixel column of the "bombspider"
 * strip. A dead spider skips all of this and only runs the base update.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using MonoGame.Extended;

namespace PriroTia.Entities.Enemies;

public class BombSpider : Enemy
{
    public float Alpha;
    public bool FacingEast;
    private readonly int SpriteSize = 256;
    public float AnimationCycle;

    /// <summary>
    /// Walking frames are sheet columns 0 to 2. AnimationCycle grows by 10 per second, so a cycle
    /// of 7.4 gives 7.4 % 3 = 1.4, which floors to frame 1.
    /// </summary>
    public int AnimationCycleIndex => (int)Math.Floor(AnimationCycle % 3);
    /// <summary>
    /// Offset added to column 3 when drawing the corpse: 1 gives column 4 for the first 0.15
    /// seconds of death, and 2 gives column 5 afterwards.
    /// </summary>
    public int DeadAnimationIndex
    {
        get
        {
            if (DeadTime <= 0.15f)
            {
                return 1;
            }
            else if (DeadTime >= 0.15f && DeadTime < 1f)
            {
                return 2;
            }
            else
            {
                return 2;
            }
        }
    }

    /// <summary>
    /// Random jitter added to the draw position of shadow and body while the fuse burns; it is
    /// reset to zero whenever the spider is out of range.
    /// </summary>
    public Vector2 ShakeOffset = Vector2.Zero;
    /// <summary>
    /// Seconds the spider has spent inside blast range; the blast fires once this reaches 0.5.
    /// </summary>
    public float ExplosionTimer = 0f;

    public BombSpider()
    {
        MaxHealth = 25;
        Health = MaxHealth;
        Scale = 0.6f;
        Speed = 200;
        Attack = 25;
        XP = 5;

        Type = EnemyType.BombSpider;

        Size = new MonoGame.Extended.SizeF(145, 145);
    }

    public override void Draw(SpriteBatch spriteBatch, Camera camera)
    {
        if (Alive)
        {
            Graphics.Draw(spriteBatch, Graphics.GetTexture("shadow"), camera.GetScreenPosition(Position + ShakeOffset),
            new Rectangle(0, 0, SpriteSize, SpriteSize), 0, new Vector2(SpriteSize / 2f, SpriteSize / 2f), new Vector2(Scale) * camera.Zoom);

            var rect = new Rectangle(0, 0, SpriteSize, SpriteSize);

            // Column 3 is the hit flash, shown instead of the walk frame while HitTime is
            // positive.
            if (HitTime > 0)
            {
                rect.X = SpriteSize * 3;
            }
            else
            {
                rect.X = AnimationCycleIndex * SpriteSize;
            }

            Graphics.Draw(spriteBatch, Graphics.GetTexture("bombspider"), camera.GetScreenPosition(Position + ShakeOffset),
                rect, 0, new Vector2(SpriteSize / 2f, SpriteSize / 2f), new Vector2(Scale) * camera.Zoom, FacingEast ? SpriteEffects.None : SpriteEffects.FlipHorizontally, new Color(new Vector4(1f, 1f, 1f, Alpha)));
        }
        else
        {
            // The corpse fades linearly and is drawn without shake: at half of Manager.CorpseTime
            // the alpha is 0.5.
            float alpha = 1f * (1f - (DeadTime / Manager.CorpseTime));

            Graphics.Draw(spriteBatch, Graphics.GetTexture("bombspider"), camera.GetScreenPosition(Position),
                new Rectangle((SpriteSize * 3) + (DeadAnimationIndex * SpriteSize), 0, SpriteSize, SpriteSize), 0, new Vector2(SpriteSize / 2f, SpriteSize / 2f), new Vector2(Scale) * camera.Zoom, FacingEast ? SpriteEffects.None : SpriteEffects.FlipHorizontally, new Color(new Vector4(1f, 1f, 1f, alpha)));
        }

        base.Draw(spriteBatch, camera);
    }

    public override void Update(GameTime gameTime)
    {
        if (!Alive)
        {
            base.Update(gameTime);
            return;
        }

        Acceleration = Vector2.Zero;

        if (Alpha < 1f)
        {
            // Fade-in: each frame moves Alpha a 3·dt share of the way to 1, about 0.05 of the gap
            // at 60 fps. The 0.99 snap ends what would otherwise be an endless approach.
            Alpha = MathHelper.Lerp(Alpha, 1f, 3f * gameTime.GetElapsedSeconds());

            if (Alpha >= 0.99f) Alpha = 1f;
        }

        // Moving out of range cancels the fuse, so a player who backs away resets it to zero.
        if (Vector2.Distance(Manager.Player.Position, Position) > Manager.MinEnemyDistance * 2)
        {
            Acceleration = (Manager.Player.Position - Position).NormalizedCopy();
            ShakeOffset = Vector2.Zero;

            if (ExplosionTimer > 0)
            {
                ExplosionTimer = 0;
            }
        }
        else
        {
            if (ExplosionTimer >= 0.5f)
            {
                Manager.Player.DoDamage(Attack);
                Health = 0;
                Audio.PlaySFX(Audio.SoundEffectCache["explosion"]);
            }
            else
            {
                ExplosionTimer += gameTime.GetElapsedSeconds();

                // Shake grows with the fuse: at 0.25 s progress is 0.5, so each axis jitters
                // within ±3 pixels.
                var progress = ExplosionTimer / 0.5f;
                var dist = 6f;

                ShakeOffset = new Vector2(Manager.Random.NextSingle(-dist, dist), Manager.Random.NextSingle(-dist, dist)) * progress;
            }
        }

        // Facing only changes while there is sideways movement. An X of 0.1 or more faces east,
        // any other nonzero X faces west, and zero keeps the previous facing.
        if (MathF.Abs(Acceleration.X) > 0)
        {
            if (Acceleration.X >= 0.1f)
            {
                FacingEast = true;
            }
            else
            {
                FacingEast = false;
            }
        }

        // Acceleration is either zero or a normalised vector, so this is 200 units per second
        // scaled by the global enemy speed factor.
        var speed = Acceleration * (Speed * Manager.EnemySpeedScale);

        Position += speed * gameTime.GetElapsedSeconds();

        AnimationCycle += 10f * gameTime.GetElapsedSeconds();

        base.Update(gameTime);
    }
}
