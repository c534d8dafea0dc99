/*
 * Declares four effect packs. Faulty, an SNES pack with three effects, writes a random byte to a
 * fixed address in StartEffect, builds an AOB address chain, reads a 16-bit value and then
 * responds. FaultyInject, FaultyTcp and FaultyHandler declare no effects and answer every request
 * with Success. The two SimpleTCPPack classes differ in that only FaultyTcp sets a message format,
 * host, port and login prompt, and their login error handlers treat the message differently.
 */
using System;
using System.Collections.Generic;
using ConnectorLib;
using ConnectorLib.Memory;
using PriroTia.Common;
using LoginPromptType = PriroTia.Games.Packs.ISimplePipelinePack.LoginPromptType;

// A pack with one of each fault the analyzers look for; each line says which warning it draws.
namespace PriroTia.Games.Packs.Other                                            // CCPK1000 namespace is not PriroTia.Games.Packs.<ID>
{
    public class Faulty : SNESEffectPack                                        // CCPK1001 class name is not the game ID
    {
        public Faulty(UserRecord player, Func<PriroTiaBlock, bool> responseHandler, Action<object> statusUpdate)
            : base(player, responseHandler, statusUpdate) { }

        /// <summary>
        /// The ID string begins with a digit and differs from the class name.
        /// </summary>
        public override Game Game { get; } = new Game("2Faulty", "Faulty", "SNES", ConnectorType.SNESConnector); // CCPK1007 bad ID

        public override EffectList Effects { get; } = new EffectList(new[]
        {
            new Effect("Fire (30 seconds)", "fire"),                            // CCPK2000, CCPK2001, CCPK2002
            new Effect("Ice", "bad id") { Alignment = (Alignment)Morality.Harmful + Orderliness.Neutral }, // CCPK2003
            new Effect("Hot", "FIRE") { Alignment = (Alignment)Morality.Harmful + Orderliness.Neutral },   // CCPK2004 (with "fire")
        });

        /// <summary>
        /// As an expression-bodied getter, this builds a new, empty table on every read.
        /// </summary>
        public override ROMTable ROMTable => new ROMTable();                    // CCPK1008

        protected override bool IsReady(EffectRequest request) => true;         // CCPK5001

        protected override GameState GetGameState() => GameState.Ready;         // CCPK5004

        public override bool StopEffect(EffectRequest request) => true;         // CCPK5005

        public override bool StopAllEffects() => true;                          // CCPK5007

        private AddressChain<SNESConnector> _lives;

        public override void StartEffect(EffectRequest request)
        {
            // rng.Next(3) returns 0, 1 or 2, so the byte written is one of those.
            var rng = new Random();                                             // CCPK5003
            Connector.Write8(0x7E0010, (byte)rng.Next(3));                      // CCPK4000, CCPK4001
            // Each call stores a new chain in the field, replacing any earlier one.
            _lives = AddressChain<SNESConnector>.AOB(Connector, 0, 16, "AA ?? CC"); // CCPK4100
            // Only the success flag of this read decides the flow: on failure FailTemporary is
            // sent first, and FailPermanent follows in every case.
            if (!Connector.Read16(0x7E0010, out ushort mode))                   // CCPK4001
                Respond(request, EffectStatus.FailTemporary);                   // CCPK7000
            Respond(request, EffectStatus.FailPermanent, "This reason goes on and on and on, far past the hundred characters that a failure reason may have on screen.");  // CCPK7001
        }
    }

    public class FaultyInject : InjectEffectPack                                // CCPK5002, CCPK5006
    {
        /// <summary>
        /// This constructor takes an Action&lt;string&gt; for status updates, where the other packs
        /// take an Action&lt;object&gt;.
        /// </summary>
        public FaultyInject(UserRecord player, Func<PriroTiaBlock, bool> responseHandler, Action<string> statusUpdate)
            : base(player, responseHandler, statusUpdate) { }                   // CCPK1003

        /// <summary>
        /// Game and Effects are expression-bodied, so every read builds a new object.
        /// </summary>
        public override Game Game => new Game("FaultyInject", "Faulty Inject", "PC", ConnectorType.InjectConnector);

        public override EffectList Effects => new EffectList(new Effect[0]);

        public override void StartEffect(EffectRequest request) => Respond(request, EffectStatus.Success);
    }

    public class FaultyTcp : SimpleTCPPack<ConnectorBase>                       // CCPK1004, CCPK1005
    {
        public FaultyTcp(UserRecord player, Func<PriroTiaBlock, bool> responseHandler, Action<object> statusUpdate)
            : base(player, responseHandler, statusUpdate) { }

        public override Game Game => new Game("FaultyTcp", "Faulty TCP", "PC", ConnectorType.SimpleTCPServerConnector);

        public override EffectList Effects => new EffectList(new Effect[0]);

        public override void StartEffect(EffectRequest request) => Respond(request, EffectStatus.Success);

        public override string MessageFormat => "text";                        // CCPK8000

        public override LoginPromptType LoginPrompt => LoginPromptType.Host | LoginPromptType.Port;

        public override string Host => "127.0.0.1";

        public override ushort Port => 43384;

        /// <summary>
        /// The login error message is passed through unchanged.
        /// </summary>
        public override Func<string, string> LoginErrorHandler => message => message;
    }

    public class FaultyHandler : SimpleTCPPack<ConnectorBase>                   // CCPK1006
    {
        public FaultyHandler(UserRecord player, Func<PriroTiaBlock, bool> responseHandler, Action<object> statusUpdate)
            : base(player, responseHandler, statusUpdate) { }

        public override Game Game => new Game("FaultyHandler", "Faulty Handler", "PC", ConnectorType.SimpleTCPServerConnector);

        public override EffectList Effects => new EffectList(new Effect[0]);

        public override void StartEffect(EffectRequest request) => Respond(request, EffectStatus.Success);

        /// <summary>
        /// Unlike FaultyTcp's handler, this one adds a prefix, so "refused" becomes "Login failed:
        /// refused".
        /// </summary>
        public override Func<string, string> LoginErrorHandler => message => "Login failed: " + message;
    }
}
