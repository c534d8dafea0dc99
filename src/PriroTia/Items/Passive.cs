/*
 * A player-owned item that counts Cooldown down by each frame's elapsed seconds. Once the
 * countdown is at or below zero, it calls its Fire action instead.
 */
using System;
using System.Collections.Generic;
using PriroTia.Entities;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using MonoGame.Extended;

namespace PriroTia.Items;

public class Passive : Item
{
    public Player OwnedPlayer;
    public float Cooldown;
    public float CooldownReset;

    public Action<Passive> Fire;

    /// <summary>
    /// True when the reset value is 0.25 or less; for example, 0.2 gives true and 0.5 gives false.
    /// </summary>
    public bool Automatic => CooldownReset <= 0.25f; 
    
    public Passive(string id, string name, float cooldown, Action<Passive> fire, Action<Item> onGet, Action<Item> onUpgrade, List<string> descriptions, Texture2D icon) : base(id, name, ItemType.Passive, onGet, onUpgrade, descriptions, icon)
    {
        CooldownReset = cooldown;
        Fire = fire;
    }

    public void SetOwner(Player player)
    {
        OwnedPlayer = player;
    }

    public override void Update(GameTime gameTime)
    {
        // Cooldown starts at 0, so Fire runs on the first Update. This method only lowers
        // Cooldown, so Fire keeps running every frame until other code sets Cooldown above zero.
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
