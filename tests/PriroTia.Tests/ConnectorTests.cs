using System.Linq;
using PriroTia.Entities.Enemies;
using PriroTia.Menus;
using Xunit;

namespace PriroTia.Tests
{
    public class ConnectorTests
    {
        private static void Click(string button) => ((Button)MainMenu.Elements[button]).Callback.Invoke(null);

        // Connect opens the link to the app on 127.0.0.1:43384 (refused: the menu stays as it was),
        // Disconnect closes it and brings Connect back, Quit asks the game to close.
        [Fact]
        public void MenuButtons_ConnectDisconnectQuit()
        {
            TestGame.Init();
            Click("connect");
            Assert.True(MainMenu.Elements["connect"].Visible);

            using App app = new App(43384);
            Click("connect");
            app.Accept();
            Assert.True(Manager.Connector.IsRunning);
            Assert.False(MainMenu.Elements["connect"].Visible);

            Click("disconnect");
            Assert.Null(app.Read());
            Assert.True(MainMenu.Elements["connect"].Visible);
            Assert.False(MainMenu.Elements["disconnect"].Visible);

            Click("quit");
            Assert.True(Manager.HasState(GameState.Quit));
        }

        // Every code answers with the status Connector.cs sets; a queued spawn reveals Start in the menu
        // and runs once the level is on.
        [Fact]
        public void Effects_AnswerTheirStatus_QueueRunsInGame()
        {
            TestGame.Init();
            using App app = new App();
            app.Connect();

            Assert.Equal(4, (int)app.Send("spawn_flys")["status"]);
            Assert.True(MainMenu.Elements["start"].Visible);
            foreach (string code in new[] { "revive", "nuke", "player_slow_down", "player_speed_up", "enemies_slow_down", "enemies_speed_up" })
                Assert.Equal(1, (int)app.Send(code)["status"]);
            Assert.Equal(253, (int)app.Send(null)["status"]);

            TestGame.StartLevel();
            Newtonsoft.Json.Linq.JObject retried = app.Read();
            Assert.Equal((1, 0), ((int)retried["id"], (int)retried["status"]));
            Assert.Equal(10, Manager.Entities.OfType<Fly>().Count());
            Assert.Equal(0, (int)app.Send("spawn_botflys")["status"]);
            Assert.Equal(0, (int)app.Send("spawn_bombspider")["status"]);
            Assert.Equal(0, (int)app.Send("spawn_bossfly")["status"]);
            Assert.Equal(31, Manager.Entities.OfType<Enemy>().Count());
        }

        // Fault: an unknown code threw in the listener and closed the link instead of answering Failure.
        [Fact]
        public void UnknownCode_AnswersFailure_LinkStays()
        {
            TestGame.Init();
            using App app = new App();
            app.Connect();

            Assert.Equal(1, (int)app.Send("wasp")["status"]);
            Assert.Equal(253, (int)app.Send(null)["status"]);
        }

        // Fault: a message without a code, such as a keep-alive, ended the listener, so nothing after it was answered.
        [Fact]
        public void MessageWithoutCode_IsSkipped()
        {
            TestGame.Init();
            using App app = new App();
            app.Connect();

            app.Write("{\"id\":99,\"type\":255}\0");
            Assert.Equal(4, (int)app.Send("spawn_flys")["status"]);
        }

        // Fault: each read was parsed as one message, so messages sharing a read, or one split over two, were lost.
        [Fact]
        public void Messages_AreSplitOnTheZeroByte()
        {
            TestGame.Init();
            using App app = new App();
            app.Connect();

            app.Write("{\"id\":7,\"type\":253}\0{\"id\":8,\"type\":253}\0{\"id\":9,");
            Assert.Equal(7, (int)app.Read()["id"]);
            Assert.Equal(8, (int)app.Read()["id"]);
            app.Write("\"type\":253}\0");
            Assert.Equal(9, (int)app.Read()["id"]);
        }

        // A timed effect reports Running, then Finished after 5 s, and undoes its change.
        [Fact]
        public void TimedEffect_RunsThenFinishes()
        {
            TestGame.StartLevel();
            using App app = new App();
            app.Connect();

            Assert.Equal(5, (int)app.Send("player_speed_up")["status"]);
            Assert.Equal(2f, Manager.PlayerSpeedScale);
            Assert.Equal(8, (int)app.Read()["status"]);
            Assert.Equal(1f, Manager.PlayerSpeedScale);
        }

        // Fault: Resume set status 7 but only status 5 was checked for the end, so a resumed effect stayed on.
        [Fact]
        public void ResumedTimedEffect_StillFinishes()
        {
            TestGame.StartLevel();
            using App app = new App();
            app.Connect();

            Assert.Equal(5, (int)app.Send("enemies_slow_down")["status"]);
            HUD.ShowPaused();
            Assert.Equal(6, (int)app.Read()["status"]);
            HUD.UnShowPaused();
            Assert.Equal(7, (int)app.Read()["status"]);
            Assert.Equal(8, (int)app.Read()["status"]);
            Assert.Equal(1f, Manager.EnemySpeedScale);
        }

        // Fault: after the link dropped, pausing wrote the running effect to the closed stream and crashed the game.
        [Fact]
        public void AfterDisconnect_PauseAndResumeDoNotThrow()
        {
            TestGame.StartLevel();
            using App app = new App();
            app.Connect();
            Assert.Equal(5, (int)app.Send("player_slow_down")["status"]);

            Manager.Connector.Shutdown();
            HUD.ShowPaused();
            HUD.UnShowPaused();
        }

        // Fault: after Disconnect the revealed Start button stayed under Connect, so one click did both.
        [Fact]
        public void Disconnect_HidesStartUntilTheNextFirstEffect()
        {
            TestGame.Init();
            using App app = new App();
            app.Connect().OnShutdown += (sender, e) => MainMenu.Disconnect();
            app.Send("spawn_flys");
            Assert.True(MainMenu.Elements["start"].Visible);

            Click("disconnect");
            Assert.False(MainMenu.Elements["start"].Visible);
            Assert.False(MainMenu.SentFirstEffect);
        }
    }
}
