/*
 * Takes one snapshot per frame of the keyboard, mouse, first gamepad and touch panel, and answers
 * queries about it through static methods. Begin reads the current state and must run before any
 * query in a frame. End copies it into the previous-frame fields and must run after the queries.
 * The pressed, clicked and scrolled checks compare the two snapshots, so they rely on that order.
 * When touches exist, the first touch overrides the mouse for position, clicking and dragging.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using MonoGame.Extended;

namespace PriroTia
{
    class Input
    {
        public static KeyboardState ks;
        public static KeyboardState pks;

        public static GamePadState gs;

        public static MouseState ms;
        public static MouseState pms;
        public static GamePadState pgs;

        public static Vector2 mpos;
        public static Vector2 pmpos;

        public static Microsoft.Xna.Framework.Input.Touch.TouchCollection touches;
        public static Microsoft.Xna.Framework.Input.Touch.TouchCollection ptouches;

        public enum Joystick : sbyte
        {
            Left = 0,
            Right = 1,
        }
        public enum ScrollDirection : sbyte
        {
            Up = 0,
            Down = 1,
        }
        public static void Begin()
        {
            ks = Keyboard.GetState();
            ms = Mouse.GetState();
            gs = GamePad.GetState(PlayerIndex.One);
            touches = Microsoft.Xna.Framework.Input.Touch.TouchPanel.GetState();
            if (touches.Count > 0)
                mpos = touches[0].Position;
            else
                mpos = new Vector2(ms.Position.X, ms.Position.Y);
            // Maps screen coordinates back through the inverse of the drawing transform, so a
            // matrix scaling by 2 turns screen (200,100) into (100,50).
            mpos = Vector2.Transform(mpos, Matrix.Invert(Graphics.TransformMatrix));
        }

        /// <summary>
        /// Until End first runs, the previous-frame fields hold default states.
        /// </summary>
        public static void End()
        {
            pks = ks;
            pms = ms;
            pgs = gs;
            pmpos = mpos;
            ptouches = touches;
        }

        public static bool KeyPressed(Keys key)
        {
            // Only true on the one frame the key goes from up to down.
            return ks.IsKeyDown(key) && pks.IsKeyUp(key);
        }

        public static bool KeyDown(Keys key)
        {
            return ks.IsKeyDown(key);
        }

        public static bool KeyUp(Keys key)
        {
            return ks.IsKeyUp(key);
        }

        public static bool ButtonPressed(Buttons button)
        {
            return gs.IsButtonDown(button) && pgs.IsButtonUp(button);
        }

        public static bool ButtonDown(Buttons button)
        {
            return gs.IsButtonDown(button);
        }

        public static bool ButtonUp(Buttons button)
        {
            return gs.IsButtonUp(button);
        }

        public static Vector2 GetJoystick(Joystick thumbstick)
        {
            switch (thumbstick)
            {
                case Joystick.Left:
                    return gs.ThumbSticks.Left;
                case Joystick.Right:
                    return gs.ThumbSticks.Right;
                default:
                    // Reached only by values cast from sbyte outside the enum.
                    return Vector2.Zero;
            }
        }

        /// <summary>
        /// Fires on release, not press.
        /// </summary>
        public static bool Clicked(bool right = false)
        {
            var button = right ? ms.RightButton : ms.LeftButton;
            var previousButton = right ? pms.RightButton : pms.LeftButton;
            // When both frames have touches the mouse is ignored entirely, even if the touch check
            // fails.
            if (touches.Count > 0 && ptouches.Count > 0)
            {
                if (touches[0].State == Microsoft.Xna.Framework.Input.Touch.TouchLocationState.Released)
                {
                    // A touch counts as a click when it is released on this frame after being
                    // pressed or moved on the previous one.
                    if (ptouches[0].State == Microsoft.Xna.Framework.Input.Touch.TouchLocationState.Pressed || ptouches[0].State == Microsoft.Xna.Framework.Input.Touch.TouchLocationState.Moved)
                        return true;
                    return false;
                }
                else
                    return false;
            }

            // Mouse buttons follow the same rule: released now, held last frame.
            return button == ButtonState.Released && previousButton == ButtonState.Pressed;
        }

        public static bool Dragging(bool right = false)
        {
            var button = right ? ms.RightButton : ms.LeftButton;
            if (touches.Count > 0)
                return touches[0].State == Microsoft.Xna.Framework.Input.Touch.TouchLocationState.Moved;

            return button == ButtonState.Pressed;
        }

        public static bool Hovering(Rectangle rect)
        {
            // A zero-size rectangle at the pointer, truncated to whole units, tests the point
            // against rect.
            var _rect = new Rectangle((int)mpos.X, (int)mpos.Y, 0, 0);
            return _rect.Intersects(rect);
        }

        public static bool Hovering(RectangleF rect)
        {
            var _rect = new RectangleF((int)mpos.X, (int)mpos.Y, 0f, 0f);
            return _rect.Intersects(rect);
        }

        public static bool Scrolled(ScrollDirection direction)
        {
            if (direction == ScrollDirection.Up)
                return ms.ScrollWheelValue - pms.ScrollWheelValue >= 1;
            else
                return ms.ScrollWheelValue - pms.ScrollWheelValue <= -1;

        }
    }
}
