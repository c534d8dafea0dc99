/*
 * Runs the game as one static hub that holds all shared state: the player, camera, world, entity
 * list, timed events, spawners, the item catalogue and a bit-flag GameState that every other
 * method checks. LoadLevel builds a level, caches the items once, fires any time-zero events and
 * starts music, and UnloadLevel clears it again. Each frame, Update either hands off to the menu
 * or advances ticks, world, camera and entities, and Draw renders the world, the nuke flash, a
 * darkness overlay and the HUD in that order. DoTick fires due events and spawners, which call
 * SpawnEnemy. Item and projectile callbacks built in CacheItems use the enemy queries near the
 * end.
 */
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using MonoGame.Extended;

using PriroTia.Entities;
using PriroTia.Entities.Enemies;
using PriroTia.Events;
using PriroTia.Items;

namespace PriroTia
{
    /// <summary>
    /// Every member is static, so there is exactly one game state per process and any code can read
    /// or change it directly.
    /// </summary>
    public class Manager
    {
        // PriroTia connector 

        public static Connector Connector = null;

        // basic library

        public static Random Random = new Random();

        // gameplay

        public static Player Player = null;
        /// <summary>
        /// Camera and World stay null outside a loaded level; Update treats a null World while
        /// InGame as a signal to switch to the menu.
        /// </summary>
        public static Camera Camera = null;
        public static World World = null;

        /// <summary>
        /// Stays null until the first LoadLevel, so the enemy queries and SpawnEnemy must not run
        /// before a level is loaded.
        /// </summary>
        public static List<Entity> Entities = null;
        /// <summary>
        /// Timed events parsed from the level file; DoTick removes each one as it fires, so the
        /// list shrinks over the level.
        /// </summary>
        public static List<EventTick> Events = new List<EventTick>();
        /// <summary>
        /// Active spawners checked on every DoTick; events add to it and ClearSpawner empties it.
        /// </summary>
        public static List<SpawnerEvent> Spawners = new List<SpawnerEvent>();

        /// <summary>
        /// Combined with bitwise flags, so several states such as InGame and Paused can be set at
        /// once.
        /// </summary>
        public static GameState GameState;

        /// <summary>
        /// Item catalogue filled once by CacheItems; index 0 is the "null" placeholder that
        /// GetRandomItem never returns.
        /// </summary>
        public static List<Item> Items = new List<Item>();
        /// <summary>
        /// Template projectiles keyed by id; weapons clone an entry instead of building a new
        /// projectile.
        /// </summary>
        public static Dictionary<string, Projectile> ProjectileType = new Dictionary<string, Projectile>();

        /// <summary>
        /// The level-up choices built by DoLevelUp for the HUD to show.
        /// </summary>
        public static List<Item> NextItems = new List<Item>();

        /// <summary>
        /// Game time in whole milliseconds since the level started, rounded on each DoTick; only
        /// UnloadLevel resets it.
        /// </summary>
        public static double Ticks = 0;

        // effect related
        public static float PlayerSpeedScale = 1f;
        /// <summary>
        /// Multipliers where 1 means normal speed; the two properties below report whether either
        /// is currently altered.
        /// </summary>
        public static float EnemySpeedScale = 1f;

        // general

        public static readonly float MinEnemyDistance = 75f;
        public static readonly float CorpseTime = 4.5f;
        /// <summary>
        /// Upper bound on the entity count that SpawnEnemy respects when spawning a batch.
        /// </summary>
        public static readonly int MaxEntities = 500;

        public static bool PlayerSpeedModifier => PlayerSpeedScale != 1f;
        public static bool EnemySpeedModifier => EnemySpeedScale != 1f;

        /// <summary>
        /// Guards CacheItems so the catalogue is built only once, since adding the same keys to
        /// ProjectileType a second time would throw.
        /// </summary>
        public static bool CachedItems = false;

        /// <summary>
        /// Reset to true by each LoadLevel.
        /// </summary>
        public static bool FirstDeath = true;

        /// <summary>
        /// Seconds of play before the FirstEffect state is raised; LoadLevel sets it to 20, so this
        /// 45 holds only before the first load.
        /// </summary>
        public static float FirstEffectTimer = 45f;
        public static bool SentFirstEffect = false;

        /// <summary>
        /// Counts down from NukeAnimResetTime after DropNuke; while above zero, Draw shows the nuke
        /// flash.
        /// </summary>
        public static float NukeAnimTime = 0f;
        public static float NukeAnimResetTime = 2f;

