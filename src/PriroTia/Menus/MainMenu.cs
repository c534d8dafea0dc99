/*
 * Static title screen with named buttons, a wobbling logo that grows and finally pops while the
 * mouse is held on it, and scrolling space dust. Update runs the buttons, then the logo animation
 * and music restart, then the dust scroll. Draw layers the background, the dust, the buttons, the
 * logo and the connection text in that order. Connect and Disconnect swap which connection button
 * is visible, and MainMenuState is a bit set handled by the helpers at the end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using MonoGame.Extended;
using PriroTia.Entities;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using MonoGame.Extended.BitmapFonts;

namespace PriroTia.Menus;

public class MainMenu
{
    public static MainMenuState MainMenuState = MainMenuState.Title;
    public static float LogoRotation = 0f;
    public static bool LogoRotDir = false;
    public static float LogoScale = 1f;
    public static bool LogoScaleDir = false;
    /// <summary>
    /// Set when the logo pops and the song is stopped; the menu song is replayed once the pop timer
    /// has run out and no song is playing.
    /// </summary>
    public static bool MusicNeedsRestart = false;
    public static float ShakeIntensity = 0f;
    /// <summary>
    /// Seconds left in the pop pause; while it is above zero, the logo is hidden and its animation
    /// is frozen.
    /// </summary>
    public static float LogoPopTimer = 0f;
    public static bool SentFirstEffect = false;

    public static Vector2 Offset = Vector2.Zero;
    /// <summary>
    /// The logo's bounds at LogoScale 1. The 1138x373 source times 0.65 gives 739.7x242.45, centred
    /// horizontally. From 320 − 242.45/2, it starts at y 198.77, and all values are floored to
    /// whole pixels. The box does not follow rotation, scale or shake.
    /// </summary>
    public static Rectangle LogoRect = new Rectangle((int)Math.Floor(Graphics.BaseResolution.Width / 2f - 739.69995f / 2f), (int)Math.Floor(198.77499389648438), (int)Math.Floor(739.6999511718750), (int)Math.Floor(242.44999694824219));

    public static Texture2D SpaceDust => Graphics.GetTexture("space_dust");
    /// <summary>
    /// Vertical centre of the screen; X scrolls and wraps in Update.
    /// </summary>
    public static Vector2 SpaceDustPosition = new Vector2(0f, Graphics.BaseResolution.Height / 2f);
    
    /// <summary>
    /// Built in the static initializer, so the button texture and the "pixel" font must already be
    /// in the caches when MainMenu is first touched. The "connect" and "start" buttons share the
    /// spot at y 575, and "start" begins hidden.
    /// </summary>
    public static readonly Dictionary<string, Element> Elements = new()
    {
        { "connect", new Button(Graphics.GetTexture(
                "button_back"), new Vector2(Graphics.BaseResolution.Width / 2f, 575), Graphics.FontCache["pixel"], "Connect to PriroTia", scale: 0.65f, textureScale: new Vector2(1.25f, 0.55f), visible: true)
                    .SetCallback((button) =>
                    {
                        Connect();
                    })
        },
        {
            "disconnect",
            new Button(null, new Vector2(Graphics.BaseResolution.Width - 332, 100), Graphics.FontCache["pixel"], "Disconnect from PriroTia", scale: 0.5f, visible: false)
                .SetCallback((button) => { Manager.Connector.Shutdown(); })
        },
        {
            "start",
            new Button(
                    Graphics.GetTexture(
                        "button_back"), new Vector2(Graphics.BaseResolution.Width / 2f, 575), Graphics.FontCache["pixel"], "Start", scale: 0.75f, textureScale: new Vector2(0.75f, 0.55f), visible: false)
                  .SetCallback((button) =>
                  {
                      // Loads the level first, then clears the Menu and Paused bits and sets
                      // InGame on the game state.
                      Manager.LoadLevel("moon");
                      Manager.UnsetState(GameState.Menu);
                      Manager.UnsetState(GameState.Paused);
                      Manager.SetState(GameState.InGame);
                  })
        },
        {
            "quit",
            new Button(Graphics.GetTexture("button_back"), new Vector2(Graphics.BaseResolution.Width / 2f, 625 + 270), Graphics.FontCache["pixel"], "Quit", scale: 0.75f, textureScale: new Vector2(0.75f, 0.55f), visible: true)
                 .SetCallback((button) =>
                 {
                     Manager.SetState(GameState.Quit);
                 })
        }
    };

    public static void Update(GameTime gameTime)
    {
        // Buttons update first, so a click is handled before the logo animation.
        foreach (var element in Elements)
            element.Value.Update(gameTime);

        // Everything in this block pauses while the pop timer is running.
        if (LogoPopTimer <= 0)
        {
            // MusicNeedsRestart limits this to after a pop, so the menu song is replayed only once
            // the song stopped by the pop is no longer playing.
            if (!Audio.IsSongPlaying() && MusicNeedsRestart)
            {
                Audio.PlaySong(Audio.SongCache["menu"], 1f, true);
                MusicNeedsRestart = false;
            }
            
            // Eases the shake offset back toward zero, each frame removing 2.5 × elapsed seconds
            // of the remaining distance.
            Offset = Vector2.Lerp(Offset, Vector2.Zero, 2.5f * gameTime.GetElapsedSeconds());

            float range = 7;

            // The angle is in degrees and is converted in Draw. The target is ±7, but the
            // direction flips at ±3.5, so the logo swings between about −3.5 and 3.5 degrees
            // without reaching the target.
            LogoRotation = MathHelper.Lerp(LogoRotation, LogoRotDir ? -range : range, 0.25f * gameTime.GetElapsedSeconds());
            
            if (!LogoRotDir)
            {
                if (LogoRotation >= range - 3.5f) LogoRotDir = true;
            }
            else
            {
                if (LogoRotation <= -range + 3.5f) LogoRotDir = false;
            }
        
            float rate = 0.1f;
            float maxScale = 1.25f;
            float minScale = 0.75f;

            // Holding the left button inside LogoRect sets a far target of 100 with rate 0.0005
            // and forces growth. From scale 1 that adds about 0.05 per second, so reaching 3 takes
            // on the order of 40 seconds of holding, and the 99.9 flip point is never reached
            // first.
            if (Input.ms.LeftButton == ButtonState.Pressed)
            {
                Rectangle pointRect = new Rectangle((int)Input.mpos.X, (int)Input.mpos.Y, 0, 0);
                
                if (pointRect.Intersects(LogoRect))
                {
                    maxScale = 100f;
                    rate = 0.0005f;

                    LogoScaleDir = false;
                }
            }
        
            // Normally the scale eases toward 1.25 or 0.75 and flips within 0.1 of each, so it
            // breathes between about 0.85 and 1.15. On release after growing past 1.15, the
            // direction flips and the logo shrinks back.
            LogoScale = MathHelper.Lerp(LogoScale, LogoScaleDir ? minScale : maxScale, rate * gameTime.GetElapsedSeconds());

            if (!LogoScaleDir)
            {
                if (LogoScale >= maxScale - 0.1f) LogoScaleDir = true;
            }
            else
            {
                if (LogoScale <= minScale + 0.1f) LogoScaleDir = false;
            }

            // Shake starts above scale 2 and grows with it. At 2.5 the intensity is 0.5, which
            // adds up to ±187.5 × elapsed seconds per axis each frame, while the lerp above pulls
            // the offset back.
            if (LogoScale >= 2f)
            {
                ShakeIntensity = LogoScale - 2;
                float shakeRange = 375f;
                Offset.X += Manager.Random.NextSingle(-shakeRange, shakeRange) * ShakeIntensity * gameTime.GetElapsedSeconds();
                Offset.Y += Manager.Random.NextSingle(-shakeRange, shakeRange) * ShakeIntensity * gameTime.GetElapsedSeconds();
            }

            // At scale 3 the logo pops: the song stops, the pop sound plays, the logo hides for 3
            // seconds and its scale restarts from 0.
            if (LogoScale >= 3f)
            {
                MusicNeedsRestart = true;
                Audio.StopSong();
                Audio.PlaySFX(Audio.SoundEffectCache["bubble_pop"], 1f, 0f, 0f);
                LogoPopTimer = 3f;
                LogoScale = 0f;
            }
        }

        // The timer counts down only from zero or above, so it ends just below zero and stays
        // there until the next pop.
        if (LogoPopTimer >= 0f) LogoPopTimer -= gameTime.GetElapsedSeconds();

        SpaceDustPosition.X += 12f * gameTime.GetElapsedSeconds();

        // The dust is drawn at twice its size, so wrapping back by two texture widths moves it by
        // exactly one drawn copy.
        if (SpaceDustPosition.X >= Graphics.BaseResolution.Width)
        {
            SpaceDustPosition.X -= SpaceDust.Width * 2f;
        }
    }

    public static void Draw(SpriteBatch spriteBatch)
    {
        Texture2D spaceBG = Graphics.GetTexture("space_bg");
        
        // The grey tint draws the background at half brightness.
        Graphics.Draw(spriteBatch, spaceBG,
            Vector2.Zero, new Rectangle(0, 0, spaceBG.Width, spaceBG.Height), 0f, Vector2.Zero, Vector2.One, SpriteEffects.None, new Color(0.5f, 0.5f, 0.5f), 0f);
        
        Graphics.Draw(spriteBatch, SpaceDust, SpaceDustPosition, new Rectangle(0, 0, SpaceDust.Width, SpaceDust.Height), 0f, Vector2.Zero, new Vector2(2f), SpriteEffects.None, Color.White, 0f);

        // A second dust copy is placed one scaled width to the left, so the strip stays continuous
        // while scrolling.
        Vector2 extraPos = SpaceDustPosition - new Vector2(SpaceDust.Width * 2f, 0f);

        Graphics.Draw(spriteBatch, SpaceDust, extraPos, new Rectangle(0, 0, SpaceDust.Width, SpaceDust.Height), 0f, Vector2.Zero, new Vector2(2f), SpriteEffects.None, Color.White, 0f);
        
        // Buttons draw before the logo, so a grown logo covers them.
        foreach (var element in Elements)
            element.Value.Draw(spriteBatch);

        if (LogoPopTimer <= 0f)
        {
            // This is the same 0.65 factor LogoRect is built from, so the two match at LogoScale
            // 1.
            float scale = 0.65f * LogoScale;
            
            Graphics.Draw(spriteBatch, Graphics.GetTexture("cc_logo"),
                new Vector2(Graphics.BaseResolution.Width / 2f, 320f) + Offset, new Rectangle(0, 0, 1138, 373), MathHelper.ToRadians(LogoRotation), new Vector2(1138 / 2f, 373 / 2f), new Vector2(scale, scale), SpriteEffects.None, Color.White, 0f);
        }

        // With no connector yet, the null-conditional check reads false.
        if (Manager.Connector?.IsRunning ?? false)
        {     
            Graphics.DrawText(spriteBatch, Graphics.FontCache["pixel"],
                "Connected!", new Vector2(Graphics.BaseResolution.Width - 332, 64), Color.Yellow, 0f, Graphics.Justify.Center, 0.65f, SpriteEffects.None, 0f);

            // Shown in the connect button's spot until SentFirstEffect is set.
            if (!SentFirstEffect)
            {
                Graphics.DrawText(spriteBatch, Graphics.FontCache["pixel"],
                    "Send an effect to queue!", new Vector2(Graphics.BaseResolution.Width / 2f, 575), Color.Yellow, 0f, Graphics.Justify.Center, 0.65f, SpriteEffects.None, 0f);                
            }
        }
    }

    public static void Connect()
    {
        // Each call creates a new connector to the local machine on port 43384.
        Manager.Connector = new Connector("127.0.0.1", 43384);
        Manager.Connector.Start();
        Manager.Connector.OnShutdown += (object? sender, EventArgs e) =>
        {
            Disconnect();
        };

        // The buttons swap only if Start left the connector running; otherwise the Connect button
        // stays visible for another try.
        if (Manager.Connector.IsRunning)
        {
            Elements["connect"].Visible = false;
            Elements["disconnect"].Visible = true;   
        }
    }

    public static void Disconnect()
    {
        Elements["disconnect"].Visible = false;
        Elements["connect"].Visible = true;
        // Start sits under Connect, so it waits for the next connection's first effect again.
        Elements["start"].Visible = false;
        SentFirstEffect = false;
    }

    /// <summary>
    /// True only when every bit in state is set; SetState and UnsetState OR in or mask out bits.
    /// </summary>
    public static bool HasState(MainMenuState state) => (MainMenuState & state) == state;

    public static void SetState(MainMenuState state) => MainMenuState |= state;
    
    public static void UnsetState(MainMenuState state) => MainMenuState &= ~state;
}
