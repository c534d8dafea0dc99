// Stand-in for a flash cartridge on its USB link (an SD2SNES; the EverDrive N8 Pro stand-in reuses it):
// its SD card is a folder, it remembers the booted ROM and holds the console's memory. It answers one
// JSON request per line on a local TCP port: {"op","args","data"} -> {"ok","error",...}, data in base64.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Threading;

namespace Stubs.Cartridge
{
    public class CartridgeDevice
    {
        private readonly string _name;
        private readonly string _root;
        private readonly byte[] _memory;
        private string _booted = string.Empty;

        public CartridgeDevice(string name, string root, int memorySize)
        {
            _name = name;
            _root = Path.GetFullPath(root);
            _memory = new byte[memorySize];
            Directory.CreateDirectory(_root);
        }

        /// <summary>
        /// Accepts connections on 127.0.0.1:port until the process ends.
        /// </summary>
        public void Serve(int port)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine($"{_name}: SD card {_root}, listening on 127.0.0.1:{port}");
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => ServeClient(client)) { IsBackground = true }.Start();
            }
        }

        private void ServeClient(TcpClient client)
        {
            using (client)
            using (StreamReader reader = new StreamReader(client.GetStream()))
            using (StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true })
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    JsonObject reply;
                    lock (_memory) reply = Handle(JsonNode.Parse(line).AsObject());
                    writer.WriteLine(reply.ToJsonString());
                }
            }
        }

        private JsonObject Handle(JsonObject request)
        {
            string op = (string)request["op"];
            JsonArray args = request["args"].AsArray();
            JsonObject reply = new JsonObject { ["ok"] = true };
            try
            {
                string path = args.Count > 0 && op != "Read" && op != "Write" ? Path.Combine(_root, ((string)args[0]).TrimStart('/')) : null;
                switch (op)
                {
                    case "Info":
                        reply["info"] = new JsonObject { ["device"] = _name, ["rom"] = _booted };
                        break;
                    case "List":
                        reply["items"] = new JsonArray(Directory.EnumerateFileSystemEntries(path).Order()
                            .Select(e => (JsonNode)new JsonArray(Directory.Exists(e) ? "directory" : "file", "/" + Path.GetRelativePath(_root, e))).ToArray());
                        break;
                    case "Remove":
                        if (Directory.Exists(path)) Directory.Delete(path, true);
                        else if (File.Exists(path)) File.Delete(path);
                        else throw new FileNotFoundException($"{args[0]} does not exist.");
                        break;
                    case "Boot":
                        if (!File.Exists(path)) throw new FileNotFoundException($"{args[0]} does not exist.");
                        _booted = (string)args[0];
                        Array.Clear(_memory);
                        break;
                    case "GetFile":
                        reply["data"] = Convert.ToBase64String(File.ReadAllBytes(path));
                        break;
                    case "PutFile":
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        File.WriteAllBytes(path, Convert.FromBase64String((string)request["data"]));
                        break;
                    case "Read":
                        reply["data"] = Convert.ToBase64String(_memory, (int)args[0], (int)args[1]);
                        break;
                    case "Write":
                        Convert.FromBase64String((string)request["data"]).CopyTo(_memory, (int)args[0]);
                        break;
                    default:
                        throw new NotSupportedException($"Unknown request \"{op}\".");
                }
            }
            catch (Exception e)
            {
                reply = new JsonObject { ["ok"] = false, ["error"] = e.Message };
            }
            return reply;
        }
    }
}
