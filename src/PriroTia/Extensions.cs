/*
 * Conversion helpers between MonoGame and MonoGame.Extended value types.
 */
using Microsoft.Xna.Framework;
using MonoGame.Extended;

namespace PriroTia
{
    public static class Extensions
    {
        public static Vector2 ToVector(this SizeF size)
        {
            return new Vector2(size.Width, size.Height);
        }

        public static Color ToColor(this Vector3 vec)
        {
            // Treats the components as 0–255 channels, so (255, 128, 0) becomes (1, 128/255 ≈ 0.5,
            // 0).
            return new Color(vec.X / 255, vec.Y / 255, vec.Z / 255);
        }

        /// <summary>
        /// With floor false every field is rounded up, and with floor true every field is rounded
        /// down.
        /// </summary>
        public static Rectangle ToRectangle(this RectangleF rect, bool floor = false)
        {
            Rectangle result;
            if(!floor)
            {
                // Ceiling of 1.2 is 2 and of -1.5 is -1; position and size are rounded separately,
                // so X 0.5 with Width 2 gives X 1 and Width 2.
                result.X = (int)MathF.Ceiling(rect.X);
                result.Y = (int)MathF.Ceiling(rect.Y);
                result.Width = (int)MathF.Ceiling(rect.Width);
                result.Height = (int)MathF.Ceiling(rect.Height);
            }
            else
            {
                result.X = (int)MathF.Floor(rect.X);
                result.Y = (int)MathF.Floor(rect.Y);
                result.Width = (int)MathF.Floor(rect.Width);
                result.Height = (int)MathF.Floor(rect.Height);
            }
            return result;
        }
    }
}
