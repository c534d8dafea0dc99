using Microsoft.Xna.Framework;
using MonoGame.Extended;

namespace PriroTia.Entities.Enemies;

/// <summary>
/// Base of every enemy: health, damage with knockback and hit flash, XP to the player whose hit
/// kills it, and the corpse that is removed after Manager.CorpseTime. Subclasses call base.Update
/// last.
/// </summary>
public class Enemy : Entity
{
    public EnemyType Type;

    public float Health;
    public float MaxHealth;
    public float Speed;
    public float Attack;
    public float AttackCooldown;
    public float AttackCooldownReset;
    public int XP;

    public float HitTime;
    public float DeadTime;

    public Vector2 Acceleration;

    public bool Alive => Health > 0;

    public void SetPosition(Vector2 position)
    {
        Position = position;
    }

    public void DoDamage(Player killer, float dmg, Vector2 dir, float knockMult)
    {
        if (!Alive)
            return;

        Health -= dmg;
        HitTime = 0.15f;

        if (knockMult > 0) Position += dir * knockMult;

        if (!Alive)
        {
            DeadTime = 0;
            killer?.GainXP(XP);
        }
    }

    public override void Update(GameTime gameTime)
    {
        if (Alive)
        {
            if (HitTime > 0) HitTime -= gameTime.GetElapsedSeconds();
        }
        else
        {
            DeadTime += gameTime.GetElapsedSeconds();

            if (DeadTime >= Manager.CorpseTime)
                Manager.Entities.Remove(this);
        }

        base.Update(gameTime);
    }
}