        public static void LoadLevel(string level)
        {
            // Loading stays set for the whole build and is cleared only at the end, so other code
            // can tell a half-built level from a ready one.
            SetState(GameState.Loading);

            // The catalogue must exist before the player is given "raygun" below.
            if (!CachedItems) { CacheItems(); CachedItems = true; }

            Camera = new Camera();
            World = new World();
            Events = EventParser.Parse("Content/levels/" + level + ".evt");
            Entities = new List<Entity>();
            // The player is created before the items are added, and it is the first entity in the
            // list.
            Player = new Player();
            Entities.Add(Player);

            FirstDeath = true;

            // Restarts the first-effect countdown and re-arms it for the new level.
            FirstEffectTimer = 20f;
            SentFirstEffect = false;

            PlayerSpeedScale = 1f;
            EnemySpeedScale = 1f;

            Player.AddItem("raygun");

            // A null GameTime adds no time, so only events stamped at or before the current Ticks
            // fire now, and any spawner already present spawns because Ticks % rate is 0 at Ticks
            // 0.
            DoTick(null);

            Audio.PlaySong(Audio.SongCache["moon"], 1f, true);

            UnsetState(GameState.Loading);
        }

        public static void UnloadLevel()
        {
            // Same Loading bracket as LoadLevel while the state is torn down.
            SetState(GameState.Loading);

            Ticks = 0;
            // With World set to null, the next Update while InGame raises the Menu flag.
            Camera = null;
            World = null;
            Spawners.Clear();
            Events.Clear();
            // Events and Entities are cleared and kept, not set to null, so later loops over them
            // still work.
            Entities.Clear();
            NextItems.Clear();
            Player = null;

            PlayerSpeedScale = 1f;
            EnemySpeedScale = 1f;

            Audio.StopSong();

            UnsetState(GameState.Loading);
        }

        /// <summary>
        /// Advances one frame; the branches check Menu first, then InGame, so a frame with both
        /// flags set runs only the menu.
        /// </summary>
        public static void Update(GameTime gameTime)
        {
            // Menu
            if (HasState(GameState.Menu))
            {
                MenuManager.Update(gameTime);
                return;
            }

            // Actual Game
            else if (HasState(GameState.InGame))
            {
                // Covers the state after UnloadLevel: World is null but InGame is still set, so
                // the Menu flag is added and the frame ends.
                if (World == null) { SetState(GameState.Menu); return; }

                // The HUD updates in every in-game state, including paused, level-up and
                // first-effect, so its overlays stay interactive while the world is frozen.
                HUD.Update(gameTime);
                // When paused with no overlay up, the only thing done is watching Escape to
                // unpause; world, entities and ticks do not advance.
                if (HasState(GameState.Paused) && !HasState(GameState.LevelUp) && !HasState(GameState.FirstEffect))
                {
                    if (Input.KeyPressed(Microsoft.Xna.Framework.Input.Keys.Escape))
                    {
                        HUD.UnShowPaused();
                        return;
                    }
                }
                else if (!HasState(GameState.Paused) && !HasState(GameState.LevelUp) && !HasState(GameState.FirstEffect))
                {
                    if (Input.KeyPressed(Microsoft.Xna.Framework.Input.Keys.Escape))
                        HUD.ShowPaused();

                    // When the player is dead, game time and spawning stop, but the world, camera
                    // and entities keep updating.
                    if (!HasState(GameState.Dead))
                    {
                        // Player and game time

                        DoTick(gameTime);
                    }

                    World?.Update(gameTime);
                    Camera?.Update(gameTime);
                    // Uses an index loop, so entities that updates add to the end, such as
                    // projectiles, also update in this same frame.
                    for (int e = 0; e < Entities?.Count; e++)
                        Entities[e].Update(gameTime);

                    // Sorting by Y makes entities lower on screen draw after, and so over, those
                    // above them.
                    Entities?.Sort((a, b) => a.Position.Y.CompareTo(b.Position.Y));

                    // Camera Control
                    if (Input.ms.RightButton == Microsoft.Xna.Framework.Input.ButtonState.Pressed)
                    {
                        // Shifts the focus toward the mouse by half its offset from the screen
                        // centre; a cursor 200,100 pixels from the centre moves the focal point
                        // 100,50 from the player.
                        Camera?.SetFocalPoint(Player.Position + (Input.mpos - Graphics.BaseResolution / 2f) / 2f);
                    }
                    else
                    {
                        Camera?.SetFocalPoint(Player.Position);
                    }
                    // Each scroll notch changes the zoom by 0.25 either way.
                    if (Input.Scrolled(Input.ScrollDirection.Up))
                    {
                        Camera?.SetZoom(Camera.Zoom + 0.25f);
                    }
                    else if (Input.Scrolled(Input.ScrollDirection.Down))
                    {
                        Camera.SetZoom(Camera.Zoom - 0.25f);
                    }

                    // SentFirstEffect is never set here, so this countdown runs only until the
                    // timer first drops to zero or below.
                    if (FirstEffectTimer > 0 && !SentFirstEffect)
                    {
                        FirstEffectTimer -= gameTime.GetElapsedSeconds();

                        if (FirstEffectTimer <= 0)
                        {
                            // Dims the screen and raises FirstEffect, which stops the world
                            // updating from the next frame.
                            HUD.SetDimmer(0.75f, 2f);
                            SetState(GameState.FirstEffect);
                        }
                    }

                    if (NukeAnimTime > 0)
                    {
                        NukeAnimTime -= gameTime.GetElapsedSeconds();
                    }
                }
            }
        }

