/*
 * Holds the shared rendering state as statics: the device manager, asset caches keyed by name, two
 * clamped samplers and a transform that maps a fixed 1920x1080 design space onto the actual back
 * buffer. ApplyChanges derives orientation, scale and a centring offset from Resolution and must
 * run before Begin draws scaled, since TransformMatrix is set only there. The texture helpers add
 * and remove named entries in TextureCache, and unknown names fall back to the "null" texture.
 * Begin, Draw and DrawText are thin wrappers over SpriteBatch that supply the sampler, the
 * transform and text alignment.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using MonoGame.Extended;
using MonoGame.Extended.BitmapFonts;

namespace PriroTia {
    public class Graphics
    {

        /// <summary>
        /// Set by ApplyChanges from the aspect of Resolution.
        /// </summary>
        public enum Orientation
        {
            Landscape,
            Portrait,
            Square
        }

        /// <summary>
        /// Chooses the origin DrawText passes to SpriteBatch.DrawString.
        /// </summary>
        public enum Justify
        {
            Left,
            Center
        }
        public static GraphicsDeviceManager DeviceManager;
        public static GraphicsAdapter Adapter;
        public static SpriteBatch SpriteBatch;
        public static Dictionary<string, Texture2D> TextureCache;
        public static Dictionary<string, BitmapFont> FontCache;
        public static Dictionary<string, Effect> ShaderCache;
        public static SamplerState PointSampler = new SamplerState
        {
            Filter = TextureFilter.Point,
            AddressU = TextureAddressMode.Clamp,
            AddressV = TextureAddressMode.Clamp
        };
        public static SamplerState LinearSampler = new SamplerState
        {
            Filter = TextureFilter.Linear,
            AddressU = TextureAddressMode.Clamp,
            AddressV = TextureAddressMode.Clamp
        };
        /// <summary>
        /// Only set by ApplyChanges; it scales base-resolution coordinates to window pixels and
        /// centres them.
        /// </summary>
        public static Matrix TransformMatrix;
        public static float FrameRate = 0f;
        public static SizeF WindowedResolution = new SizeF(1280, 720);
        public static SizeF Resolution = new SizeF(1280, 720);
        /// <summary>
        /// Design space that scaled drawing targets; Scale maps it onto Resolution.
        /// </summary>
        public static SizeF BaseResolution = new SizeF(1920, 1080);
        public static bool Fullscreen = false;
        public static float Scale = 1f;
        public static Orientation DisplayOrientation = Orientation.Landscape;
        public static void ToggleFullscreen()
        {
            Fullscreen = !Fullscreen;
            if (!Fullscreen)
            {
                // Restores the windowed size. Fullscreen writes only go to Resolution, so
                // WindowedResolution still holds the windowed size.
                Resolution = WindowedResolution;
            } else
            {
                Resolution.Width = Adapter.CurrentDisplayMode.Width;
                Resolution.Height = Adapter.CurrentDisplayMode.Height;
            }
            ApplyChanges();
        }
        public static void ApplyChanges()
        {
            DeviceManager.IsFullScreen = Fullscreen;
            // With fullscreen on this turns hardware mode switching off, so MonoGame uses a
            // borderless fullscreen window at the desktop mode.
            DeviceManager.HardwareModeSwitch = !Fullscreen;

            if (Resolution.Width > Resolution.Height) {
                DisplayOrientation = Orientation.Landscape;
            } else if (Resolution.Width < Resolution.Height) {
                DisplayOrientation = Orientation.Portrait;
            } else if (Resolution.Width == Resolution.Height) {
                DisplayOrientation = Orientation.Square;
            }

            DeviceManager.PreferredBackBufferWidth = (int)Resolution.Width;
            DeviceManager.PreferredBackBufferHeight = (int)Resolution.Height;

            // Scale fits the longer side. Example: 1280x720 gives 1280/1920 = 0.667, and
            // 1080*0.667 = 720 fills the height exactly. Square and portrait sizes take the height
            // branch.
            if (Resolution.Width > Resolution.Height)
            {
                Scale = Resolution.Width / BaseResolution.Width;
                
            } else
            {
                Scale = Resolution.Height / BaseResolution.Height;
            }
            
            // Centres the scaled design space. For 1280x1024, Scale is 0.667, the content is 720
            // high, and (720-1024)/-2 = 152 shifts it down 152 px. A negative offset, as in
            // portrait, moves content left and crops the sides.
            Vector3 offset = new Vector3((BaseResolution.Width * Scale - Resolution.Width) / -2, (BaseResolution.Height * Scale - Resolution.Height) / -2, 0);
            TransformMatrix = Matrix.CreateScale(Scale, Scale, 1);
            TransformMatrix.Translation = Matrix.CreateTranslation(offset).Translation;

            DeviceManager.SynchronizeWithVerticalRetrace = true;

            DeviceManager.ApplyChanges();
        }
        public static Texture2D GetTexture(string key)
        {
            if (TextureCache.TryGetValue(key, out Texture2D texture))
            {
                return texture;
            } else
            {
                Logger.ErrorLog($@"Texture with key ""{key}"" not found!");
                // Throws KeyNotFoundException if the "null" entry itself has been removed.
                return TextureCache["null"];
            }
        }

        public static Texture2D LoadTexture(string key, string path)
        {
            if (TextureCache.ContainsKey(key))
            {
                Logger.ErrorLog($@"Texture with key ""{key}"" already exists");
                // An existing key is never replaced; null signals the duplicate, while a missing
                // asset throws from Content.Load instead.
                return null;
            }
            Texture2D tex = Program.Game.Content.Load<Texture2D>(path);
            TextureCache.Add(key, tex);
            return tex;
        }

        public static List<string> LoadTextures(Dictionary<string, string> textures)
        {
            List<string> errors = new();
            foreach (KeyValuePair<string, string> tex in textures)
            {
                if (LoadTexture(tex.Key, tex.Value) == null) { errors.Add(tex.Key); }
            }
            if (errors.Count > 0) { return errors; }
            // Returns null when every key was new, so callers must check for null before reading
            // the list of duplicate keys.
            return null;
        }

        public static void UnloadTextures(Dictionary<string, string> textures)
        {
            foreach (KeyValuePair<string, string> tex in textures)
            {
                UnloadTexture(tex.Key);
            }
        }

        public static void UnloadTexture(string key)
        {
            if (TextureCache.ContainsKey(key))
            {
                // This removes the dictionary entry only: the texture is neither disposed nor
                // unloaded from the ContentManager, which returns the same cached asset on a later
                // load of that path.
                TextureCache.Remove(key);
            }

        }

        /// <summary>
        /// With smooth true textures are smoothed; with it false they use point sampling for
        /// sharp pixels. Both clamp at the edges. With scaled false, drawing is in raw window
        /// pixels instead of base-resolution coordinates.
        /// </summary>
        public static bool Begin(SpriteBatch spriteBatch, bool scaled = true, bool smooth = true, SpriteSortMode sort = SpriteSortMode.Immediate, BlendState blendState = null, Effect shader = null)
        {
            // Unscaled drawing passes a null transform, so positions are raw window pixels. A null
            // blendState leaves SpriteBatch on its default alpha blending, and the method always
            // returns true.
            spriteBatch.Begin(sortMode: sort, blendState: blendState, samplerState: smooth ? LinearSampler : PointSampler, transformMatrix: !scaled ? null : TransformMatrix, effect: shader);
            return true;
        }
        public static void End(SpriteBatch spriteBatch)
        {
            spriteBatch.End();
        }

        public static void Draw(SpriteBatch spriteBatch, Texture2D texture, Vector2 position, Rectangle source, float rotation, Vector2 origin, Vector2 scale, SpriteEffects effects = SpriteEffects.None)
        {
            // Draws with a white tint, which leaves texture colours unchanged, on layer 0.
            Draw(spriteBatch, texture, position, source, rotation, origin, scale, effects, Color.White);
        }

        public static void Draw(SpriteBatch spriteBatch, Texture2D texture, Vector2 position, Rectangle source, float rotation, Vector2 origin, Vector2 scale, SpriteEffects effects, Color color, float layer = 0)
        {
            spriteBatch.Draw(texture, position, source, color, rotation, origin, scale, effects, layer);
        }

        public static void DrawText(SpriteBatch spriteBatch, BitmapFont font, string text, Vector2 position, Color color, float rotation, Justify justify, float scale, SpriteEffects effects = SpriteEffects.None, float layer = 0)
        {
            Vector2 origin = Vector2.Zero;
            switch (justify)
            {
                case Justify.Left:
                    break;
                case Justify.Center:
                    // Centring puts the origin at half the measured size, so the text centres on
                    // position both ways. Example: text measuring 100x20 gets origin (50,10), and
                    // scale and rotation act around that point.
                    origin = font.MeasureString(text) / 2;
                    break;
                default:
                    break;
            }
            spriteBatch.DrawString(font, text, position, color, rotation, origin, scale, effects, layer);
        }
    }
}
