/*
 * A player-owned item with attack and knockback values. It counts Cooldown down by elapsed seconds
 * and calls its Fire action once the countdown reaches zero. It passes no OnGet callback to the
 * base item.
 */
using System;
using System.Collections.Generic;
using PriroTia.Entities;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using MonoGame.Extended;

namespace PriroTia.Items;

public class Weapon : Item
{
    public Player OwnedPlayer;
    public float Cooldown;
    public float CooldownReset;

    public float Attack;
    public float Knockback;

    public Action<Weapon> Fire;

    /// <summary>
    /// True for a reset value of 0.25 or less; for example, 0.1 gives true and 1.0 gives false.
    /// </summary>
    public bool Automatic => CooldownReset <= 0.25f; 
    
    public Weapon(string id, string name, float cooldown, float damage, float knockback, Action<Weapon> fire, Action<Item> onUpgrade, List<string> descriptions, Texture2D icon) : base(id, name, ItemType.Weapon, null, onUpgrade, descriptions, icon)
    {
        CooldownReset = cooldown;

        Attack = damage;
        Knockback = knockback;
        Fire = fire;
    }

    public void SetOwner(Player player)
    {
        OwnedPlayer = player;
    }

    public override void Update(GameTime gameTime)
    {
        // With Cooldown starting at 0, Fire runs on the first Update and again every frame until
        // other code sets Cooldown above zero; this method only decreases it.
        if (Cooldown <= 0)
            Fire.Invoke(this);
        else
            Cooldown -= gameTime.GetElapsedSeconds();
        
        base.Update(gameTime);
    }

    public override void Draw(SpriteBatch spriteBatch)
    {
        base.Draw(spriteBatch);
    }
}
