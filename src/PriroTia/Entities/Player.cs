/*
 * Represents the keyboard-driven player. Update reads W, A, S and D into a normalised movement
 * vector, advances a walk clock, moves the player, updates each held item and counts down the
 * damage cooldown. Draw maps the walk clock and facing to one of several named textures. Other
 * code drives the player through three entry points. DoDamage can switch the game into the Dead
 * state. GainXP and DoLevelUp advance experience thresholds through Manager.CalculateXP. AddItem
 * upgrades, rejects or stores items up to MaxInventory. Revive undoes the death state.
 */
using System;
using System.Collections.Generic;
using PriroTia.Items;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using MonoGame.Extended;

namespace PriroTia.Entities;

public class Player : Entity
{
    public Vector2 Acceleration;
    public Direction Facing;

    /// <summary>
    /// Speed multiplier applied while DamageCooldown is positive, so a freshly hit player moves at
    /// 65% speed.
    /// </summary>
    public float SlowdownMult = 0.65f;
    public float ProjectileSpeedMult = 1f;

    public float Health;
    public float MaxHealth;
    public float DamageCooldown;
    public float DamageCooldownReset;
    /// <summary>
    /// DoLevelUp adds to LevelsGained on top of Level; this class never changes Level itself.
    /// </summary>
    public int Level;
    public int LevelsGained;
    public int XP;
    public int NeededXP;
    public int PrevNeededXP;

    public List<Item> Inventory = new List<Item>();
    public int MaxInventory = 5;

    /// <summary>
    /// Walk animation clock. A value of 0 means standing still, which selects the idle front
    /// texture.
    /// </summary>
    private double WalkCycle = 0;

    public Player()
    {
        XP = 0;
        Level = 1;
        NeededXP = Manager.CalculateXP(Level);
        PrevNeededXP = Manager.CalculateXP(Level - 1);
        Scale = 0.6f;
        MaxHealth = 100;
        Health = MaxHealth;
        DamageCooldown = 0;
        DamageCooldownReset = 1f;
    }

    /// <summary>
    /// Walk pattern: idle, step one, idle, step two. GetWalkCycleIndex indexes into it.
    /// </summary>
    private static readonly int[] WalkCycleMap = { 0, 1, 0, 2 };


    public float Speed
    {
        get
        {
            // With a speed scale of 1, a hit player moves at 200 × 0.65 = 130 units per second
            // until the cooldown ends.
            float speed = 200 * Manager.PlayerSpeedScale * (DamageCooldown > 0 ? SlowdownMult : 1f);

            return speed;
        }
    }

    public bool Alive => Health > 0;

    private float WalkCooldown { get; set; }

    public override void Draw(SpriteBatch spriteBatch, Camera camera)
    {
        var shadow = Graphics.GetTexture("shadow");
        // The shadow origin uses the texture height for both axes, which centres a square shadow.
        Graphics.Draw(spriteBatch, Graphics.GetTexture("shadow"), camera.GetScreenPosition(Position),
            new Rectangle(0, 0, shadow.Width, shadow.Height), 0, new Vector2(shadow.Height / 2f, shadow.Height / 2f), new Vector2(Scale) * camera.Zoom);

        var texture = "";

        SpriteEffects effect = SpriteEffects.None;

        if (WalkCycle > 0)
        {
            var index = GetWalkCycleIndex(WalkCycle);

            // Index 0 selects the idle pose for the facing; indexes 1 and 2 select walk textures 0
            // and 1.
            if (Facing == Direction.North)
            {
                if (index == 0)
                {
                    texture = "player_idle_back";
                }
                else
                {
                    texture = $"player_walk_back_{index - 1}";
                }
            }
            else if (Facing == Direction.South)
            {
                if (index == 0)
                {
                    texture = "player_idle_front";
                }
                else
                {
                    texture = $"player_walk_front_{index - 1}";
                }
            }

            if (Facing == Direction.East)
            {
                if (index == 0)
                {
                    texture = "player_idle_side";
                }
                else
                {
                    texture = $"player_walk_side_{index - 1}";
                }
            }
            else if (Facing == Direction.West)
            {
                // West reuses the side textures, mirrored horizontally.
                if (index == 0)
                {
                    texture = "player_idle_side";
                }
                else
                {
                    texture = $"player_walk_side_{index - 1}";
                }

                effect = SpriteEffects.FlipHorizontally;
            }
        }
        else
        {
            texture = "player_idle_front";
        }

        var tex = Graphics.GetTexture(texture);

        Graphics.Draw(spriteBatch, tex, camera.GetScreenPosition(Position),
            new Rectangle(0, 0, tex.Width, tex.Height), 0, new Vector2(tex.Height / 2f, tex.Height / 2f), new Vector2(Scale) * camera.Zoom, effect);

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

        var movement = false;

        // Keys are checked in the order S, W, A, D, and each one sets Facing, so with two keys
        // held the later one wins: W plus D faces east.
        if (Input.KeyDown(Keys.S))
        {
            Facing = Direction.South;
            Acceleration += new Vector2(0, 1);
            movement = true;
        }

        if (Input.KeyDown(Keys.W))
        {
            Facing = Direction.North;
            Acceleration += new Vector2(0, -1);
            movement = true;
        }

        if (Input.KeyDown(Keys.A))
        {
            Facing = Direction.West;
            Acceleration += new Vector2(-1, 0);
            movement = true;
        }

        if (Input.KeyDown(Keys.D))
        {
            Facing = Direction.East;
            Acceleration += new Vector2(1, 0);
            movement = true;
        }

        if (!movement)
        {
            WalkCycle = 0;
        }
        else
        {
            // Starting the clock at a random whole value from 0 to 9 begins the walk at a random
            // point of the pattern. The time added next keeps it above zero even when the roll is
            // 0.
            if (WalkCycle == 0)
            {
                WalkCycle = Manager.Random.Next(0, 10);
            }

            WalkCycle += 5f * gameTime.GetElapsedSeconds();
        }

        // Normalising stops diagonal movement from being √2 times faster. Opposing keys cancel to
        // zero, which is skipped because a zero vector cannot be normalised.
        if (Acceleration != Vector2.Zero) Acceleration.Normalize();

        Position += Acceleration * Speed * gameTime.GetElapsedSeconds();

        foreach (var item in Inventory)
        {
            item.Update(gameTime);
        }

        if (DamageCooldown > 0)
        {
            DamageCooldown -= gameTime.GetElapsedSeconds();
        }

        base.Update(gameTime);
    }

