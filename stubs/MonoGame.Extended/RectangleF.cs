// Stand-in for MonoGame.Extended's RectangleF (the package is not served here): an axis-aligned rectangle in floats.
using Microsoft.Xna.Framework;

namespace MonoGame.Extended
{
    public struct RectangleF
    {
        public float X;
        public float Y;
        public float Width;
        public float Height;

        public RectangleF(float x, float y, float width, float height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public RectangleF(Vector2 position, SizeF size) : this(position.X, position.Y, size.Width, size.Height)
        {
        }

        public Vector2 Position => new Vector2(X, Y);

        public SizeF Size => new SizeF(Width, Height);

        // Same rule as XNA's Rectangle.Intersects: edges that only touch do not count, so an empty
        // rectangle hits only when it lies strictly inside.
        public bool Intersects(RectangleF other)
        {
            return other.X < X + Width && X < other.X + other.Width && other.Y < Y + Height && Y < other.Y + other.Height;
        }

        public static implicit operator RectangleF(Rectangle rectangle) => new RectangleF(rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height);
    }
}
