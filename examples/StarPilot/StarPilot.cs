/*
 * Defines an SNES effect pack with instant, timed, repeating and bid-war effects, all acting on
 * bytes in work RAM through the connector. GetGameState turns the mode byte into a game state, and
 * IsReady also requires nonzero health. StartEffect routes each effect code to TryEffect,
 * StartTimed, RepeatAction or BidWar, passing lambdas that share one local byte, which the read in
 * each check fills. StopAllEffects restores normal speed after the base class stops running
 * effects, and the ROM table lists two ROM versions.
 */
using System;
using System.Collections.Generic;
using ConnectorLib;
using PriroTia.Common;

namespace PriroTia.Games.Packs.StarPilot
{
    /// <summary>
    /// Sample pack for "Star Pilot", a made-up SNES shooter. Its state lives in work RAM at the addresses below;
    /// StarPilot.sfc beside this file is a 512-byte stand-in ROM that the ROM table knows (v1.0, patched to v1.1).
    /// </summary>
    public class StarPilot : SNESEffectPack
    {
        private const ulong ADDR_MODE = 0x7E0010;     // 0 title, 1 playing, 2 paused, 3 cutscene
        private const ulong ADDR_LIVES = 0x7E0020;
        private const ulong ADDR_HEALTH = 0x7E0021;
        private const ulong ADDR_SPEED = 0x7E0022;
        /// <summary>
        /// The shield effect writes 90 here each time RepeatAction runs its action.
        /// </summary>
        private const ulong ADDR_SHIELD = 0x7E0023;   // frames of invincibility left
        private const ulong ADDR_COLOR = 0x7E0024;

        /// <summary>
        /// Heal writes this value outright instead of adding to health, and it refuses when health
        /// is already at or above it.
        /// </summary>
        private const byte MAX_HEALTH = 16;
        /// <summary>
        /// Slow and Fast start only from this speed. Their end action and StopAllEffects both write
        /// it back.
        /// </summary>
        private const byte NORMAL_SPEED = 4;
        /// <summary>
        /// Extra Lives adds the requested quantity only if the sum stays at or below this cap. With
        /// 95 lives, a quantity of 4 passes and 5 is refused.
        /// </summary>
        private const byte MAX_LIVES = 99;

        private static readonly byte[] PATCH_V11 = { 0x50, 0x41, 0x54, 0x43, 0x48, 0x00, 0x01, 0xD5, 0x00, 0x01, 0x31, 0x45, 0x4F, 0x46 };

        public StarPilot(UserRecord player, Func<PriroTiaBlock, bool> responseHandler, Action<object> statusUpdate)
            : base(player, responseHandler, statusUpdate) { }

        public override Game Game { get; } = new Game("StarPilot", "Star Pilot", "SNES", ConnectorType.SNESConnector);

        public override EffectList Effects { get; } = new EffectList(new[]
        {
            new Effect("Extra Lives", "lives")
            {
                Alignment = (Alignment)Morality.Helpful + Orderliness.Neutral,
                Price = 50, Quantity = new Quantity(1, 9), Category = new[] { "Player" },
                Description = "Adds lives to the ship."
            },
            new Effect("Heal", "heal")
            {
                Alignment = (Alignment)Morality.Helpful + Orderliness.Neutral,
                Price = 25, Category = new[] { "Player" }, ViewerCooldown = 10
            },
            new Effect("Destroy Ship", "kill")
            {
                Alignment = (Alignment)Morality.VeryHarmful + Orderliness.Chaotic,
                Price = 500, Category = new[] { "Player" }, QueueMax = 3, SessionCooldown = 120, NoPooling = true
            },
            new Effect("Slow Ship", "slow", duration: 30)
            {
                Alignment = (Alignment)Morality.Harmful + Orderliness.Neutral,
                Price = 100, Category = new[] { "Speed" }, ScaleGroups = new[] { "speed" },
                ScaleFactor = 1.5, ScaleDecayTime = 60
            },
            new Effect("Fast Ship", "fast", duration: 30)
            {
                Alignment = (Alignment)Morality.Neutral + Orderliness.Chaotic,
                Price = 100, Category = new[] { "Speed" }, ScaleGroups = new[] { "speed" },
                ScaleFactor = 1.5, ScaleDecayTime = 60, IsDurationEditable = false
            },
            new Effect("Shield", "shield", duration: 15)
            {
                Alignment = (Alignment)Morality.Helpful + Orderliness.Controlled,
                Price = 150, Category = new[] { "Player" }
            },
            new Effect("Ship Color", "color")
            {
                Alignment = (Alignment)Morality.Neutral + Orderliness.Neutral,
                Price = 10, Group = new[] { "Bid Wars" },
                Parameters = new Dictionary<string, object> { ["options"] = new[] { "red", "blue", "green" } }
            }
        });

