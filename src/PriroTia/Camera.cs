/*
 * Follows a focal point and a target zoom by easing toward them each frame, and maps world
 * positions to screen positions centred on the camera.
 */
using Microsoft.Xna.Framework;
using MonoGame.Extended;

namespace PriroTia
{
    public class Camera
    {
        private static readonly float VisibleThreshold = 128;

        private Vector2 FocalPoint = Vector2.Zero;
        private float ScrollSpeed = 8;
        public float Zoom = 0.8f;
        private float ToZoom = 0.8f;
        private float ZoomSpeed = 5f;
        public Vector2 Position = Vector2.Zero;

        public Vector2 Section = Vector2.Zero;

        public void Update(GameTime gameTime)
        {
            // The lerp factor is speed times frame time: at 60 frames a second, 8 × 1/60 ≈ 0.13 of
            // the remaining distance is covered each frame.
            Position = Vector2.Lerp(Position, FocalPoint, ScrollSpeed * gameTime.GetElapsedSeconds());

            Zoom = MathHelper.Lerp(Zoom, ToZoom, ZoomSpeed * gameTime.GetElapsedSeconds());

            // Section indexes map-sized cells centred on the origin: with width 1000, X 600 gives
            // Floor(1100/1000) = 1 and X -600 gives -1.
            Section = new Vector2(MathF.Floor((Position.X + Manager.World.MapSize.Width / 2) / Manager.World.MapSize.Width), MathF.Floor((Position.Y + Manager.World.MapSize.Height / 2) / Manager.World.MapSize.Height));

            Zoom = MathHelper.Clamp(Zoom, 0.5f, 2f);
            ToZoom = MathHelper.Clamp(ToZoom, 0.5f, 2f);

            if (Input.KeyDown(Microsoft.Xna.Framework.Input.Keys.C))
            {
                ToZoom = 0.8f;
            }
        }

        public void SetFocalPoint(Vector2 focalPoint)
        {
            FocalPoint = focalPoint;
        }

        public void SetZoom(float zoom)
        {
            ToZoom = zoom;
        }

        public Vector2 GetScreenPosition(Vector2 position)
        {
            // The camera Position maps to the centre of the base resolution, and zoom scales
            // distances from that point.
            return (position - Position) * Zoom + Graphics.BaseResolution.ToVector() / 2;
        }

        public bool Visible(Vector2 position)
        {
            Vector2 pos = GetScreenPosition(position);

            // A position counts as visible up to 128 pixels beyond any screen edge.
            return !(pos.X > Graphics.BaseResolution.Width + VisibleThreshold ||
                pos.X < -VisibleThreshold ||
                pos.Y > Graphics.BaseResolution.Height + VisibleThreshold ||
                pos.Y < -VisibleThreshold);
        }
    }
    
}
