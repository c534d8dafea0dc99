/*
 * Drives the StarPilot sample pack through the shared Host's RpcServer as JSON calls and checks
 * the replies. xUnit builds a new instance per test, so the constructor loads the pack before
 * every test. Effect requests return at once; their results arrive later as effectResponse calls
 * from the client, which the tests find by the request's Guid. The "host" collection runs these
 * tests one at a time on the one shared server.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using PriroTia.Common;
using Xunit;

namespace PriroTia.Client.Slim.Tests
{
    /// <summary>
    /// The sample pack (examples/StarPilot) through the session, without a connector: its game is
    /// never ready, so effect requests wait in the retry loop.
    /// </summary>
    [Collection("host")]
    public class PackTests
    {
        private static readonly Host H = Host.Shared;
        private static readonly JObject PLAYER = new JObject { ["id"] = "u1", ["name"] = "Tester" };

        public PackTests()
        {
            // The arguments are the directory to search, the pack name and the player; success is
            // the pair [true, ""].
            var loaded = H.Call("loadPack", AppContext.BaseDirectory, "StarPilot", PLAYER);
            Assert.Equal(new JArray(true, ""), loaded["value"]);
        }

        private static Guid RequestEffect(string code)
        {
            Guid id = Guid.NewGuid();
            // effectRequest only acknowledges the request; the outcome comes later through
            // EffectResponse.
            Assert.Equal("return", (string?)H.Call("effectRequest", new JObject { ["id"] = id, ["code"] = code, ["viewer"] = PLAYER })["type"]);
            return id;
        }

        /// <summary>
        /// WaitFor searches every message written so far, including those from earlier tests;
        /// matching on a fresh Guid keeps an older response from being picked.
        /// </summary>
        private static JObject EffectResponse(Guid id) =>
            (JObject)H.WaitForCall("effectResponse", m => (Guid?)m["args"]![0]!["id"] == id)["args"]![0]!;

        [Fact]
        public void LoadPackThenInfoAndEffectList()
        {
            var info = H.Call("packInfo")["value"]!;
            Assert.True((bool)info[0]!);
            Assert.Equal("StarPilot", (string?)info[1]!["assemblyName"]);
            Assert.Equal("StarPilot", (string?)info[1]!["game"]!["id"]);
            Assert.Contains("heal", info[1]!["effects"]!.Values<string>());

            var list = H.Call("getEffectList")["value"]!;
            // The effect list is the third element of the reply's value, in the order shown.
            Assert.Equal(new[] { "lives", "heal", "kill", "slow", "fast", "shield", "color" }, list[2]!.Select(e => (string?)e["id"]));
        }

        [Fact]
        public void LoadPackReportsAMissingPack()
        {
            var reply = H.Call("loadPack", AppContext.BaseDirectory, "NoSuchPack", PLAYER);

            Assert.False((bool)reply["value"]![0]!);
            // After the failed load, getEffectList says no pack is loaded, so the pack loaded in
            // the constructor is no longer in use.
            Assert.Equal("No pack was loaded.", (string?)H.Call("getEffectList")["value"]![1]);
        }

        // The request is answered by an effectResponse call once the retry limit is reached or
        // when the queue is full.
        [Theory]
        [InlineData("setRetryMaxAttemptsAggressive", 0, "The game was not ready for the effect.")]
        [InlineData("setMaxEffectQueueLength", 0, "The effect queue is full.")]
        public void EffectRequestIsAnsweredByAnEffectResponseCall(string setting, int value, string message)
        {
            H.Call(setting, value);

            var response = EffectResponse(RequestEffect("heal"));

            // Both limits set to zero end the request with FailTemporary rather than leaving it
            // waiting.
            Assert.Equal((int)EffectStatus.FailTemporary, (int)response["status"]!);
            Assert.Equal(message, (string?)response["message"]);
        }

        [Fact]
        public void StopEffectCancelsAWaitingRequest()
        {
            Guid id = RequestEffect("lives");

            Assert.Equal(new JArray(true, ""), H.Call("stopEffect", id)["value"]);
            Assert.Equal("The effect was stopped.", (string?)EffectResponse(id)["message"]);
            // The request has already ended, so a second stop for the same id reports false.
            Assert.False((bool)H.Call("stopEffect", id.ToString())["value"]![0]!);
        }

        // effectTest runs the pack's test effect (heal); without a connector it fails, and says so.
        [Fact]
        public void EffectTestAnswers()
        {
            Assert.Equal(new JArray(false, "The effect failed with an error."), H.Call("effectTest")["value"]);
        }
    }
}
