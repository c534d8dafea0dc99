/*
 * Clickable menu element centred on its Rect position. Update hit-tests the mouse and calls the
 * callback on a click, and Draw renders a texture with centred text. Optional hooks run before and
 * after drawing and after the hover check. Each setter returns the button, so the setters can be
 * chained right after construction, as the main menu does.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using MonoGame.Extended;
using MonoGame.Extended.BitmapFonts;

namespace PriroTia.Menus;

public class Button : Element
{
    public string Text;
    public Texture2D Texture;
    public Vector2 TextureScale;
    public BitmapFont Font;
    public Color Color;

    /// <summary>
    /// Recomputed on every Update while the button is visible; when it is hidden, the button keeps
    /// its last value.
    /// </summary>
    public bool Hovered = false;
    public Action<Button> Callback;

    public Action<SpriteBatch, Button> AdditionalPreDraw;
    public Action<SpriteBatch, Button> AdditionalPostDraw;
    public Action<GameTime, Button> AdditionalUpdate;
    
    public Button(Texture2D texture, Vector2 position, BitmapFont font, string text, float scale = 1.0f, Vector2 textureScale = default, Color color = default, bool visible = true) : base(position, scale, visible)
    {
        // A null texture argument is drawn with the texture named "null", but the size below still
        // comes from the text.
        if (texture == null)
            Texture = Graphics.GetTexture("null");
        else
            Texture = texture;
        
        Font = font;
        Text = text;
        Visible = visible;

        if (color == default) Color = Color.White;
        else Color = color;
        
        // Without an explicit textureScale, the texture scales uniformly by scale, so 0.5 gives
        // (0.5, 0.5).
        if (textureScale == default) TextureScale = new Vector2(scale);
        else TextureScale = textureScale;
        
        // This checks the argument, not the field, so a null texture is sized from the measured
        // text times scale. For example, a 200x80 texture with textureScale (1.25, 0.55) gives a
        // 250x44 rect.
        if (texture != null)
        {
            Rect.Width = texture.Width * TextureScale.X;
            Rect.Height = texture.Height * TextureScale.Y;   
        }
        else
        {
            var measured = Font.MeasureString(Text) * scale;
            Rect.Width = measured.Width;
            Rect.Height = measured.Height;
        }
    }

    public Button SetCallback(Action<Button> callback)
    {
        Callback = callback;
        return this;
    }

    public Button SetAdditionalPreDraw(Action<SpriteBatch, Button> callback)
    {
        AdditionalPreDraw = callback;
        return this;
    }

    public Button SetAdditionalPostDraw(Action<SpriteBatch, Button> callback)
    {
        AdditionalPostDraw = callback;
        return this;
    }

    public Button SetAdditionalUpdate(Action<GameTime, Button> callback)
    {
        AdditionalUpdate = callback;
        return this;
    }

    public override void Update(GameTime gameTime)
    {
        if (Visible)
        {
            Hovered = false;
            RectangleF rect = Rect;
            // Rect.X and Rect.Y hold the centre, so the hit box is shifted up and left by half its
            // size.
            rect.X -= rect.Width / 2f;
            rect.Y -= rect.Height / 2f;
            
            if (Input.Hovering(rect))
            {
                Hovered = true;

                // The callback runs only while the mouse is over the button and
                // Input.Clicked(false) reports a click.
                if (Input.Clicked(false))
                    Callback?.Invoke(this);
            }

            AdditionalUpdate?.Invoke(gameTime, this);   
        }
        
        base.Update(gameTime);
    }

    public override void Draw(SpriteBatch spriteBatch)
    {
        if (Visible)
        {
            // Hooks run in the order pre-hook, texture, text, post-hook, so they can draw beneath
            // or on top of the button.
            AdditionalPreDraw?.Invoke(spriteBatch, this);
            RectangleF spriteRect = new Rectangle(0, 0, Texture.Width, Texture.Height);
            // Setting the origin at half the source size centres the texture on Rect.Position,
            // which matches the centred hit box in Update.
            Graphics.Draw(spriteBatch, Texture, Rect.Position, spriteRect.ToRectangle(false), 0f, spriteRect.Size / 2f, TextureScale, SpriteEffects.None, Color.White, 0f);

            // Hovering turns the label yellow.
            Color color = Hovered ? Color.Yellow : Color.White; 
            
            Graphics.DrawText(spriteBatch, Font, Text, Rect.Position, color, 0.0f, Graphics.Justify.Center, Scale, SpriteEffects.None, 0f);

            AdditionalPostDraw?.Invoke(spriteBatch, this);   
        }
        
        base.Draw(spriteBatch);
    }
}
