using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Media;
using MonoGame.Extended.BitmapFonts;
using Newtonsoft.Json.Linq;
using PriroTia.Menus;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PriroTia.Tests
{
    // The game keeps its state in statics, so the tests run one at a time on caches without a window or sound: no
    // textures, a font with no glyphs, songs with no audio stream behind them.
    internal static class TestGame
    {
        public static void Init()
        {
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            Graphics.TextureCache ??= new Dictionary<string, Microsoft.Xna.Framework.Graphics.Texture2D> { { "null", null } };
            BitmapFont font = new BitmapFont(null, 16);
            Graphics.FontCache ??= new Dictionary<string, BitmapFont> { { "pixel", font }, { "pixel_digi", font } };
            Song song = (Song)RuntimeHelpers.GetUninitializedObject(typeof(Song));
            Audio.SongCache ??= new Dictionary<string, Song> { { "menu", song }, { "moon", song } };
            Manager.GameState = GameState.Menu;
            MainMenu.SentFirstEffect = false;
            MainMenu.Elements["start"].Visible = false;
        }

        // Start in the main menu, as the Start button does.
        public static void StartLevel()
        {
            Init();
            Manager.Connector ??= new Connector("127.0.0.1", 0);
            // The menu is reached through UnloadLevel (Give Up, Quit), which clears what the last level left.
            if (Manager.Player != null)
                Manager.UnloadLevel();
            Manager.LoadLevel("moon");
            Manager.UnsetState(GameState.Menu);
            Manager.SetState(GameState.InGame);
        }

        public static GameTime Frame(double seconds = 1 / 60.0) => new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(seconds));
    }

    // The app's side of the game's TCP link.
    internal sealed class App : IDisposable
    {
        private readonly TcpListener Listener;
        private TcpClient Client;
        private NetworkStream Stream;
        private int Id;

        public App(int port = 0)
        {
            Listener = new TcpListener(IPAddress.Loopback, port);
            Listener.Start();
        }

        public int Port => ((IPEndPoint)Listener.LocalEndpoint).Port;

        public Connector Connect()
        {
            Manager.Connector = new Connector("127.0.0.1", Port);
            Manager.Connector.Start();
            Accept();
            return Manager.Connector;
        }

        public void Accept()
        {
            Client = Listener.AcceptTcpClient();
            Stream = Client.GetStream();
            Stream.ReadTimeout = 10000;
        }

        public JObject Send(string code)
        {
            Id++;
            string request = code == null ? "{\"id\":" + Id + ",\"type\":253}" : "{\"id\":" + Id + ",\"type\":1,\"code\":\"" + code + "\"}";
            Write(request + "\0");
            return Read();
        }

        // Bytes as given, so a test chooses where the zero bytes fall.
        public void Write(string text)
        {
            byte[] data = Encoding.ASCII.GetBytes(text);
            Stream.Write(data, 0, data.Length);
        }

        // One zero-terminated reply; null when the game closed the link.
        public JObject Read()
        {
            MemoryStream message = new MemoryStream();
            int b;
            while ((b = Stream.ReadByte()) > 0)
                message.WriteByte((byte)b);
            return b < 0 ? null : JObject.Parse(Encoding.ASCII.GetString(message.ToArray()));
        }

        public void Dispose()
        {
            Manager.Connector?.Shutdown();
            Client?.Dispose();
            Listener.Stop();
        }
    }
}