        /// <summary>
        /// Draws the world, then culled entities, then the nuke flash, then the day-night overlay,
        /// then the HUD, each over the one before.
        /// </summary>
        public static void Draw(SpriteBatch spriteBatch)
        {
            // Menu
            if (HasState(GameState.Menu))
            {
                MenuManager.Draw(spriteBatch);
                return;
            }

            // Game
            else if (HasState(GameState.InGame))
            {
                // End is called only when Begin succeeded, so every batch stays paired.
                if (Graphics.Begin(spriteBatch, true, true, SpriteSortMode.Immediate, BlendState.NonPremultiplied, null))
                {
                    World.Draw(spriteBatch, Camera);
                    for (int i = 0; i < Entities.Count; i++)
                    {
                        Entity entity = Entities[i];
                        // Only entities the camera reports as visible are drawn; because the list
                        // was sorted in Update, draw order follows Y.
                        if (Camera.Visible(entity.Position))
                            entity.Draw(spriteBatch, Camera);
                    }
                    Graphics.End(spriteBatch);
                }

                if (NukeAnimTime > 0 && Graphics.Begin(spriteBatch, true, true, SpriteSortMode.Immediate, BlendState.NonPremultiplied, null))
                {
                    Texture2D tex = Graphics.GetTexture("nuke");
                    // NukeAnimResetTime multiplied by 2 cancels out, so the frame is
                    // ceil(NukeAnimTime): times from 1 to 2 seconds pick frame 2, and times above
                    // 0 up to 1 second pick frame 1.
                    int frame = (int)MathF.Ceiling((NukeAnimTime / NukeAnimResetTime) * 2);
                    // Fades linearly from 1 when the nuke drops to 0 when it ends.
                    float alpha = (NukeAnimTime / NukeAnimResetTime);

                    // Frames are square, tex.Height on a side, laid side by side; frame 2 starts
                    // at x = 2 * height, and the origin at half the frame centres it on the
                    // screen.
                    Graphics.Draw(spriteBatch, tex, new Vector2(Graphics.BaseResolution.Width, Graphics.BaseResolution.Height) / 2f, new Rectangle(frame * tex.Height, 0, tex.Height, tex.Height), 0, new Vector2(tex.Height, tex.Height) / 2f, Vector2.One, SpriteEffects.None, new Color(1f, 1f, 1f, alpha), 0f);

                    Graphics.End(spriteBatch);
                }

                // Day Night
                if (Graphics.Begin(spriteBatch, false, true, SpriteSortMode.Immediate, null, null))
                {
                    // A black rectangle over the full output resolution with alpha |Brightness -
                    // 1|: brightness 1 leaves the screen clear, and 0.4 gives 0.6 darkness.
                    Graphics.Draw(spriteBatch, Graphics.GetTexture("null"), Vector2.Zero, new Rectangle(0, 0, (int)Graphics.Resolution.Width, (int)Graphics.Resolution.Height), 0f, Vector2.Zero, Vector2.One, SpriteEffects.None, new Color(0f, 0f, 0f, MathF.Abs(World.Brightness - 1)), 0);
                    Graphics.End(spriteBatch);
                }

                HUD.Draw(spriteBatch);
            }
        }

