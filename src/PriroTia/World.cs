/*
 * Background of the game world: a 3x3 grid of copies of one texture around the camera's current
 * section, with a crossfade to a new texture and a separately eased brightness value. Events call
 * SetNextTexture and SetBrightness, Update advances the fade and the brightness each frame, and
 * Draw lays out the tiles.
 */
using PriroTia.Entities;
using PriroTia.Entities.Enemies;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using MonoGame.Extended;

namespace PriroTia;

public class World
{
    private Texture2D Texture;
    private Texture2D NextTexture;
    public float Brightness = 1f;
    public float ToBrightness = 1f;
    public float BrightnessRate = 1f;
    /// <summary>
    /// Opacity of the current texture during a crossfade; it is reset to 1 after each swap.
    /// </summary>
    private float Alpha = 1f;
    private float AlphaRate = 1f;
    /// <summary>
    /// 1920x1080 times 8/3 gives a tile of 5120x2880.
    /// </summary>
    public float MapScale = 8f / 3f;
    public SizeF MapSize = new SizeF(0, 0);

    public World()
    {
        MapSize = (new SizeF(1920, 1080)) * MapScale;
    }

    public void Update(GameTime gameTime)
    {
        if (NextTexture != null)
        {
            // Each frame, Alpha loses AlphaRate × elapsed seconds of its value. At rate 1 and 60
            // fps, it drops below 0.01 after about 4.6 seconds.
            Alpha = MathHelper.Lerp(Alpha, 0, AlphaRate * gameTime.GetElapsedSeconds());

            // The lerp never reaches 0, so the swap happens at the 0.01 threshold.
            if (Alpha <= 0.01f)
            {
                Alpha = 1f;
                Texture = NextTexture;
                NextTexture = null;
            }
        }

        // The target is clamped to 0–1 here rather than in SetBrightness, so out-of-range requests
        // are stored as given and limited on the next Update.
        if (ToBrightness <= 0)
            ToBrightness = 0;
        else if (ToBrightness >= 1)
            ToBrightness = 1;

        Brightness = MathHelper.Lerp(Brightness, ToBrightness, BrightnessRate * gameTime.GetElapsedSeconds());
    }

    public void Draw(SpriteBatch spriteBatch, Camera camera)
    {
        int x = 0;
        int y = 0;
        
        // i runs from 0 to 8, and x wraps at 3 and bumps y. The offsets x−1 and y−1 therefore
        // cover −1 to 1 on both axes, centring the grid on the camera's section.
        for (int i = 0; i < 9; i++)
        {
            if (x >= 3)
            {
                x = 0;
                y += 1;
            }

            Vector2 position = new Vector2(MapSize.Width * Manager.Camera.Section.X + MapSize.Width * (x - 1),
                MapSize.Height * Manager.Camera.Section.Y + MapSize.Height * (y - 1));

            // The incoming texture is drawn first, underneath the current one. The current texture
            // is drawn over it with fading alpha, so the new one shows through as Alpha drops.
            if (NextTexture != null)
            {
                // The origin is at the texture centre, so each tile is centred on its position and
                // scaled by MapScale times the camera zoom.
                Graphics.Draw(spriteBatch, NextTexture, camera.GetScreenPosition(position), new Rectangle(0, 0, NextTexture.Width, NextTexture.Height), 0f, new Vector2(NextTexture.Width / 2f, NextTexture.Height / 2f), new Vector2(MapScale) * camera.Zoom, SpriteEffects.None, Color.White, 0f);   
            }

            if (Texture != null)
            {
                Graphics.Draw(spriteBatch, Texture, camera.GetScreenPosition(position), new Rectangle(0, 0, Texture.Width, Texture.Height), 0f, new Vector2(Texture.Width / 2f, Texture.Height / 2f), new Vector2(MapScale) * camera.Zoom, SpriteEffects.None, new Color(1f, 1f, 1f, Alpha), 0f);   
            }
            
            x += 1;
        }
    }

    public void SetNextTexture(Texture2D texture, float alphaRate = 1f, bool immediate = false)
    {
        // Alpha is reset before either branch, so a new request restarts any fade from full
        // opacity.
        Alpha = 1f;

        // An immediate switch also drops a fade still in progress, so it cannot replace the texture later.
        if (immediate)
        {
            Texture = texture;
            NextTexture = null;
        }
        else
        {
            NextTexture = texture;
            // Only the faded path updates AlphaRate; an immediate swap keeps the previous rate.
            AlphaRate = alphaRate;
        }
    }

    public void SetBrightness(float brightness, float rate = 1f)
    {
        ToBrightness = brightness;
        BrightnessRate = rate;
    }
}
