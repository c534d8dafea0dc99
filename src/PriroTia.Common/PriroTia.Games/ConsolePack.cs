using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using ConnectorLib;
using PriroTia.Common;

namespace PriroTia.Games
{
    /// <summary>
    /// A pack for a console game: it knows the game's ROMs and can identify and patch them.
    /// </summary>
    public interface IConsolePack
    {
        ROMTable ROMTable { get; }

        /// <summary>Makes each file ready to play (patched where its ROM entry holds a patch); returns the paths to play.</summary>
        (bool, string[], string) PrepROM(string[] files);

        (bool, string, ROMInfo) IdentifyROM(string[] files);
    }

    /// <summary>
    /// One release of a game (e.g. a region or revision) that a ROM belongs to.
    /// </summary>
    public class ROMSet
    {
        public string Name { get; }

        public ROMSet(string name) => Name = name;
    }

    /// <summary>
    /// A known ROM file: its SHA-1, the set it belongs to and, optionally, the IPS, BPS or xdelta patch it needs.
    /// </summary>
    public class ROMInfo
    {
        public string Name { get; }
        public ROMSet ROMSet { get; }
        public string SHA1 { get; }
        public byte[] Patch { get; }

        public bool ContainsPatch => Patch != null;

        public ROMInfo(string name, ROMSet romSet, string sha1, byte[] patch = null)
        {
            Name = name;
            ROMSet = romSet;
            SHA1 = sha1;
            Patch = patch;
        }
    }

    public class ROMTable
    {
        public List<ROMInfo> Entries { get; }

        public ROMTable(params ROMInfo[] entries) => Entries = entries.ToList();

        public ROMInfo Find(byte[] rom)
        {
            string hash = System.Security.Cryptography.SHA1.HashData(rom).ToHexString();
            return Entries.FirstOrDefault(e => string.Equals(e.SHA1, hash, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Base of console packs; <see cref="Connector"/> is the attached connector as the console's kind.
    /// </summary>
    public abstract class ConsolePack<T> : EffectPack, IConsolePack where T : ConnectorBase
    {
        protected ConsolePack(UserRecord player, Func<PriroTiaBlock, bool> responseHandler, Action<object> statusUpdate)
            : base(player, responseHandler, statusUpdate) { }

        public T Connector => GameConnector as T;

        public virtual ROMTable ROMTable => new ROMTable();

        public (bool, string, ROMInfo) IdentifyROM(string[] files)
        {
            foreach (string file in files)
            {
                ROMInfo entry = ROMTable.Find(File.ReadAllBytes(file));
                if (entry != null) return (true, $"{Path.GetFileName(file)} is {entry.Name}.", entry);
            }
            return (false, "The ROM was not recognised.", null);
        }

        public (bool, string[], string) PrepROM(string[] files)
        {
            var output = new List<string>();
            foreach (string file in files)
            {
                byte[] rom = File.ReadAllBytes(file);
                ROMInfo entry = ROMTable.Find(rom);
                if (entry == null) return (false, null, $"{Path.GetFileName(file)} was not recognised.");
                if (!entry.ContainsPatch)
                {
                    output.Add(file);
                    continue;
                }

                using var stream = new MemoryStream();
                stream.Write(rom);
                string magic = Encoding.ASCII.GetString(entry.Patch, 0, Math.Min(5, entry.Patch.Length));
                var (success, message) = magic.StartsWith("PATCH") ? Patching.IPS(stream, entry.Patch, true)
                    : magic.StartsWith("BPS1") ? Patching.BPS(stream, entry.Patch, true)
                    : Patching.XDELTA(stream, entry.Patch, true);
                if (!success) return (false, null, message);

                string target = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(file)), Path.GetFileNameWithoutExtension(file) + ".patched" + Path.GetExtension(file));
                File.WriteAllBytes(target, stream.ToArray());
                output.Add(target);
            }
            return (true, output.ToArray(), null);
        }
    }

    public abstract class SNESEffectPack : ConsolePack<SNESConnector>
    {
        protected SNESEffectPack(UserRecord player, Func<PriroTiaBlock, bool> responseHandler, Action<object> statusUpdate)
            : base(player, responseHandler, statusUpdate) { }
    }

    public abstract class NESEffectPack<T> : ConsolePack<T> where T : NESConnector
    {
        protected NESEffectPack(UserRecord player, Func<PriroTiaBlock, bool> responseHandler, Action<object> statusUpdate)
            : base(player, responseHandler, statusUpdate) { }
    }

    public abstract class NESEffectPack : NESEffectPack<NESConnector>
    {
        protected NESEffectPack(UserRecord player, Func<PriroTiaBlock, bool> responseHandler, Action<object> statusUpdate)
            : base(player, responseHandler, statusUpdate) { }
    }
}
