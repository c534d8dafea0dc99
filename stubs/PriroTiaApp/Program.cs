// Stand-in for the PriroTia app that the game (src/PriroTia) connects to over TCP. It listens on 127.0.0.1 (port from the
// first argument or the PRIROTIA_APP_PORT setting, default 43384 as in the game), accepts the game's connection and
// reads lines from standard input: an effect code is sent as {"id":N,"type":1,"code":"..."}, the word "update" as the
// game-update request {"id":N,"type":253}, each followed by a zero byte. It sends one request at a time (the next
// after the game's first reply to it, or after 5 s) and prints every zero-terminated reply the game sends.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace PriroTiaApp
{
    public static class Program
    {
        static NetworkStream Stream;
        static int WaitingFor;
        static readonly AutoResetEvent Replied = new AutoResetEvent(false);

        public static int Main(string[] args)
        {
            string setting = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("PRIROTIA_APP_PORT");
            int port = string.IsNullOrEmpty(setting) ? 43384 : int.Parse(setting);

            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("listening on 127.0.0.1:" + port);
            new Thread(() => Accept(listener)) { IsBackground = true }.Start();

            int id = 0;
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0)
                    continue;
                NetworkStream stream = Stream;
                if (stream == null)
                {
                    Console.WriteLine("no game connected, not sent: " + line);
                    continue;
                }

                id++;
                string request = line == "update"
                    ? "{\"id\":" + id + ",\"type\":253}"
                    : "{\"id\":" + id + ",\"type\":1,\"code\":\"" + line + "\"}";
                WaitingFor = id;
                Replied.Reset();
                try
                {
                    byte[] data = Encoding.ASCII.GetBytes(request + "\0");
                    stream.Write(data, 0, data.Length);
                    Console.WriteLine("> " + request);
                }
                catch (IOException ex)
                {
                    Console.WriteLine("send failed: " + ex.Message);
                    continue;
                }
                if (!Replied.WaitOne(5000))
                    Console.WriteLine("no reply to id " + id + " within 5 s");
            }
            listener.Stop();
            return 0;
        }

        // One game at a time; after it disconnects the next connection is accepted.
        static void Accept(TcpListener listener)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (SocketException)
                {
                    return;
                }
                Console.WriteLine("game connected");
                Stream = client.GetStream();
                Listen(Stream);
                Stream = null;
                client.Close();
                Console.WriteLine("game disconnected");
            }
        }

        static void Listen(NetworkStream stream)
        {
            MemoryStream message = new MemoryStream();
            byte[] buffer = new byte[1024];
            try
            {
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    for (int i = 0; i < read; i++)
                    {
                        if (buffer[i] != 0)
                        {
                            message.WriteByte(buffer[i]);
                            continue;
                        }
                        string reply = Encoding.ASCII.GetString(message.ToArray());
                        message.SetLength(0);
                        Console.WriteLine("< " + reply);
                        if (reply.Contains("\"id\":" + WaitingFor + ","))
                            Replied.Set();
                    }
                }
            }
            catch (IOException)
            {
            }
        }
    }
}
