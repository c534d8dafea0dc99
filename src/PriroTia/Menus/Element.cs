/*
 * Base menu element: a rectangle placed at the given position with zero size for subclasses to
 * fill in, plus a scale and a visibility flag.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using MonoGame.Extended;

namespace PriroTia.Menus;

public class Element
{
    public RectangleF Rect;
    public float Scale;
    public bool Visible;
    
    public Element(Vector2 position, float scale, bool visible)
    {
        // The size starts at zero here; Button sets Width and Height after this runs.
        Rect = new RectangleF(position, new SizeF());
        Scale = scale;
        Visible = visible;
    }
    
    public virtual void Update(GameTime gameTime) { }
    
    public virtual void Draw(SpriteBatch spriteBatch) { }
}
