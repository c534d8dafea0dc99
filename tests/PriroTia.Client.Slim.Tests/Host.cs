using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using PriroTia.Client.Slim;
using PriroTia.Client.Slim.IO;
using Xunit;

namespace PriroTia.Client.Slim.Tests
{
    /// <summary>
    /// Plays the host: feeds JSON lines to an RpcServer and reads the lines it writes.
    /// </summary>
    public sealed class Host : IReader, IWriter
    {
        private readonly BlockingCollection<string> _input = new BlockingCollection<string>();
        private readonly List<JObject> _output = new List<JObject>();

        public readonly RpcServer Server;
        public readonly Thread Loop;

        public Host()
        {
            Server = new RpcServer(this, this);
            Loop = new Thread(Server.Run) { IsBackground = true };
            Loop.Start();
        }

        /// <summary>
        /// The handler table is static, so every test that needs the session uses this one server.
        /// </summary>
        public static readonly Host Shared = new Host();

        public string? ReadLine() => _input.TryTake(out string? line, Timeout.Infinite) ? line : null;

        public void EndInput() => _input.CompleteAdding();

        public void WriteLine(string value)
        {
            lock (_output)
            {
                _output.Add(JObject.Parse(value));
                Monitor.PulseAll(_output);
            }
        }

        public void Send(JObject message) => _input.Add(message.ToString(Newtonsoft.Json.Formatting.None));

        public JObject WaitFor(Func<JObject, bool> match, int timeoutMs = 10000)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            lock (_output)
            {
                while (true)
                {
                    var found = _output.FirstOrDefault(match);
                    if (found != null)
                        return found;
                    var left = end - DateTime.UtcNow;
                    Assert.True(left > TimeSpan.Zero, "No matching message arrived.");
                    Monitor.Wait(_output, left);
                }
            }
        }

        /// <summary>
        /// Sends a call and returns its "return" or "exception" reply.
        /// </summary>
        public JObject Call(string method, params object?[] args)
        {
            string id = Guid.NewGuid().ToString();
            Send(new JObject { ["type"] = "call", ["id"] = id, ["method"] = method, ["args"] = JArray.FromObject(args) });
            return WaitFor(m => (string?)m["id"] == id && (string?)m["type"] is "return" or "exception");
        }

        /// <summary>
        /// A call the client made to the host with this method name.
        /// </summary>
        public JObject WaitForCall(string method, Func<JObject, bool> match, int timeoutMs = 10000) =>
            WaitFor(m => (string?)m["type"] == "call" && (string?)m["method"] == method && match(m), timeoutMs);
    }

    [CollectionDefinition("host", DisableParallelization = true)]
    public class HostCollection { }
}