        /// <summary>
        /// Advances game time, fires every due event and runs the spawners; a null GameTime runs
        /// the same checks without adding time.
        /// </summary>
        public static void DoTick(GameTime gameTime)
        {
            // add elapsed time
            if (gameTime != null)
                Ticks += gameTime.ElapsedGameTime.TotalMilliseconds;

            // Math.Round here uses round-half-to-even; 16.667 ms becomes 17, so the fraction of
            // each frame is dropped or padded and Ticks always stays whole.
            Ticks = Math.Round(Ticks, 0);

            // fire events
            if (Events != null)
            {
                for (int i = 0; i < Events.Count; i++)
                {
                    // Events are compared against Ticks, not checked in order, so an event with an
                    // early timestamp fires on the first tick that reaches it wherever it sits in
                    // the list.
                    if (Events[i].Timestamp <= Ticks)
                    {
                        Events[i].Fire();
                        // remove event; the index steps back so the next event is checked this tick too
                        Events.Remove(Events[i]);
                        i--;
                    }
                }
            }

            foreach (SpawnerEvent spawner in Spawners)
            {
                // A spawner with TickRate 0 spawns on every tick; otherwise it spawns only when
                // Ticks is an exact multiple, so with rate 1000, Ticks 2000 spawns and Ticks 2016
                // does not.
                if (spawner.TickRate == 0 || Ticks % spawner.TickRate == 0)
                {
                    SpawnEnemy(spawner.Enemy, spawner.Density);
                }
            }
        }

        /// <summary>
        /// Spawns count enemies of the given type in a ring around the player, trimmed so the
        /// entity list does not pass MaxEntities.
        /// </summary>
        public static void SpawnEnemy(EnemyType type, int count)
        {
            if (Entities.Count + count > MaxEntities)
            {
                // Cuts the batch to the room left: with 495 entities and 10 requested, count
                // becomes 10 - 5 = 5; if the list is already at or above the cap, count drops to
                // zero or below and nothing spawns.
                count -= (Entities.Count + count - MaxEntities);
            }

            for (int i = 0; i < count; i++)
            {
                // Stops mid-batch once InGame is cleared, so no enemies are added after leaving
                // the game.
                if (!HasState(GameState.InGame))
                    break;

                Enemy enemy = null;
                switch (type)
                {
                    case EnemyType.Fly:
                        enemy = new Fly();
                        break;
                    case EnemyType.BotFly:
                        enemy = new BotFly();
                        break;
                    case EnemyType.BombSpider:
                        enemy = new BombSpider();
                        break;
                    case EnemyType.BossFly:
                        enemy = new BossFly();
                        break;
                }

                if (enemy != null)
                {
                    Vector2 dir = Vector2.Zero;
                    // When the player is accelerating there is a 50% chance (rolls 50 to 99) of a
                    // direction built from the acceleration; each axis is scaled by its own random
                    // factor that can flip its sign.
                    if (Player.Acceleration != Vector2.Zero && Random.Next(0, 100) >= 50)
                    {
                        dir = new Vector2(Player.Acceleration.X * Random.NextSingle(-0.25f, 0.25f), Player.Acceleration.Y * Random.NextSingle(-0.25f, 0.25f)).NormalizedCopy();
                    }
                    else
                        dir = new Vector2(Random.NextSingle(-1f, 1f), Random.NextSingle(-1f, 1f)).NormalizedCopy();

                    // Each axis gets its own 1000 to 2000 distance and is multiplied by the unit
                    // direction, so spawns land far off screen but not at one fixed radius.
                    Vector2 distance = new Vector2(Random.NextSingle(1000, 2000), Random.NextSingle(1000, 2000));
                    enemy.SetPosition(Player.Position + (distance * dir));
                    Entities.Add(enemy);
                }
                else
                {
                    // Reached when the type matches no case, which happens again for every
                    // remaining count in the batch.
                    Logger.ErrorLog("Enemy type was null!");
                }
            }
        }

        /// <summary>
        /// Scans every entity and returns the nearest enemy whose Alive is true, or null when there
        /// is none.
        /// </summary>
        public static Enemy GetClosestEnemy(Vector2 position, bool alive = true)
        {
            Enemy closest = null;
            float dist = float.MaxValue;

            foreach (Entity entity in Entities)
            {
                if (entity is Enemy)
                {
                    Enemy enemy = entity as Enemy;
                    if (enemy.Alive)
                    {
                        float tDist = Vector2.Distance(position, enemy.Position);
                        // Strict less-than keeps the earlier entity on a tie in distance.
                        if (tDist < dist)
                        {
                            dist = tDist;
                            closest = enemy;
                        }
                    }
                }
            }

            return closest;
        }

