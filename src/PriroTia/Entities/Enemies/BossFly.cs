/*
 * Defines a large, red-tinted flying enemy that chases the player until within the minimum enemy
 * distance. There it deals its attack at most once per cooldown second. Update handles fade-in,
 * steering, the contact attack, a vertical bob held in HeightOffset and the animation clock. Draw
 * turns that state into a two-frame flap, a hit frame and a two-step corpse from the "fly" strip.
 * The shadow stays at Position while the body is drawn with the bob offset, so the fly appears to
 * hover.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using MonoGame.Extended;

namespace PriroTia.Entities.Enemies;

public class BossFly : Enemy
{
    public float Alpha;
    public bool FacingEast;
    private readonly int SpriteSize = 256;
    public float HeightOffset;
    public bool FlyUp = true;
    public float AnimationCycle;

    /// <summary>
    /// Flap frames are columns 0 and 1. Because AnimationCycle grows by 25 per second, the frame
    /// swaps 25 times a second.
    /// </summary>
    public int AnimationCycleIndex => (int)Math.Floor(AnimationCycle % 2);

    public BossFly()
    {
        MaxHealth = 250;
        Health = MaxHealth;
        Scale = 1.25f;
        Speed = 100;
        Attack = 16f;
        AttackCooldownReset = 1f;
        XP = 50;

        Type = EnemyType.BossFly;

        Size = new MonoGame.Extended.SizeF(110, 110);

        // A random starting height staggers the bob, so flies spawned together do not move in
        // step.
        HeightOffset = Manager.Random.NextSingle(-2f, 6f);
    }

    public override void Draw(SpriteBatch spriteBatch, Camera camera)
    {
        if (Alive)
        {
            Graphics.Draw(spriteBatch, Graphics.GetTexture("shadow"), camera.GetScreenPosition(Position),
            new Rectangle(0, 0, SpriteSize, SpriteSize), 0, new Vector2(SpriteSize / 2f, SpriteSize / 2f), new Vector2(Scale) * camera.Zoom);

            var rect = new Rectangle(0, 0, SpriteSize, SpriteSize);

            if (HitTime > 0)
            {
                // Column 2 is the hit frame, shown while HitTime is positive.
                rect.X = SpriteSize * 2;
            }
            else
            {
                rect.X = AnimationCycleIndex * SpriteSize;
            }

            // This sheet is flipped when facing east, the opposite of the spider. The 0.6 green
            // and blue factors tint the sprite red.
            Graphics.Draw(spriteBatch, Graphics.GetTexture("fly"), camera.GetScreenPosition(Position + new Vector2(0, HeightOffset)),
                rect, 0, new Vector2(SpriteSize / 2f, SpriteSize / 2f), new Vector2(Scale) * camera.Zoom, FacingEast ? SpriteEffects.FlipHorizontally : SpriteEffects.None, new Color(new Vector4(1f, 0.6f, 0.6f, Alpha)));
        }
        else
        {
            float alpha = 1f * (1f - (DeadTime / Manager.CorpseTime));

            // The corpse uses column 3 for the first 0.15 seconds after death, then column 4,
            // fading out linearly over Manager.CorpseTime.
            Graphics.Draw(spriteBatch, Graphics.GetTexture("fly"), camera.GetScreenPosition(Position + new Vector2(0, HeightOffset)),
                new Rectangle(DeadTime <= 0.15f ? SpriteSize * 3 : SpriteSize * 4, 0, SpriteSize, SpriteSize), 0, new Vector2(SpriteSize / 2f, SpriteSize / 2f), new Vector2(Scale) * camera.Zoom, FacingEast ? SpriteEffects.FlipHorizontally : SpriteEffects.None, new Color(new Vector4(1f, 0.6f, 0.6f, alpha)));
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
            Alpha = MathHelper.Lerp(Alpha, 1f, 3f * gameTime.GetElapsedSeconds());

            if (Alpha >= 0.99f) Alpha = 1f;
        }

        if (Vector2.Distance(Manager.Player.Position, Position) > Manager.MinEnemyDistance)
        {
            Acceleration = (Manager.Player.Position - Position).NormalizedCopy();
        }
        else
        {
            // The attack only lands once the cooldown has run out. Resetting it to
            // AttackCooldownReset (1 s) caps contact damage at 16 per second.
            if (AttackCooldown <= 0)
            {
                Manager.Player.DoDamage(Attack);
                AttackCooldown = AttackCooldownReset;
            }
        }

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

        var speed = Acceleration * (Speed * Manager.EnemySpeedScale);

        Position += speed * gameTime.GetElapsedSeconds();

        // Bob: the offset eases toward 10 while rising and toward -5 while falling, but flips
        // direction at 8 and -3. Because lerp never reaches its target, aiming past each threshold
        // is what lets the flip happen.
        if (FlyUp)
        {
            if (HeightOffset >= 8f)
            {
                FlyUp = false;
            }

            HeightOffset = MathHelper.Lerp(HeightOffset, 10f, 2f * gameTime.GetElapsedSeconds());
        }
        else      // FlyDown
        {
            if (HeightOffset <= -3f)
            {
                FlyUp = true;
            }

            HeightOffset = MathHelper.Lerp(HeightOffset, -5f, 2f * gameTime.GetElapsedSeconds());
        }
        
        // The cooldown counts down whether or not the player is in reach, and stops once it drops
        // below zero.
        if (AttackCooldown >= 0)
        {
            AttackCooldown -= gameTime.GetElapsedSeconds();
        }

        AnimationCycle += 25f * gameTime.GetElapsedSeconds();

        base.Update(gameTime);
    }
}
