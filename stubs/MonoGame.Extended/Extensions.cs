// Stand-in for the MonoGame.Extended extension methods the game calls (the package is not served here).
using System;
using Microsoft.Xna.Framework;

namespace MonoGame.Extended
{
    public static class GameTimeExtensions
    {
        public static float GetElapsedSeconds(this GameTime gameTime) => (float)gameTime.ElapsedGameTime.TotalSeconds;
    }

    public static class RandomExtensions
    {
        // Uniform in [min, max).
        public static float NextSingle(this Random random, float min, float max) => min + (float)random.NextDouble() * (max - min);
    }

    public static class Vector2Extensions
    {
        public static Vector2 NormalizedCopy(this Vector2 vector)
        {
            return vector / vector.Length();
        }

        // 0 points up (negative y) and the angle grows clockwise.
        public static float ToAngle(this Vector2 vector) => MathF.Atan2(vector.X, -vector.Y);
    }
}

namespace MonoGame.Extended.Collisions
{
    // The game imports this namespace but uses nothing from it.
    public interface ICollisionActor
    {
    }
}