    /// <summary>
    /// Linear search by ID over the inventory; returns null when nothing held matches.
    /// </summary>
    public Item FindItem(string id)
    {
        foreach (var item in Inventory)
        {
            if (item.ID == id) return item;
        }

        return null;
    }

    public void AddItem(string id)
    {
        var source = Manager.FindItem(id);

        if (source == null)
        {
            Logger.ErrorLog("No item with key \"" + id + "\"");
            return;
        }

        var inInventory = FindItem(id);

        if (inInventory != null)
        {
            inInventory.Upgrade();          // if inventory already has 5 items, then item just upgrades, so this won't conflict with that warning
        }
        else if (Inventory.Count >= MaxInventory)
        {
            Logger.WarningLog("Player already has max inventory!");
            return;
        }
        else
        {
            // The owner is set on the catalogue item before OnGet runs and before its clone is
            // stored.
            if (source is Weapon) (source as Weapon).SetOwner(this);
            else if (source is Passive) (source as Passive).SetOwner(this);

            source.OnGet?.Invoke(source);

            Inventory.Add(source.Clone());
        }
    }

    /// <summary>
    /// Each hit restarts the damage cooldown, which also slows movement. Damage is subtracted with
    /// no lower bound on Health. Knockback only moves the player when knockbackMult is positive.
    /// </summary>
    public void DoDamage(float damage, Vector2 knockbackDir = default, float knockbackMult = 0)
    {
        DamageCooldown = DamageCooldownReset;
        Health -= damage;

        if (knockbackMult > 0) Position += knockbackDir * knockbackMult;

        if (Health <= 0)
        {
            Manager.Connector.PauseEffects();

            // The give-up button only appears on a death after Revive has cleared FirstDeath.
            if (!Manager.FirstDeath) HUD.Elements["giveUp"].Visible = true;
            Manager.SetState(GameState.Dead);
            HUD.SetDimmer(0.85f, 1f);
        }
    }

    public void GainXP(int amount)
    {
        HUD.XPTimer = 5;
        XP += amount;

        if (XP >= NeededXP) DoLevelUp();
    }

    public void DoLevelUp()
    {
        // Loops so that one large gain can cross several thresholds. For example, if XP passes
        // CalculateXP(1) and CalculateXP(2) but not CalculateXP(3), LevelsGained rises by 2 and
        // NeededXP ends as CalculateXP(3).
        while (XP >= NeededXP)
        {
            LevelsGained++;
            PrevNeededXP = NeededXP;
            NeededXP = Manager.CalculateXP(Level + LevelsGained);
        }

        Manager.DoLevelUp(this);
    }

    public int GetWalkCycleIndex(double time)
    {
        // The clock moves 1.5 pattern steps per unit. For example, time 2.0 gives 3, and
        // WalkCycleMap[3] = 2, the second walk frame.
        var index = ((int)(time * 1.5)) % WalkCycleMap.Length;
        return WalkCycleMap[index];
    }

    /// <summary>
    /// Reverses the death handling in DoDamage, restores full health and sets the HUD revive timer
    /// to 30 before calling Manager.DropNuke.
    /// </summary>
    public void Revive()
    {
        Manager.Connector.ResumeEffects();
        Manager.FirstDeath = false;
        Manager.UnsetState(GameState.Dead);
        HUD.SetDimmer(0f, 7f);
        HUD.ReviveTimer = 30;
        HUD.Elements["giveUp"].Visible = false;
        Health = MaxHealth;

        Manager.DropNuke();
    }
}
