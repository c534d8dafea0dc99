/*
 * Runs the MonoGame host for the game: the constructor creates the device manager that Graphics
 * relies on, and LoadContent fills the shared texture, font, shader, song and sound caches before
 * it applies the display settings, enters the main menu and starts the menu song. Each Update
 * reads window focus, mutes the song and skips input handling while the window is inactive,
 * handles Alt+Enter for fullscreen, then hands the frame to Manager. Draw records a frame rate,
 * clears the screen and lets Manager draw through the shared SpriteBatch. Shutdown goes through
 * OnExiting, which stops the connector if one exists.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using MonoGame.Extended;
using MonoGame.Extended.BitmapFonts;

namespace PriroTia;
public class Game1 : Game
{
    public static bool Shutdown = false;
    /// <summary>
    /// Set once in the constructor so code without a Game reference can reach the window.
    /// </summary>
    public static GameWindow WindowInstance {
        get;
        private set;
    }
    /// <summary>
    /// Copied from IsActive at the start of every Update, so it holds the focus state of the
    /// current frame.
    /// </summary>
    public static bool IsFocused {
        get;
        private set;
    }
    /// <summary>
    /// Background colour used to clear the back buffer before Manager draws each frame.
    /// </summary>
    public static Color RenderReset = new Color(1f/255f, 3f/255f, 27f/255f);

    public Game1()
    {
        // MonoGame needs the GraphicsDeviceManager created inside the Game constructor;
        // Graphics.ApplyChanges later works through this instance.
        Graphics.DeviceManager = new GraphicsDeviceManager(this);
        // ToggleFullscreen reads this adapter's current display mode for the fullscreen size.
        Graphics.Adapter = new GraphicsAdapter();

        WindowInstance = Window;
        
        Content.RootDirectory = "Content";
        IsMouseVisible = true;
    }

    protected override void OnExiting(object sender, System.EventArgs args)
    {
        // The null-conditional call skips shutdown when no connector was created.
        Manager.Connector?.Shutdown();

        base.OnExiting(sender, args);
    }

    protected override void Initialize()
    {
        base.Initialize();
    }

    protected override void LoadContent()
    {
        Graphics.SpriteBatch = new SpriteBatch(GraphicsDevice);
        // The "null" texture must stay in this set because Graphics.GetTexture returns it for
        // unknown keys. A collection initializer calls Add, so a repeated key throws, and any
        // missing asset makes Content.Load throw, which stops loading.
        Graphics.TextureCache = new()
        {
            { "null", Content.Load<Texture2D>("gfx/null") },
            { "player_idle_front", Content.Load<Texture2D>("gfx/sprites/player/idle_front") },
            { "player_idle_back", Content.Load<Texture2D>("gfx/sprites/player/idle_back") },
            { "player_idle_side", Content.Load<Texture2D>("gfx/sprites/player/idle_side") },
            { "player_walk_front_0", Content.Load<Texture2D>("gfx/sprites/player/walk_front_0") },
            { "player_walk_front_1", Content.Load<Texture2D>("gfx/sprites/player/walk_front_1") },
            { "player_walk_back_0", Content.Load<Texture2D>("gfx/sprites/player/walk_back_0") },
            { "player_walk_back_1", Content.Load<Texture2D>("gfx/sprites/player/walk_back_1") },
            { "player_walk_side_0", Content.Load<Texture2D>("gfx/sprites/player/walk_side_0") },
            { "player_walk_side_1", Content.Load<Texture2D>("gfx/sprites/player/walk_side_1") },
            { "fly", Content.Load<Texture2D>("gfx/sprites/fly") },
            { "botfly", Content.Load<Texture2D>("gfx/sprites/botfly") },
            { "bombspider", Content.Load<Texture2D>("gfx/sprites/bombspider") },
            { "moon_bg", Content.Load<Texture2D>("gfx/moon_bg") },
            { "mars_bg", Content.Load<Texture2D>("gfx/mars_bg") },
            { "space_bg", Content.Load<Texture2D>("gfx/space_bg") },
            { "raygun_icon", Content.Load<Texture2D>("gfx/icons/raygun") },
            { "raygun_projectile", Content.Load<Texture2D>("gfx/sprites/raygun_projectile") },
            { "stinger_icon", Content.Load<Texture2D>("gfx/icons/stinger_icon") },
            { "stinger_projectile", Content.Load<Texture2D>("gfx/sprites/stinger_projectile") },
            { "force_field_icon", Content.Load<Texture2D>("gfx/icons/force_field") },
            { "fireball_icon", Content.Load<Texture2D>("gfx/icons/fireball") },
            { "health_icon", Content.Load<Texture2D>("gfx/icons/health") },
            { "aimbot_module", Content.Load<Texture2D>("gfx/icons/aimbot_module") },
            { "escape_module", Content.Load<Texture2D>("gfx/icons/escape_module") },
            { "button_back", Content.Load<Texture2D>("gfx/ui/button_back") },
            { "health_tank", Content.Load<Texture2D>("gfx/ui/health_tank") },
            { "health_mask", Content.Load<Texture2D>("gfx/ui/health_mask") },
            { "health", Content.Load<Texture2D>("gfx/ui/health") },
            { "bubble", Content.Load<Texture2D>("gfx/ui/bubble") },
            { "bubble_pop", Content.Load<Texture2D>("gfx/ui/bubble_pop") },
            { "xpbar", Content.Load<Texture2D>("gfx/ui/xpbar") },
            { "xpbar_mask", Content.Load<Texture2D>("gfx/ui/xpbar_mask") },
            { "xp", Content.Load<Texture2D>("gfx/ui/xp") },
            { "xp_back", Content.Load<Texture2D>("gfx/ui/xp_back") },
            { "inventory_slot", Content.Load<Texture2D>("gfx/icons/inventory_slot") },
            { "shadow", Content.Load<Texture2D>("gfx/shadow") },
            { "omni_logo", Content.Load<Texture2D>("gfx/omni_logo") },
            { "cc_logo", Content.Load<Texture2D>("gfx/cc_logo") },
            { "space_dust", Content.Load<Texture2D>("gfx/space_dust") },
            { "moon_icon", Content.Load<Texture2D>("gfx/moon_icon") },
            { "mars_icon", Content.Load<Texture2D>("gfx/mars_icon") },
            { "force_field", Content.Load<Texture2D>("gfx/force_field") },
            { "nuke", Content.Load<Texture2D>("gfx/sprites/nuke") }
        };
        Graphics.FontCache = new()
        {
            { "pixel", Content.Load<BitmapFont>("font/pixels_handwriting") },
            { "pixel_digi", Content.Load<BitmapFont>("font/pixels_digi_numbers") }
        };
        Graphics.ShaderCache = new()
        {
            { "sprite_mask", Content.Load<Effect>("fx/sprite_mask") }
        };

        Audio.SongCache = new()
        {
            { "menu", Content.Load<Song>("mus/menu") },
            { "moon", Content.Load<Song>("mus/moon") }
        };

        Audio.SoundEffectCache = new()
        {
            { "bubble_pop", Content.Load<SoundEffect>("sfx/bubble_pop") },
            { "raygun", Content.Load<SoundEffect>("sfx/raygun") },
            { "explosion", Content.Load<SoundEffect>("sfx/explosion") },
            { "small_explosion", Content.Load<SoundEffect>("sfx/small_explosion") },
            { "nuke", Content.Load<SoundEffect>("sfx/nuke") }

        };
        
        // Makes MonoGame call Update at its target step rather than once per drawn frame.
        IsFixedTimeStep = true;

        // Applied after loading, so the back buffer, scale and transform matrix exist before any
        // state draws.
        Graphics.ApplyChanges();

        Manager.SetState(GameState.Menu);
        MenuManager.SetState(MenuState.Main);

        // The "menu" key must match the entry added to SongCache just above.
        Audio.PlaySong(Audio.SongCache["menu"], 1f, true);
    }

    protected override void Update(GameTime gameTime)
    {
        IsFocused = IsActive;
        // Exit only requests shutdown, so the rest of this Update still runs.
        if (Manager.HasState(GameState.Quit))
        {
            Exit();
        }

        if (!IsFocused) {
            // Only the song volume drops; sound effects are not touched here.
            Audio.SetSongVolume(0);
        } else if (IsFocused) {
            Audio.SetSongVolume(1f);

            // Input.Begin and Input.End are called only on focused frames, with Manager.Update
            // between them.
            Input.Begin();
            // fullscreen check

            if (Input.KeyDown(Keys.RightAlt) || Input.KeyDown(Keys.LeftAlt))
            {
                // The Enter press is acted on only while either Alt key is held, giving Alt+Enter.
                if (Input.KeyPressed(Keys.Enter))
                {
                    Graphics.ToggleFullscreen();
                }
            }

        }

        // Runs on unfocused frames too, so game logic keeps advancing without input.
        Manager.Update(gameTime);

        if (IsFocused)
        {
            Input.End();
        }
        
        base.Update(gameTime);
    }
    protected override void Draw(GameTime gameTime)
    {
        // Worked example: an elapsed time of 1/60 s gives 60. An elapsed time of zero would give
        // infinity.
        Graphics.FrameRate = 1f / (float)gameTime.ElapsedGameTime.TotalSeconds;

        GraphicsDevice.Clear(RenderReset);

        Manager.Draw(Graphics.SpriteBatch);

        base.Draw(gameTime);
    }
}