        /// <summary>
        /// Returns alive enemies within the distance, edge included, in entity-list order; the list
        /// is new each call and empty when none match.
        /// </summary>
        public static List<Enemy> GetEnemiesInRadius(Vector2 position, float distance)
        {
            List<Enemy> enemies = new List<Enemy>();
            foreach (Entity entity in Entities)
            {
                if (entity is Enemy)
                {
                    Enemy enemy = entity as Enemy;
                    if (enemy.Alive)
                    {
                        float tDist = Vector2.Distance(position, enemy.Position);
                        if (tDist <= distance)
                        {
                            enemies.Add(enemy);
                        }
                    }
                }
            }

            return enemies;
        }

        /// <summary>
        /// Builds the item catalogue and the projectile templates; the weapon callbacks look up
        /// ProjectileType only when they fire, so filling it last is fine.
        /// </summary>
        public static void CacheItems()
        {
            // Placeholder at index 0, skipped by GetRandomItem and used by DoLevelUp when it runs
            // out of valid choices.
            Items.Add(new Item("null", "null", ItemType.Passive, null, null, null, Graphics.GetTexture("null")));

            // passives
            Items.Add(new Passive("healthpack", "Health Pack", 15f, (passive) =>
            {
                // Heals 5, or 8 at level 3, then starts the cooldown again from CooldownReset.
                float amount = 5;
                if (passive.Level == 3)
                    amount = 8;

                passive.OwnedPlayer.Health += amount;
                passive.Cooldown = passive.CooldownReset;
            }, (item) =>
            {
                // Extended by player code
            }, (item) =>
            {
                Passive passive = (item as Passive);
                switch (passive.Level)
                {
                    case 2:
                        // Compounds on the current maximum, so a base of 100 becomes 125.
                        passive.OwnedPlayer.MaxHealth *= 1.25f;
                        break;
                    case 3:
                        // Shortens later cooldowns from 15 to 8 seconds; the cooldown already
                        // running keeps its old value.
                        passive.CooldownReset = 8f;
                        break;
                }
            }, new List<string>() { "Heals 5 health every 15 seconds", "Increase maximum health by 25%", "Heals 8 health every 8 seconds" }, Graphics.GetTexture("health_icon")));

            Items.Add(new Passive("aimbot", "Aimbot Mod", 15f, (passive) =>
            {
                // Player Extended
            }, (item) =>
            {
                (item as Passive).OwnedPlayer.ProjectileSpeedMult = 1.05f;
            }, (item) =>
            {
                // Level 1 sets 1.05 and level 2 replaces it with 1.15, so raygun shots go from 850
                // to 892.5 and then 977.5.
                Passive passive = (item as Passive);
                if (passive.Level == 2)
                    passive.OwnedPlayer.ProjectileSpeedMult = 1.15f;
            }, new List<string>() { "Increase projectile speed by 5%", "Increase projectile speed by 15%" }, Graphics.GetTexture("aimbot_module")));

            Items.Add(new Passive("escape", "Escape Mod", 15f, (passive) =>
            {
                // player extended
            }, (item) =>
            {
                (item as Passive).OwnedPlayer.SlowdownMult *= 1.1f;
            }, (item) =>
            {
                // Levels 2 and 3 assign SlowdownMult outright and replace the 1.1 factor applied
                // at level 1.
                Passive passive = (item as Passive);
                switch (passive.Level)
                {
                    case 2:
                        passive.OwnedPlayer.SlowdownMult = 0.875f;
                        break;
                    case 3:
                        passive.OwnedPlayer.SlowdownMult = 1.25f;
                        break;
                }
            }, new List<string>() { "Reduce slowdown on hit by 10%", "Cut slowdown in half on hit", "Get a 25% speed boost on hit" }, Graphics.GetTexture("escape_module")));

            // weapons
            Items.Add(new Weapon("raygun", "Raygun", 0.8f, 3.5f, 0, (weapon) =>
            {
                // Uses the nearest living enemy, and does nothing when no enemy is alive.
                Enemy enemy = GetClosestEnemy(weapon.OwnedPlayer.Position);
                if (enemy != null)
                {
                    // An enemy 1000 or more away returns without resetting the cooldown, so the
                    // weapon tries again at once on later calls.
                    if (Vector2.Distance(weapon.OwnedPlayer.Position, enemy.Position) >= 1000f)
                        return;

                    Vector2 dir = enemy.Position - weapon.OwnedPlayer.Position;
                    Projectile projectile = ProjectileType["raygun"].Clone();
                    projectile.SetAttributes(weapon.OwnedPlayer, weapon, weapon.OwnedPlayer.Position, dir.NormalizedCopy(), 0f, 850 * weapon.OwnedPlayer.ProjectileSpeedMult, weapon.Attack, weapon.Knockback);
                    Entities.Add(projectile);

                    Audio.PlaySFX(Audio.SoundEffectCache["raygun"], 0.17f);
                    weapon.Cooldown = weapon.CooldownReset;
                }
            }, (item) =>
            {
                // Each level applies its own change once, as the weapon reaches that level.
                Weapon weapon = (item as Weapon);
                switch (weapon.Level)
                {
                    default:
                        break;
                    case 2:
                        weapon.Attack += 2f;
                        break;
                    case 3:
                        // Compounds with any earlier change to CooldownReset: 25% less time
                        // between shots.
                        weapon.CooldownReset *= 0.75f;
                        break;
                    case 4:
                        weapon.Knockback = 10f;
                        break;
                }
            }, new List<string>() { "Shoots at the nearest enemy", "Increase damage by 2", "Increase fire rate by 25%", "Additional knockback" }, Graphics.GetTexture("raygun_icon")));

            Items.Add(new Weapon("force_field", "Force Field", 3f, 0.1f, 18f, (weapon) =>
            {
                // Needs no target and always resets the cooldown, so a ring appears on every
                // cycle.
                Projectile projectile = ProjectileType["force_ring"].Clone();
                projectile.Scale = 0.55f;
                projectile.Alpha = 0.75f;
                Vector2 pos = weapon.OwnedPlayer.Position;
                Vector2 acc = weapon.OwnedPlayer.Acceleration;
                // Moves along the player's acceleration at the player's speed, so the ring travels
                // with the player.
                projectile.SetAttributes(weapon.OwnedPlayer, weapon, pos, acc, 0, weapon.OwnedPlayer.Speed, weapon.Attack, weapon.Knockback);
                Entities.Add(projectile);

                weapon.Cooldown = weapon.CooldownReset;
            }, (item) =>
            {
                Weapon weapon = (item as Weapon);
                if (weapon.Level == 2)
                    weapon.Attack *= 1.25f;
            }, new List<string>() { "Strong knockback force field", "Increase damage by 25%" }, Graphics.GetTexture("force_field_icon")));

            Items.Add(new Weapon("fireball", "Fireball", 3.25f, 8f, 30f, (weapon) =>
            {
                // Picks a random enemy within 750, not the nearest.
                List<Enemy> enemies = GetEnemiesInRadius(weapon.OwnedPlayer.Position, 750f);
                Enemy enemy = null;
                if (enemies != null && enemies.Count > 0)
                {
                    enemy = enemies[Random.Next(0, enemies.Count)];
                }

                if (enemy != null)
                {
                    // An enemy exactly 750 away passes the inclusive radius filter but is rejected
                    // here, so that call fires nothing and leaves the cooldown alone.
                    if (Vector2.Distance(weapon.OwnedPlayer.Position, enemy.Position) >= 750f)
                        return;

                    Vector2 dir = enemy.Position - weapon.OwnedPlayer.Position;
                    Projectile projectile = ProjectileType["fireball"].Clone();
                    // Rotation is the direction's angle minus pi, which turns the sprite half a
                    // turn.
                    projectile.SetAttributes(weapon.OwnedPlayer, weapon, weapon.OwnedPlayer.Position, dir.NormalizedCopy(), dir.ToAngle() - MathF.PI, 650f * weapon.OwnedPlayer.ProjectileSpeedMult, weapon.Attack, weapon.Knockback);
                    Entities.Add(projectile);

                    weapon.Cooldown = weapon.CooldownReset;
                }
            }, (item) =>
            {
                Weapon weapon = (item as Weapon);
                // The level 2 area bonus is read by the fireball template's hit callback, not set
                // here.
                if (weapon.Level == 3)
                    weapon.CooldownReset *= 0.8f;
            }, new List<string>() { "Shoots at a random enemy causing area damage", "Increase area by 30%", "Increase fire rate by 20%" }, Graphics.GetTexture("fireball_icon")));

            Items.Add(new Weapon("stinger", "Stinger", 1f, 0.5f, 0.0f, (weapon) =>
            {
                Enemy enemy = GetClosestEnemy(weapon.OwnedPlayer.Position);
                if (enemy != null)
                {
                    if (Vector2.Distance(weapon.OwnedPlayer.Position, enemy.Position) >= 1000f)
                        return;

                    Vector2 dir = enemy.Position - weapon.OwnedPlayer.Position;
                    Projectile projectile = ProjectileType["stinger"].Clone();
                    // Speed is 1500 times the projectile multiplier, the fastest of the weapons
                    // here.
                    projectile.SetAttributes(weapon.OwnedPlayer, weapon, weapon.OwnedPlayer.Position, dir.NormalizedCopy(), dir.ToAngle(), 1500 * weapon.OwnedPlayer.ProjectileSpeedMult, weapon.Attack, weapon.Knockback);
                    Entities.Add(projectile);

                    weapon.Cooldown = weapon.CooldownReset;
                }
            }, (item) =>
            {
                Weapon weapon = (item as Weapon);
                // The level 3 explosive tip is handled in the stinger template's hit callback.
                if (weapon.Level == 2)
                    weapon.Attack *= 1.15f;
            }, new List<string>() { "Fast, piercing projectile, little damage", "Increase damage by 15%", "Explosive Tip: Small AOE" }, Graphics.GetTexture("stinger_icon")));

            // projectile id dictionary
            ProjectileType.Add("raygun", new Projectile(5, Graphics.GetTexture("raygun_projectile"), (projectile, entity) =>
            {
                // Raygun and fireball hits set Lifetime to MaxLifetime; the stinger callback
                // leaves it alone, and it also keeps a list of the enemies already hit.
                projectile.Lifetime = projectile.MaxLifetime;

                // The hit callback also handles a Player target, which takes damage without an
                // attacker argument.
                if (entity is Enemy)
                    (entity as Enemy).DoDamage(projectile.OwnedPlayer, projectile.Attack, projectile.Traj, projectile.Knockback);
                else if (entity is Player)
                    (entity as Player).DoDamage(projectile.Attack, projectile.Traj, projectile.Knockback);
            }));

            ProjectileType.Add("fireball", new Projectile(5, Graphics.GetTexture("fireball_icon"), (projectile, entity) =>
            {
                projectile.Lifetime = projectile.MaxLifetime;
                int level = projectile.Weapon.Level;
                // Blast radius is 125, or 162.5 from weapon level 2, and every living enemy inside
                // takes full damage.
                float area = (125f * ((level >= 2) ? 1.3f : 1f));
                Audio.PlaySFX(Audio.SoundEffectCache["explosion"], 1f);
                foreach (Enemy enemy in GetEnemiesInRadius(projectile.Position, area))
                {
                    enemy.DoDamage(projectile.OwnedPlayer, projectile.Attack, projectile.Traj, projectile.Knockback);
                }
            }));

            ProjectileType.Add("force_ring", new Projectile(0.35f, Graphics.GetTexture("force_field"), (projectile, entity) =>
            {
                int level = projectile.Weapon.Level;
                // Radius 150, or 195 from level 2, checked on each hit call; knockback uses each
                // enemy's negated acceleration, pushing it against its own movement.
                float area = (150f * ((level >= 2) ? 1.3f : 1f));
                foreach (Enemy enemy in GetEnemiesInRadius(projectile.Position, area))
                {
                    enemy.DoDamage(projectile.OwnedPlayer, projectile.Attack, -enemy.Acceleration, projectile.Knockback);
                }
            }));

            ProjectileType.Add("stinger", new Projectile(5, Graphics.GetTexture("stinger_projectile"), (projectile, entity) =>
            {
                if (entity is Enemy)
                {
                    Enemy enemy = entity as Enemy;
                    // EntitiesHit lets one piercing stinger damage each enemy only once.
                    if (projectile.EntitiesHit.Contains(enemy))
                        return;

                    enemy.DoDamage(projectile.OwnedPlayer, projectile.Attack, projectile.Traj, projectile.Knockback);
                    projectile.EntitiesHit.Add(enemy);

                    // The level is read from the player's own stinger item, not from
                    // projectile.Weapon.
                    Item stinger = projectile.OwnedPlayer.FindItem("stinger");
                    if (stinger != null && stinger.Level >= 3)
                    {
                        Audio.PlaySFX(Audio.SoundEffectCache["small_explosion"], 0.5f);
                        // A 50-unit blast at 75% attack; the enemy just hit can take this second
                        // hit too if it is still alive.
                        foreach (Enemy nearby in GetEnemiesInRadius(projectile.Position, 50))
                        {
                            nearby.DoDamage(projectile.OwnedPlayer, projectile.Attack * 0.75f, projectile.Traj, projectile.Knockback);
                        }
                    }
                }
            }));
        }

