// Stand-in for MonoGame.Extended's SizeF (the package is not served here): a width and height in floats.
using Microsoft.Xna.Framework;

namespace MonoGame.Extended
{
    public struct SizeF
    {
        public float Width;
        public float Height;

        public SizeF(float width, float height)
        {
            Width = width;
            Height = height;
        }

        public static SizeF operator *(SizeF size, float value) => new SizeF(size.Width * value, size.Height * value);

        public static SizeF operator /(SizeF size, float value) => new SizeF(size.Width / value, size.Height / value);

        public static implicit operator Vector2(SizeF size) => new Vector2(size.Width, size.Height);

        public static implicit operator SizeF(Vector2 vector) => new SizeF(vector.X, vector.Y);
    }
}
