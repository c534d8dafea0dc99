/*
 * Ten abstract bases for console packs: Genesis, N64, Game Boy, Game Boy Advance, Wii, Wii U, PS1,
 * PS2, GameCube and Game Gear. Each closes ConsolePack over IPCConnector, so the inherited
 * Connector property is GameConnector cast with "as". It reads null whenever no connector is
 * attached or the attached one is not an IPCConnector. ROM identification, patching and effect
 * scheduling come unchanged from ConsolePack and EffectPack, and each constructor only forwards
 * its arguments.
 */
using System;
using ConnectorLib;
using PriroTia.Common;

namespace PriroTia.Games
{
    // Console pack kinds without a connector class of their own; they reach the console's memory through any IPCConnector.

    public abstract class GenesisEffectPack : ConsolePack<IPCConnector>
    {
        /// <summary>
        /// Forwards the player, response handler and status callback unchanged to ConsolePack,
        /// which hands them on to EffectPack.
        /// </summary>
        protected GenesisEffectPack(UserRecord player, Func<PriroTiaBlock, bool> responseHandler, Action<object> statusUpdate)
            : base(player, responseHandler, statusUpdate) { }
    }

    public abstract class N64EffectPack : ConsolePack<IPCConnector>
    {
        protected N64EffectPack(UserRecord player, Func<PriroTiaBlock, bool> responseHandler, Action<object> statusUpdate)
            : base(player, responseHandler, statusUpdate) { }
    }

    public abstract class GBEffectPack : ConsolePack<IPCConnector>
    {
        protected GBEffectPack(UserRecord player, Func<PriroTiaBlock, bool> responseHandler, Action<object> statusUpdate)
            : base(player, responseHandler, statusUpdate) { }
    }

    public abstract class GBAEffectPack : ConsolePack<IPCConnector>
    {
        protected GBAEffectPack(UserRecord player, Func<PriroTiaBlock, bool> responseHandler, Action<object> statusUpdate)
            : base(player, responseHandler, statusUpdate) { }
    }

    /// <summary>
    /// Like the other bases here, this adds no members, so a concrete pack supplies Game, Effects
    /// and StartEffect itself and may override ROMTable.
    /// </summary>
    public abstract class WiiEffectPack : ConsolePack<IPCConnector>
    {
        protected WiiEffectPack(UserRecord player, Func<PriroTiaBlock, bool> responseHandler, Action<object> statusUpdate)
            : base(player, responseHandler, statusUpdate) { }
    }

    public abstract class WiiUEffectPack : ConsolePack<IPCConnector>
    {
        protected WiiUEffectPack(UserRecord player, Func<PriroTiaBlock, bool> responseHandler, Action<object> statusUpdate)
            : base(player, responseHandler, statusUpdate) { }
    }

    public abstract class PS1EffectPack : ConsolePack<IPCConnector>
    {
        protected PS1EffectPack(UserRecord player, Func<PriroTiaBlock, bool> responseHandler, Action<object> statusUpdate)
            : base(player, responseHandler, statusUpdate) { }
    }

    public abstract class PS2EffectPack : ConsolePack<IPCConnector>
    {
        protected PS2EffectPack(UserRecord player, Func<PriroTiaBlock, bool> responseHandler, Action<object> statusUpdate)
            : base(player, responseHandler, statusUpdate) { }
    }

    public abstract class GCNEffectPack : ConsolePack<IPCConnector>
    {
        protected GCNEffectPack(UserRecord player, Func<PriroTiaBlock, bool> responseHandler, Action<object> statusUpdate)
            : base(player, responseHandler, statusUpdate) { }
    }

    /// <summary>
    /// Packs built on this base have an empty ROMTable unless they override it, so IdentifyROM and
    /// PrepROM reject every file.
    /// </summary>
    public abstract class GameGearEffectPack : ConsolePack<IPCConnector>
    {
        protected GameGearEffectPack(UserRecord player, Func<PriroTiaBlock, bool> responseHandler, Action<object> statusUpdate)
            : base(player, responseHandler, statusUpdate) { }
    }
}
