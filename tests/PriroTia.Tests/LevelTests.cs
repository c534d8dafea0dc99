/*
 * Drives the game's static Manager state through TestGame, covering level events and spawners,
 * background fades, event-file parsing, enemy combat and corpse removal, XP and level-ups, stinger
 * hits, menu flow after death, and the statuses that timed effects send over the App link. Time is
 * jumped by writing Manager.Ticks directly, and Frame(0) then ticks without moving the clock.
 * Tests that check effect statuses connect App before StartLevel, send an effect, and read each
 * further status message in the order the game sends it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using PriroTia.Entities;
using PriroTia.Entities.Enemies;
using PriroTia.Events;
using Xunit;

namespace PriroTia.Tests
{
    public class LevelTests
    {
        // Start loads Content/levels/moon.evt; its events fire at their times and the spawners spawn.
        [Fact]
        public void MoonLevel_EventsFireAndSpawnersSpawn()
        {
            TestGame.StartLevel();
            // The background and the spawner at 0 fired in LoadLevel; events due on the same tick fire together.
            Assert.Equal(6, Manager.Events.Count);
            // A single tick after StartLevel is enough to leave exactly one spawner: Fly, density
            // 1, tick rate 2040.
            Manager.DoTick(TestGame.Frame());
            SpawnerEvent flies = Assert.Single(Manager.Spawners);
            Assert.Equal((EnemyType.Fly, 1, 2040d), (flies.Enemy, flies.Density, flies.TickRate));

            // Setting the clock 17 short of the spawner's 2040 lets one default-length frame cross
            // that rate, so exactly one Fly appears.
            Manager.Ticks = 2040 - 17;
            Manager.DoTick(TestGame.Frame());
            Assert.Single(Manager.Entities.OfType<Fly>());

            Manager.Ticks = 180000;
            // A zero-length frame fires only the events due at 180000: three spawners and a
            // brightness target of 0.6.
            Manager.DoTick(TestGame.Frame(0));
            Assert.Equal(new[] { EnemyType.Fly, EnemyType.BotFly, EnemyType.BombSpider }, Manager.Spawners.Select(s => s.Enemy));
            Assert.Equal(0.6f, Manager.World.ToBrightness);

            // The ticks are stepped in rising order, each with a zero-length frame, so every event
            // fires at its own time and the level ends with a single BossFly spawner and one
            // BossFly.
            foreach (double ticks in new[] { 240000d, 300016d, 300033d, 306000d })
            {
                Manager.Ticks = ticks;
                Manager.DoTick(TestGame.Frame(0));
            }
            Assert.Equal(EnemyType.BossFly, Assert.Single(Manager.Spawners).Enemy);
            Assert.Single(Manager.Entities.OfType<BossFly>());
        }

        // Fault: an immediate background switch during a fade was overwritten by the fade's texture when it ended.
        [Fact]
        public void ImmediateBackground_DuringAFade_Stays()
        {
            World world = new World();
            // GetUninitializedObject makes textures without running a constructor, so no graphics
            // device is needed, and SuppressFinalize keeps the finalizer off these
            // constructor-less objects.
            Texture2D fading = (Texture2D)RuntimeHelpers.GetUninitializedObject(typeof(Texture2D));
            Texture2D now = (Texture2D)RuntimeHelpers.GetUninitializedObject(typeof(Texture2D));
            GC.SuppressFinalize(fading);
            GC.SuppressFinalize(now);

            world.SetNextTexture(fading, 1f);
            world.SetNextTexture(now, immediate: true);
            // Ten seconds runs well past the one-second fade that was started first.
            world.Update(TestGame.Frame(10));
            // Texture is private, so it is read by reflection; renaming that field breaks this
            // test.
            Assert.Same(now, typeof(World).GetField("Texture", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(world));
        }

        [Theory]
        [InlineData("SetSpawner(0, botfly, 2, 17);", 1, 17)]
        [InlineData("SetSpawner(0, Fly);", 1, 0)]
        [InlineData("SetPlayerSpeedScale(0, 2);", 0, 0)]
        [InlineData("// SetSpawner(0, Fly, 1, 17);", 0, 0)]
        public void EventFile_ParsingRules(string line, int count, double tickRate)
        {
            string file = System.IO.Path.GetTempFileName();
            System.IO.File.WriteAllText(file, line);
            List<EventTick> events = EventParser.Parse(file);
            // A null result would count as -1, so 0 here means Parse returned an empty list.
            Assert.Equal(count, events?.Count ?? -1);
            if (events?.FirstOrDefault() is SpawnerEvent spawner)
                Assert.Equal(tickRate, spawner.TickRate);
            // Lowercase botfly parses above, while an unknown name maps to EnemyType.Unknown.
            Assert.Equal(EnemyType.Unknown, EventParser.StringToEnemy("Wasp"));
        }

        // Enemies chase and hit the player, die, fade and are removed after Manager.CorpseTime.
        [Fact]
        public void Enemies_ChaseHitDieAndAreRemoved()
        {
            TestGame.StartLevel();
            BotFly fly = new BotFly();
            fly.SetPosition(Manager.Player.Position + new Vector2(300, 0));
            Manager.Entities.Add(fly);

            fly.Update(TestGame.Frame(1));
            // X must equal 125 to one decimal place after one second of chasing from 300 away.
            Assert.Equal(125f, fly.Position.X, 1);
            fly.SetPosition(Manager.Player.Position + new Vector2(10, 0));
            fly.Update(TestGame.Frame());
            Assert.Equal(100 - fly.Attack, Manager.Player.Health);

            fly.DoDamage(Manager.Player, 100, Vector2.UnitX, 0);
            Assert.False(fly.Alive);
            // Two half-CorpseTime updates keep the corpse through the first and remove it once the
            // full CorpseTime has passed.
            fly.Update(TestGame.Frame(Manager.CorpseTime / 2));
            Assert.Contains(fly, Manager.Entities);
            fly.Update(TestGame.Frame(Manager.CorpseTime / 2));
            Assert.DoesNotContain(fly, Manager.Entities);
        }

        // Kills give XP to the player, a level-up offers three different items, and a pick adds it.
        [Fact]
        public void Kills_GiveXP_LevelUpOffersThreeItems_PickIsAdded()
        {
            TestGame.StartLevel();
            Manager.SpawnEnemy(EnemyType.Fly, 10);
            Player player = Manager.Player;

            foreach (Enemy enemy in Manager.Entities.OfType<Fly>().Take(5).ToList())
                enemy.DoDamage(player, 100, Vector2.Zero, 0);

            // Five kills give 5 XP, which is enough to reach level 2 and enter LevelUp.
            Assert.Equal(5, player.XP);
            Assert.True(Manager.HasState(GameState.LevelUp));
            Assert.Equal(2, player.Level);
            Assert.Equal(3, Manager.NextItems.Select(i => i.ID).Distinct().Count());
            Assert.DoesNotContain(Manager.NextItems, i => i.ID == "null");

            string pick = Manager.NextItems[1].ID;
            HUD.FinishLevelUp(pick);
            // FinishLevelUp alone does not clear LevelUp; the state is cleared during the
            // following HUD.Update.
            HUD.Update(TestGame.Frame(1));
            Assert.False(Manager.HasState(GameState.LevelUp));
            Assert.NotNull(player.FindItem(pick));
        }

        // Fault: stinger clones shared one hit list, so firing another let the first strike the same enemy again.
        [Fact]
        public void Stinger_FiringAnother_FirstDoesNotHitAgain()
        {
            TestGame.StartLevel();
            BossFly boss = new BossFly();
            boss.SetPosition(Manager.Player.Position + new Vector2(300, 0));
            Manager.Entities.Add(boss);
            Projectile first = Manager.ProjectileType["stinger"].Clone();
            first.SetAttributes(Manager.Player, null, boss.Position, Vector2.Zero, 0, 0, 5, 0);

            first.Update(TestGame.Frame());
            float health = boss.Health;
            Assert.True(health < boss.MaxHealth);
            // The new clone is thrown away, because only its creation matters here; the first
            // stinger then updates again and must leave the boss's health unchanged.
            Manager.ProjectileType["stinger"].Clone();
            first.Update(TestGame.Frame());
            Assert.Equal(health, boss.Health);
        }

        // Fault: Quit from the pause menu while dead left Dead set, so the next run started dead.
        [Fact]
        public void QuitWhileDead_NextRunStartsAlive()
        {
            TestGame.StartLevel();
            // With FirstDeath off, the 1000 damage is handled as a later death.
            Manager.FirstDeath = false;
            Manager.Player.DoDamage(1000);
            HUD.ShowPaused();

            ((PriroTia.Menus.Button)HUD.Elements["quit"]).Callback.Invoke(null);
            Assert.True(Manager.HasState(GameState.Menu));
            TestGame.StartLevel();

            Assert.False(Manager.HasState(GameState.Dead));
            Assert.False(HUD.Elements["giveUp"].Visible);
        }

        // Fault: Give Up after the second death left the running timed effects paused (status 6).
        [Fact]
        public void GiveUpWhileDead_ResumesTimedEffects()
        {
            TestGame.Init();
            using App app = new App();
            app.Connect();
            TestGame.StartLevel();
            Manager.FirstDeath = false;
            Assert.Equal(5, (int)app.Send("player_slow_down")["status"]);
            Manager.Player.DoDamage(1000);
            Assert.Equal(6, (int)app.Read()["status"]);

            PriroTia.Menus.Button giveUp = (PriroTia.Menus.Button)HUD.Elements["giveUp"];
            // The callback gets the button as its sender, as a click would give it.
            giveUp.Callback.Invoke(giveUp);

            Assert.Equal(7, (int)app.Read()["status"]);
            Assert.True(Manager.HasState(GameState.Menu));
        }

        // Fault: a level-up with nothing to offer ended at once but left the timed effects paused.
        [Fact]
        public void LevelUpWithNothingOffered_ResumesTimedEffects()
        {
            TestGame.Init();
            using App app = new App();
            app.Connect();
            TestGame.StartLevel();
            Assert.Equal(5, (int)app.Send("enemies_speed_up")["status"]);
            Manager.NextItems.Clear();
            // Three null items mean nothing is on offer, so ShowLevelUp ends at once and the
            // effect must go from status 6 back to 7.
            Manager.NextItems.AddRange(Enumerable.Repeat(Manager.FindItem("null"), 3));

            HUD.ShowLevelUp();
            Assert.Equal(6, (int)app.Read()["status"]);
            Assert.Equal(7, (int)app.Read()["status"]);
        }
    }
}
