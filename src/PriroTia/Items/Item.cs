/*
 * An upgradeable item whose description list sets its level cap, with Level starting at 1. It
 * stores OnGet and OnUpgrade callbacks, and Upgrade invokes OnUpgrade. Subclasses override Update
 * and Draw for their per-frame behaviour.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using MonoGame.Extended;

namespace PriroTia.Items;

public class Item
{
    public string ID;
    public string Name;
    public ItemType Type;
    public int Level;
    public int MaxLevel;
    
    public List<string> Descriptions;
    public Texture2D Icon;

    public Action<Item> OnGet;
    public Action<Item> OnUpgrade;
    
    public Item(string id, string name, ItemType type, Action<Item> onGet, Action<Item> onUpgrade, List<string> descriptions, Texture2D icon)
    {
        ID = id;
        Name = name;
        Type = type;
        OnGet = onGet;
        OnUpgrade = onUpgrade;
        Descriptions = descriptions;
        Icon = icon;

        Level = 1;

        // There is one description per level, so three descriptions give MaxLevel 3; a null list
        // gives 0.
        if (descriptions == null) MaxLevel = 0;
        else MaxLevel = descriptions.Count;
    }

    public virtual void Update(GameTime gameTime) { }

    public virtual void Draw(SpriteBatch spriteBatch) { }

    public virtual void Upgrade()
    {
        // Level rises before OnUpgrade runs, so the callback sees the new level.
        Level++;
        OnUpgrade?.Invoke(this);
    }

    public Item Clone()
    {
        // This is a shallow copy: value fields are copied, but the clone shares the Descriptions
        // list, the Icon and the callbacks with the original.
        return (Item)MemberwiseClone();
    }
}