        /// <summary>
        /// Linear search by ID; returns the first match, or null when the ID is not found.
        /// </summary>
        public static Item FindItem(string id)
        {
            foreach (Item item in Items)
            {
                if (item.ID == id)
                    return item;
            }
            return null;
        }

        public static Item GetRandomItem()
        {
            // Next's upper bound is exclusive and the lower bound is 1, so any catalogue item can
            // be returned except the placeholder at index 0.
            return Items[Random.Next(1, Items.Count)];
        }

        public static bool HasState(GameState state)
        {
            // True only when every bit of state is set; with InGame|Paused, HasState(Paused) is
            // true and HasState(Menu) is false.
            return (GameState & state) == state;
        }
        public static void SetState(GameState state)
        {
            // Adds the flag and leaves the others as they are.
            GameState |= state;
        }
        public static void UnsetState(GameState state)
        {
            GameState &= ~state;
        }

        public static int CalculateXP(int level)
        {
            // Rounds 5 * level^1.75 up: level 1 needs 5, level 2 needs 17 (from 16.82), level 4
            // needs 57 (from 56.57).
            return (int)Math.Ceiling(5 * Math.Pow(level, 1.75));
        }

        public static void DropNuke()
        {
            // Starts the flash that Update counts down and Draw fades out.
            NukeAnimTime = NukeAnimResetTime;
            // 1500 radius
            foreach (Enemy enemy in GetEnemiesInRadius(Player.Position, 1500))
            {
                // Bosses lose a third of their maximum health per nuke, so three nukes in range
                // kill one at full health; all other living enemies within 1500 have Health set to
                // 0.
                if (enemy.Type == EnemyType.BossFly)
                {
                    enemy.Health -= (enemy.MaxHealth / 3); // 1/3 damage
                }
                else
                    enemy.Health = 0;
            }

            Audio.PlaySFX(Audio.SoundEffectCache["nuke"], 0.25f);
        }

