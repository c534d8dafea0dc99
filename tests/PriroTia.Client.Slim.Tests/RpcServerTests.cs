/*
 * Tests the RpcServer's message handling through the shared Host. The tests cover the clientInfo
 * announcement, ping and echo, and parsing of incoming log messages. They also cover method-call
 * replies and refusals, the connector listing, and the patchFile method writing or refusing its
 * output. Calls are JSON lines matched to replies by id. Host keeps every line the server writes,
 * so a test can wait for messages sent before it started. The last test builds its own Host so
 * that ending its read loop leaves the shared server running.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PriroTia.Client.Slim.Tests
{
    /// <summary>
    /// Shares the "host" collection with PackTests, so tests using Host.Shared never run at the
    /// same time.
    /// </summary>
    [Collection("host")]
    public class RpcServerTests
    {
        private static readonly Host H = Host.Shared;

        // The client announces itself first, then answers the built-ins.
        [Fact]
        public void BuiltInsAreAnswered()
        {
            // The client sends clientInfo unprompted when the server starts; it stays in Host's
            // output, so it is found whichever test runs first.
            var info = H.WaitForCall("clientInfo", _ => true);
            Assert.EndsWith("PriroTia.Client.Slim.dll", (string)info["args"]![0]!["assemblyPath"]!);

            string id = Guid.NewGuid().ToString();
            // Ping and echo share one id, so the waits below tell their replies apart by type.
            H.Send(new JObject { ["type"] = "ping", ["id"] = id });
            H.Send(new JObject { ["type"] = "echo", ["id"] = id, ["value"] = new JObject { ["a"] = new JArray(1, 2) } });
            H.WaitFor(m => (string?)m["id"] == id && (string?)m["type"] == "ping");
            var echo = H.WaitFor(m => (string?)m["id"] == id && (string?)m["type"] == "echo");
            Assert.Equal(new JArray(1, 2), echo["value"]!["a"]);

            var reply = H.Call("clientInfo");
            Assert.Equal("return", (string?)reply["type"]);
            // The clientInfo call returns the same object the client announced.
            Assert.Equal(info["args"]![0], reply["value"]);
        }

        // A log message from the host keeps its level, read from "logType" and not from the "type" of the message.
        [Fact]
        public void IncomingLogKeepsItsLevel()
        {
            // The message's own "type" is "log"; the level comes only from the separate "logType"
            // field.
            string line = "{\"type\":\"log\",\"id\":\"" + Guid.NewGuid() + "\",\"message\":\"hi\",\"logType\":\"warning\"}";

            // Parses the line directly with no server involved.
            Assert.True(RpcObject.TryDeserialize(line, out RpcObject rpc));
            Assert.Equal(PriroTia.Common.LogLevel.Warning, ((RpcLog)rpc).LogType);
            Assert.Equal("hi", ((RpcLog)rpc).Message);
        }

        [Theory]
        [InlineData("logLevel", "[\"error\",\"Warning\",\"message\"]", null)]
        [InlineData("logLevel", "[\"loud\"]", "The logLevel parameter \"loud\" was not a known value.")]
        [InlineData("nope", "[]", "Unknown RPC method \"nope\".")]
        [InlineData("info", "[]", "Unknown RPC method \"info\".")]
        [InlineData("stopAllEffects", "[1,2]", "Wrong type or number of parameters for method \"stopAllEffects\".")]
        [InlineData("setRetryMaxAttempts", "[null]", "Wrong type or number of parameters for method \"setRetryMaxAttempts\".")]
        [InlineData("sd2snes.info", "[]", "The attached game connector was not an T.")]
        [InlineData("edn8.list", "[\"/\"]", "The attached game connector was not an T.")]
        public void CallsAreAnsweredOrRefused(string method, string args, string? error)
        {
            // Arguments are given as JSON text so rows can carry null and arrays; the JTokens are
            // wrapped again by Call.
            var reply = H.Call(method, JArray.Parse(args).ToArray<object>());

            // A null error means a "return" reply with no message; otherwise an "exception" reply
            // carrying exactly that text.
            Assert.Equal(error == null ? "return" : "exception", (string?)reply["type"]);
            Assert.Equal(error, (string?)reply["message"]);
        }

        [Fact]
        public void ListConnectorsGroupsProfilesByConnectorType()
        {
            var reply = H.Call("listConnectors");

            // The reply is keyed by connector type, each with a list of profiles; only the first
            // profile's id is checked.
            Assert.Equal("sd2snes", (string?)reply["value"]!["SNESConnector"]![0]!["id"]);
            Assert.Equal("edn8", (string?)reply["value"]!["NESConnector"]![0]!["id"]);
        }

        // The client reads both files, applies the patch and writes the result.
        [Fact]
        public void PatchFileWritesThePatchedFile()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            string source = Path.Combine(dir, "game.bin"), patch = Path.Combine(dir, "game.ips"), dest = Path.Combine(dir, "out.bin");
            File.WriteAllBytes(source, new byte[] { 0, 1, 2, 3, 4 });
            // One record writes AA BB at offset 1, so {0,1,2,3,4} becomes {0,AA,BB,3,4}.
            File.WriteAllBytes(patch, Convert.FromHexString("5041544348" + "000001" + "0002" + "AABB" + "454F46"));

            var reply = H.Call("patchFile", source, patch, dest, "ips");

            Assert.True((bool)reply["value"]![0]!);
            Assert.Equal(new byte[] { 0, 0xAA, 0xBB, 3, 4 }, File.ReadAllBytes(dest));
        }

        [Fact]
        public void PatchFileRefusedLeavesTheDestination()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            string source = Path.Combine(dir, "game.bin"), patch = Path.Combine(dir, "game.ips");
            File.WriteAllBytes(source, new byte[] { 0, 1, 2, 3, 4 });
            File.WriteAllBytes(patch, Convert.FromHexString("5041544348" + "000001" + "0001" + "AA"));

            // The source doubles as the destination; the patch is refused, and the unchanged bytes
            // show nothing was written over it.
            var reply = H.Call("patchFile", source, patch, source, "ips");

            Assert.False((bool)reply["value"]![0]!);
            Assert.Equal(new byte[] { 0, 1, 2, 3, 4 }, File.ReadAllBytes(source));
        }

        [Theory]
        [InlineData("missing.ips", "ips", "The specified patch file does not exist.")]
        [InlineData("game.bin", "zip", "Wrong type or number of parameters for method \"patchFile\".")]
        public void PatchFileRefusesBadArguments(string patchName, string method, string error)
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllBytes(Path.Combine(dir, "game.bin"), new byte[4]);

            // A missing patch file gets its own message, while an unknown method name ("zip") is
            // refused as a bad parameter.
            var reply = H.Call("patchFile", Path.Combine(dir, "game.bin"), Path.Combine(dir, patchName), Path.Combine(dir, "out.bin"), method);

            Assert.Equal(error, (string?)reply["message"]);
        }

        // The read loop ends after shutdown (when the next line arrives) and at the end of the input.
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void RunEndsAtShutdownOrEndOfInput(bool shutdown)
        {
            // A separate Host with its own server, so ending its loop does not stop Host.Shared.
            var host = new Host();
            if (shutdown)
            {
                Assert.Equal("return", (string?)host.Call("shutdown")["type"]);
                // After shutdown the loop stops only once it reads another line; heartbeats are
                // sent up to 50 times with 100 ms joins until it does.
                for (int i = 0; i < 50 && host.Loop.IsAlive; i++)
                {
                    host.Send(new JObject { ["type"] = "heartbeat", ["id"] = Guid.NewGuid().ToString() });
                    host.Loop.Join(100);
                }
            }
            else
                host.EndInput();

            // In the other case EndInput makes ReadLine return null, which ends Run.
            Assert.True(host.Loop.Join(5000));
        }
    }
}
