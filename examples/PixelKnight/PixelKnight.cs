/*
 * Defines an NES effect pack with two effects that change bytes in the console's memory through
 * the pack's connector. GetGameState maps the byte at ADDR_MODE to a game state, and IsReady also
 * requires the health byte to be above zero. StartEffect picks an effect by its code and hands
 * TryEffect a check that reads the current byte into a shared local, plus an action that writes
 * back a value derived from it. Unknown codes get a permanent failure.
 */
using System;
using ConnectorLib;
using PriroTia.Common;

namespace PriroTia.Games.Packs.PixelKnight
{
    /// <summary>
    /// Sample pack for "Pixel Knight", a made-up NES platformer played from an EverDrive N8 Pro.
    /// Its state lives in the console's RAM at the addresses below.
    /// </summary>
    public class PixelKnight : NESEffectPack
    {
        /// <summary>
        /// Any mode value outside 0 to 2 makes GetGameState report Error.
        /// </summary>
        private const ulong ADDR_MODE = 0x0010;     // 0 title, 1 playing, 2 paused
        private const ulong ADDR_LIVES = 0x0020;
        private const ulong ADDR_HEALTH = 0x0021;

        /// <summary>
        /// Extra Life refuses once lives reach this cap. At 8 the check passes and 9 is written; at
        /// 9 the check fails, so the written value never goes above 9.
        /// </summary>
        private const byte MAX_LIVES = 9;

        public PixelKnight(UserRecord player, Func<PriroTiaBlock, bool> responseHandler, Action<object> statusUpdate)
            : base(player, responseHandler, statusUpdate) { }

        public override Game Game { get; } = new Game("PixelKnight", "Pixel Knight", "NES", ConnectorType.NESConnector);

        public override EffectList Effects { get; } = new EffectList(new[]
        {
            new Effect("Extra Life", "life") { Alignment = (Alignment)Morality.Helpful + Orderliness.Neutral, Price = 50 },
            new Effect("Hurt Knight", "hurt") { Alignment = (Alignment)Morality.Harmful + Orderliness.Neutral, Price = 20 }
        });

        public override string TestEffectID => "life";

        protected override GameState GetGameState()
        {
            // The null check comes first, so Read8 is never called without a connector. A missing
            // connector or a failed read gives Unknown.
            if (Connector == null || !Connector.Read8(ADDR_MODE, out byte mode)) return GameState.Unknown;
            return mode switch
            {
                0 => GameState.Menu,
                1 => GameState.Ready,
                2 => GameState.Paused,
                _ => GameState.Error
            };
        }

        /// <summary>
        /// Thanks to the &amp;&amp; order, health is read only when the mode byte already says
        /// playing, and a health of zero makes the request not ready.
        /// </summary>
        protected override bool IsReady(EffectRequest request) =>
            GetGameState() == GameState.Ready && Connector.Read8(ADDR_HEALTH, out byte health) && health > 0;

        public override void StartEffect(EffectRequest request)
        {
            // The check's Read8 fills this through out, and the action lambda captures the same
            // variable, so each write is based on the value the check just read.
            byte value = 0;
            switch (request.Code)
            {
                case "life":
                    TryEffect(request,
                        () => Connector.Read8(ADDR_LIVES, out value) && value < MAX_LIVES,
                        () => Connector.Write8(ADDR_LIVES, (byte)(value + 1)));
                    break;
                // Hurt refuses at health 1 or 0, so it never writes zero health; at 3 it writes 2.
                case "hurt":
                    TryEffect(request,
                        () => Connector.Read8(ADDR_HEALTH, out value) && value > 1,
                        () => Connector.Write8(ADDR_HEALTH, (byte)(value - 1)));
                    break;
                default:
                    Respond(request, EffectStatus.FailPermanent, "Unknown effect.");
                    break;
            }
        }
    }
}
