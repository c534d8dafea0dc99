// Stand-in for MonoGame.Extended's BitmapFont (the package is not served here): glyphs cut from one texture.
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace MonoGame.Extended.BitmapFonts
{
    public class BitmapFontRegion
    {
        public Rectangle Source;
        public int XOffset;
        public int YOffset;
        public int XAdvance;
    }

    public class BitmapFont
    {
        public Texture2D Texture;
        public int LineHeight;
        public Dictionary<char, BitmapFontRegion> Regions = new Dictionary<char, BitmapFontRegion>();

        public BitmapFont(Texture2D texture, int lineHeight)
        {
            Texture = texture;
            LineHeight = lineHeight;
        }

        // Unscaled size: the sum of the advances of the known characters by one line height.
        public SizeF MeasureString(string text)
        {
            float width = 0;
            foreach (char c in text)
            {
                if (Regions.TryGetValue(c, out BitmapFontRegion region))
                    width += region.XAdvance;
            }
            return new SizeF(width, LineHeight);
        }
    }

    public static class BitmapFontExtensions
    {
        // The origin is in unscaled text units; rotation and scale turn around the position.
        public static void DrawString(this SpriteBatch spriteBatch, BitmapFont font, string text, Vector2 position, Color color, float rotation, Vector2 origin, float scale, SpriteEffects effect, float layerDepth)
        {
            float x = 0;
            foreach (char c in text)
            {
                if (!font.Regions.TryGetValue(c, out BitmapFontRegion region))
                    continue;
                if (region.Source.Width > 0 && region.Source.Height > 0)
                {
                    Vector2 glyphOrigin = origin - new Vector2(x + region.XOffset, region.YOffset);
                    spriteBatch.Draw(font.Texture, position, region.Source, color, rotation, glyphOrigin, scale, effect, layerDepth);
                }
                x += region.XAdvance;
            }
        }
    }
}