        /// <summary>
        /// Spends one gained level, raises the player's level and picks three level-up choices
        /// before showing the HUD.
        /// </summary>
        public static void DoLevelUp(Entities.Player player)
        {
            SetState(GameState.LevelUp);
            player.LevelsGained--;
            player.Level++;

            // calculate items

            NextItems.Clear(); // get new choices
            // Counts rejections across all three slots, not per slot; once it passes 25, every
            // slot left is filled with the "null" placeholder.
            int failsafe = 0;
            for (int i = 0; i < 3; i++)
            {
                // The placeholder can be added to several slots, because this path skips the
                // duplicate check.
                if (failsafe > 25) { NextItems.Add(FindItem("null")); continue; }

                // next item id
                Item item = GetRandomItem();
                // Duplicates are rejected and i steps back, so the slot is drawn again.
                if (NextItems.Contains(item)) //if this item is already in the list...
                {
                    failsafe++;
                    i--;
                    continue; //start over loop
                }

                Item pitem = player.FindItem(item.ID);

                // A full inventory allows only items the player already owns, which can then level
                // up.
                if (player.Inventory.Count >= player.MaxInventory && pitem == null) // if player inventory, pick something else
                {
                    failsafe++;
                    i--;
                    continue;
                }
                else if (pitem != null && pitem.Level >= pitem.MaxLevel) //player has item but is max level, get something else
                {
                    failsafe++;
                    i--;
                    continue;
                }
                else
                    NextItems.Add(item);
            }

            HUD.ShowLevelUp();
        }

        // some events need to be overridden
        public static void ClearSpawner()
        {
            // Empties the spawner list so DoTick spawns nothing until an event adds new spawners.
            Spawners.Clear();
        }
    }
}
