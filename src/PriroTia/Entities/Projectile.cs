/*
 * Represents a moving projectile, fired either by the player at enemies or, when OwnedPlayer is
 * null, at the player. The constructor fixes lifetime, texture and size, and SetAttributes
 * supplies the per-shot state. Update ages the projectile, moves it along Traj and resolves at
 * most one hit per frame. A hit goes either through the OnImpact callback or through a default
 * that damages the target and expires the projectile. Clone gives each copy its own hit list.
 */
using System;
using System.Collections.Generic;
using PriroTia.Entities.Enemies;
using PriroTia.Items;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using MonoGame.Extended;

namespace PriroTia.Entities;

public class Projectile : Entity
{
    public Player OwnedPlayer;
    public Weapon Weapon;
    
    public float Rotation;
    public float Attack;
    public float Knockback;

    public Vector2 Traj;
    public float Speed;

    public Texture2D Texture;
    public SpriteEffects SpriteEffects;
    public float Alpha;

    public float MaxLifetime;
    public float Lifetime;

    public Action<Projectile, Entity> OnImpact;  // action used when projectile contacts an entity, could be player or enemy

    /// <summary>
    /// Entities this projectile has struck; filled in Update and replaced with an empty list by
    /// Clone.
    /// </summary>
    public List<Entity> EntitiesHit;

    public Projectile(float lifetime, Texture2D texture, Action<Projectile, Entity> onImpact = null)
    {
        MaxLifetime = lifetime;
        OnImpact = onImpact;
        Scale = 0.35f;
        EntitiesHit = new List<Entity>();
        SpriteEffects = SpriteEffects.None;
        Alpha = 1;

        // A missing texture falls back to the "null" texture with a fixed 64 by 64 size. Otherwise
        // the size matches the texture's pixel dimensions.
        if (texture == null)
        {
            Texture = Graphics.GetTexture("null");
            Size = new Vector2(64, 64);
        }
        else
        {
            Texture = texture;
            Size = new Vector2(Texture.Width, Texture.Height);
        }
    }

    public void SetAttributes(Player ownedPlayer, Weapon weapon, Vector2 position, Vector2 traj, float rotation, float speed, float attack, float knockback)
    {
        OwnedPlayer = ownedPlayer;
        Weapon = weapon;
        Rotation = rotation;
        Attack = attack;
        Knockback = knockback;
        Position = position;
        Traj = traj;
        Speed = speed;
    }

    public override void Update(GameTime gameTime)
    {
        Lifetime += gameTime.GetElapsedSeconds();

        // Expired projectiles remove themselves from Manager.Entities and skip movement and
        // collision. Setting Lifetime to MaxLifetime triggers this on the next frame.
        if (Lifetime >= MaxLifetime)
        {
            Manager.Entities.Remove(this);
            return;
        }

        Position += Traj * Speed * gameTime.GetElapsedSeconds();
        
        for (var i = 0; i < Manager.Entities.Count; i++)
        {
            var e = Manager.Entities[i];

            // Ownership picks the target side: a player-owned shot checks only living enemies, and
            // an unowned one checks only the player.
            if (OwnedPlayer != null)
            {
                if (e is not Enemy) continue;
                var enemy = (e as Enemy);
                
                if (GetRect().Intersects(enemy.GetRect()) && enemy.Alive)
                {
                    // With a callback, the callback alone decides damage and expiry. Without one,
                    // the projectile expires and passes Traj as the knockback direction.
                    if (OnImpact != null) OnImpact.Invoke(this, enemy);
                    else
                    {
                        Lifetime = MaxLifetime;
                        enemy.DoDamage(OwnedPlayer, Attack, Traj, Knockback);
                    }
                    
                    EntitiesHit.Add(e);
                    // The break ends the scan at the first target, so a shot hits at most one
                    // entity per frame.
                    break;
                }
            }
            else
            {
                if (e is not Player) continue;
                var player = (e as Player);
                
                if (GetRect().Intersects(player.GetRect()) && player.Alive)
                {
                    if (OnImpact != null) OnImpact.Invoke(this, player);
                    else
                    {
                        Lifetime = MaxLifetime;
                        player.DoDamage(Attack, Traj, Knockback);
                    }
                    EntitiesHit.Add(e);
                    break;
                }
            }
        }

        base.Update(gameTime);
    }

    public override void Draw(SpriteBatch spriteBatch, Camera camera)
    {
        // Drawn centred on Position, rotated by Rotation, with Alpha as transparency.
        Graphics.Draw(spriteBatch, Texture, camera.GetScreenPosition(Position),
            new Rectangle(0, 0, Texture.Width, Texture.Height), Rotation, new Vector2(Texture.Width, Texture.Height) / 2f, new Vector2(Scale, Scale) * camera.Zoom, SpriteEffects, new Color(new Vector4(1f, 1f, 1f, Alpha)));
        base.Draw(spriteBatch, camera);
    }

    public Projectile Clone()
    {
        // MemberwiseClone copies the list reference, so the clone gets a hit list of its own.
        Projectile projectile = (Projectile)MemberwiseClone();
        projectile.EntitiesHit = new List<Entity>();

        return projectile;
    }
}
