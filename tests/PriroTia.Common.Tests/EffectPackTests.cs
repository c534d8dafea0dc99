/*
 * Drives the StarPilot sample pack through its effect paths: immediate effects, retries, queue
 * limits and flushing, timed effects, stopping and bid wars. The pack talks to a fake SNES whose
 * cartridge link answers JSON read and write requests from a byte array, so each test sets game
 * state by writing bytes and checks effects by reading them back. Every response the pack emits
 * lands in a blocking collection, and Next takes them in order with a five-second timeout. xUnit
 * builds a fresh instance for each test, so each one starts from the RAM set in the constructor.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ConnectorLib;
using Newtonsoft.Json.Linq;
using PriroTia.Common;
using PriroTia.Games;
using PriroTia.Games.Packs.StarPilot;
using Xunit;

namespace PriroTia.Common.Tests
{
    /// <summary>
    /// The effect runtime of EffectPack, driven through the sample pack on an SNES whose work RAM is an array.
    /// </summary>
    public class EffectPackTests
    {
        /// <summary>An SNES whose work RAM (from 0x7E0000) is a byte array, reached through the cartridge message link.</summary>
        private class RamConnector : SNESConnector
        {
            /// <summary>
            /// This is the same array the link reads and writes, exposed so tests can set and
            /// inspect game memory directly.
            /// </summary>
            public readonly byte[] Ram;
            public RamConnector() : this(new byte[0x100]) { }
            /// <summary>
            /// The private constructor hands one array both to the base connector's link and to
            /// Ram.
            /// </summary>
            private RamConnector(byte[] ram) : base(new RamLink(ram)) => Ram = ram;
        }

        private class RamLink : CartridgeLink
        {
            private readonly byte[] _ram;
            public RamLink(byte[] ram) => _ram = ram;
            public override bool Open(out string message) { message = string.Empty; return true; }
            public override void Close() { }
            /// <summary>
            /// Maps the request's first argument, an SNES address, to an array offset by
            /// subtracting 0x7E0000, so 0x7E0020 becomes 0x20. A Write copies the base64 data
            /// there. Every reply reports ok and returns the bytes starting at that offset, as many
            /// as the second argument asks for, or none when that argument is absent.
            /// </summary>
            public override string Exchange(string request)
            {
                JObject r = JObject.Parse(request);
                int offset = (int)((ulong)r["args"][0] - 0x7E0000);
                if ((string)r["op"] == "Write") Convert.FromBase64String((string)r["data"]).CopyTo(_ram, offset);
                return new JObject { ["ok"] = true, ["data"] = Convert.ToBase64String(_ram.AsSpan(offset, (int?)r["args"].ElementAtOrDefault(1) ?? 0).ToArray()) }.ToString();
            }
        }

        /// <summary>
        /// Filled from the pack's response callback and drained by Next or by
        /// GetConsumingEnumerable.
        /// </summary>
        private readonly BlockingCollection<EffectResponse> _responses = new BlockingCollection<EffectResponse>();
        private readonly RamConnector _ram = new RamConnector();
        private readonly StarPilot _pack;

        public EffectPackTests()
        {
            // The callback keeps only EffectResponse blocks and returns true for every block.
            _pack = new StarPilot(null, b => { if (b is EffectResponse r) _responses.Add(r); return true; }, null)
            {
                // Both retry interval settings are kept small so that retries arrive well inside
                // Next's five-second wait.
                RetryInterval = new RetryInterval(0.01, 0.02),
                RetryIntervalAggressive = new RetryInterval(0.01, 0.02)
            };
            _ram.Ram[0x10] = 1;     // playing
            _ram.Ram[0x20] = 3;     // lives
            _ram.Ram[0x21] = 16;    // full health
            _ram.Ram[0x22] = 4;     // normal speed
            _ram.Connect();
            _pack.GameConnector = _ram;
        }

        /// <summary>
        /// Throws instead of blocking forever when the pack sends nothing, which turns a missing
        /// response into a failure.
        /// </summary>
        private EffectResponse Next() => _responses.TryTake(out var r, 5000) ? r : throw new TimeoutException();

        /// <summary>
        /// Returns the request so that callers can match response IDs against it.
        /// </summary>
        private EffectRequest Request(string code, uint quantity = 1)
        {
            var request = new EffectRequest(code) { Quantity = quantity };
            _pack.ProcessRequest(request);
            return request;
        }

        [Fact]
        public void ConnectedPackIsReadyAndAppliesEffect()
        {
            Assert.Equal(PackState.Ready, _pack.PackState);
            Assert.Equal(GameState.Ready, _pack.GameState);

            var request = Request("lives", 5);

            var response = Next();
            Assert.Equal((request.ID, EffectStatus.Success), (response.ID, response.Status));
            // Three starting lives plus the quantity of 5 give 8.
            Assert.Equal(8, _ram.Ram[0x20]);
        }

        [Theory]
        [InlineData(1, 16, 2u, "The effect could not be applied now.")]    // heal at full health: temporary failure, normal limits
        [InlineData(0, 8, 3u, "The game was not ready for the effect.")]   // title screen: not ready, aggressive limits
        public void TemporaryFailureIsRetriedUntilAttemptsRunOut(byte mode, byte health, uint attempts, string message)
        {
            _ram.Ram[0x10] = mode;
            _ram.Ram[0x21] = health;
            // With these limits, healing at full health yields 2 Retry responses and the title
            // screen yields 3 before the final FailTemporary, matching the attempts column.
            _pack.RetryMaxAttempts = 2;
            _pack.RetryMaxAttemptsAggressive = 3;

            Request("heal");

            for (int i = 0; i < attempts; i++) Assert.Equal(EffectStatus.Retry, Next().Status);
            var last = Next();
            Assert.Equal((EffectStatus.FailTemporary, message), (last.Status, last.Message));
        }

        [Fact]
        public void RetrySucceedsOnceTheGameAllowsIt()
        {
            _ram.Ram[0x10] = 2;     // paused
            Request("heal");
            // Health is lowered only after the request is queued, so the heal can succeed once the
            // game is unpaused.
            _ram.Ram[0x21] = 5;
            Assert.Equal(EffectStatus.Retry, Next().Status);

            _ram.Ram[0x10] = 1;
            EffectResponse response;
            // Skips any Retry responses sent while the game was paused, then expects the heal to
            // succeed and restore health to 16.
            while ((response = Next()).Status == EffectStatus.Retry) { }
            Assert.Equal(EffectStatus.Success, response.Status);
            Assert.Equal(16, _ram.Ram[0x21]);
        }

        [Fact]
        public async Task QueueLimitRejectsAndFlushEmptiesQueue()
        {
            _ram.Ram[0x10] = 0;     // requests wait while the game is on its title screen
            _pack.EffectScheduler.SetQueueLimit("lives", IdentifierType.Code, 1);

            var first = Request("lives");
            var second = Request("lives");
            // Retry responses for the waiting first request are skipped; the first other response
            // belongs to the second request, which is rejected because the lives code may have
            // only one queued request.
            var rejected = _responses.GetConsumingEnumerable().First(r => r.Status != EffectStatus.Retry);
            Assert.Equal((second.ID, EffectStatus.FailTemporary, "The effect queue is full."), (rejected.ID, rejected.Status, rejected.Message));

            await _pack.FlushQueue();
            var flushed = _responses.GetConsumingEnumerable().First(r => r.Status != EffectStatus.Retry);
            Assert.Equal((first.ID, EffectStatus.FailTemporary, "The effect queue was flushed."), (flushed.ID, flushed.Status, flushed.Message));
            // Lives still at 3 shows that the flushed request was never applied.
            Assert.Equal(0, _pack.EffectScheduler.Count);
            Assert.Equal(3, _ram.Ram[0x20]);
        }

        [Fact]
        public async Task StoppedTimedEffectIsUndone()
        {
            var request = Request("slow");
            var started = Next();
            // The 30000 remaining matches the 30-second slow duration, and speed drops from 4 to 2
            // while the effect runs.
            Assert.Equal((EffectStatus.Success, 30000L), (started.Status, started.TimeRemaining));
            Assert.Equal(2, _ram.Ram[0x22]);

            Assert.True(await _pack.StopEffect(request.ID));
            Assert.Equal(EffectStatus.Finished, Next().Status);
            Assert.Equal(4, _ram.Ram[0x22]);
            // A second stop returns false because the effect has already ended.
            Assert.False(await _pack.StopEffect(request.ID));
        }

        [Fact]
        public void StopAllEffectsEndsRepeatingAndTimedEffects()
        {
            Request("shield");
            Assert.Equal(EffectStatus.Success, Next().Status);
            Request("fast");
            Assert.Equal(EffectStatus.Success, Next().Status);
            // Shield has set 0x23 to 90 and fast has set the speed byte to 8.
            Assert.Equal((90, 8), (_ram.Ram[0x23], _ram.Ram[0x22]));

            Assert.True(_pack.StopAllEffects());
            // StopAllEffects ends both effects with one Finished response each and restores the
            // speed byte to 4.
            Assert.Equal(new[] { EffectStatus.Finished, EffectStatus.Finished }, new[] { Next().Status, Next().Status });
            Assert.Equal(4, _ram.Ram[0x22]);
        }

        [Fact]
        public void BidWarAppliesOnlyTheLeadingOption()
        {
            _pack.ProcessRequest(new EffectRequest("color") { Quantity = 5, Parameters = "red" });
            Assert.Equal(EffectStatus.Success, Next().Status);
            _pack.ProcessRequest(new EffectRequest("color") { Quantity = 3, Parameters = "blue" });
            Assert.Equal(EffectStatus.FailBidWar, Next().Status);
            // The byte at 0x24 keeps the value written for red, because the smaller blue bid is
            // refused with FailBidWar.
            Assert.Equal(1, _ram.Ram[0x24]);
        }
    }
}
