// Stand-in for MonoGame.Extended's BitmapFont content reader (the package is not served here). Layout after the
// reader index: the glyph texture (a nested Texture2D object), int32 line height, int32 glyph count, then per glyph
// int32 character, int32 x, y, width, height, int32 x offset, y offset, x advance.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace MonoGame.Extended.BitmapFonts
{
    public class BitmapFontReader : ContentTypeReader<BitmapFont>
    {
        protected override BitmapFont Read(ContentReader input, BitmapFont existingInstance)
        {
            Texture2D texture = input.ReadObject<Texture2D>();
            BitmapFont font = new BitmapFont(texture, input.ReadInt32());
            int count = input.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                char c = (char)input.ReadInt32();
                font.Regions[c] = new BitmapFontRegion
                {
                    Source = new Rectangle(input.ReadInt32(), input.ReadInt32(), input.ReadInt32(), input.ReadInt32()),
                    XOffset = input.ReadInt32(),
                    YOffset = input.ReadInt32(),
                    XAdvance = input.ReadInt32()
                };
            }
            return font;
        }
    }
}
