/*
 * Base for world objects: empty virtual Update and Draw for subclasses to override, and GetRect
 * for their bounds.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using MonoGame.Extended;
using MonoGame.Extended.Collisions;

namespace PriroTia.Entities;

public class Entity
{
    public Vector2 Position;
    public SizeF Size;
    public float Scale;

    public virtual void Update(GameTime gameTime) { }

    public virtual void Draw(SpriteBatch spriteBatch, Camera camera) { }

    public RectangleF GetRect()
    {
        // Position is the top-left corner and Size is multiplied by Scale, so 16x16 at Scale 2
        // gives 32x32; an unset Scale of 0 gives an empty rectangle.
        return new (Position.X, Position.Y, Size.Width * Scale, Size.Height * Scale);
    }
}