        /// <summary>
        /// The int cast stores health as an int rather than a byte, while color starts with no
        /// value.
        /// </summary>
        public override IEnumerable<KeyValuePair<string, object>> MetadataDefaults => new Dictionary<string, object>
        {
            ["lives"] = 3,
            ["health"] = (int)MAX_HEALTH,
            ["color"] = null
        };

        public override string TestEffectID => "heal";

        private static readonly ROMSet V10 = new ROMSet("Star Pilot v1.0");
        private static readonly ROMSet V11 = new ROMSet("Star Pilot v1.1");

        /// <summary>
        /// Two ROMInfo entries; only the v1.0 entry is given PATCH_V11.
        /// </summary>
        public override ROMTable ROMTable { get; } = new ROMTable(
            new ROMInfo("Star Pilot v1.0", V10, "c9d953d9479161dd05473b0ab600a5ddf6463bbe", PATCH_V11),
            new ROMInfo("Star Pilot v1.1", V11, "4408e17c7bb6176f091c207d68542a947a5f4d07"));

        protected override GameState GetGameState()
        {
            if (Connector == null || !Connector.Read8(ADDR_MODE, out byte mode)) return GameState.Unknown;
            return mode switch
            {
                0 => GameState.Menu,
                1 => GameState.Ready,
                2 => GameState.Paused,
                3 => GameState.Cutscene,
                _ => GameState.Error
            };
        }

        protected override bool IsReady(EffectRequest request) =>
            GetGameState() == GameState.Ready && Connector.Read8(ADDR_HEALTH, out byte health) && health > 0;

        /// <summary>Ends every running effect and puts the ship back to normal speed.</summary>
        public override bool StopAllEffects()
        {
            // The base result is kept and the speed reset is still attempted even if the base stop
            // failed. With no connector, ?? true counts the reset as done.
            bool success = base.StopAllEffects();
            return (Connector?.Write8(ADDR_SPEED, NORMAL_SPEED) ?? true) && success;
        }

        public override void StartEffect(EffectRequest request)
        {
            byte value = 0;
            switch (request.Code)
            {
                case "lives":
                    // value + request.Quantity is computed as an int, so the cap check sees the
                    // true sum, and the byte cast in the action only ever gets values up to 99.
                    TryEffect(request,
                        () => Connector.Read8(ADDR_LIVES, out value) && value + request.Quantity <= MAX_LIVES,
                        () => Connector.Write8(ADDR_LIVES, (byte)(value + request.Quantity)));
                    break;
                case "heal":
                    TryEffect(request,
                        () => Connector.Read8(ADDR_HEALTH, out value) && value < MAX_HEALTH,
                        () => Connector.Write8(ADDR_HEALTH, MAX_HEALTH));
                    break;
                case "kill":
                    // Kill has no precondition. Writing zero health also makes IsReady false for
                    // later requests until health changes.
                    TryEffect(request, () => true, () => Connector.Write8(ADDR_HEALTH, 0));
                    break;
                case "slow":
                case "fast":
                    // Slow writes 2 and Fast writes 8, half and double NORMAL_SPEED.
                    byte speed = request.Code == "slow" ? (byte)2 : (byte)8;
                    // The start check requires normal speed, so while either speed effect has
                    // changed the speed, a new slow or fast request fails its check.
                    StartTimed(request,
                        () => Connector.Read8(ADDR_SPEED, out value) && value == NORMAL_SPEED,
                        () => Connector.Write8(ADDR_SPEED, speed),
                        () => Connector.Write8(ADDR_SPEED, NORMAL_SPEED));
                    break;
                case "shield":
                    // The check never fails, and each run sets the shield byte to 90 again; 1 is
                    // passed as the final argument.
                    RepeatAction(request,
                        () => true,
                        () => Connector.Write8(ADDR_SHIELD, 90),
                        1);
                    break;
                case "color":
                    // Each name in the color effect's options parameter needs a matching key here;
                    // the actions write 1, 2 or 3 to ADDR_COLOR.
                    BidWar(request, new Dictionary<string, Func<bool>>
                    {
                        ["red"] = () => Connector.Write8(ADDR_COLOR, 1),
                        ["blue"] = () => Connector.Write8(ADDR_COLOR, 2),
                        ["green"] = () => Connector.Write8(ADDR_COLOR, 3)
                    });
                    break;
                default:
                    Respond(request, EffectStatus.FailPermanent, "Unknown effect.");
                    break;
            }
        }
    }
}
