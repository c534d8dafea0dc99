using System;
using System.Linq;

namespace ConnectorLib.Memory
{
    /// <summary>
    /// A way to find an address in a connector's memory.
    /// </summary>
    public abstract class AddressChain<T> where T : ConnectorBase
    {
        public T Connector { get; }

        protected AddressChain(T connector) => Connector = connector;

        public abstract bool TryGetAddress(out ulong address);

        /// <summary>
        /// Finds the first match of a byte pattern such as "A9 ?? 8D" in [start, start + length). Every
        /// lookup scans again; keep the result of <see cref="Cache"/> instead.
        /// </summary>
        public static AOBAddressChain<T> AOB(T connector, ulong start, int length, string pattern) => new AOBAddressChain<T>(connector, start, length, pattern);

        /// <summary>
        /// Remembers the first address found.
        /// </summary>
        public CachedAddressChain<T> Cache() => new CachedAddressChain<T>(this);
    }

    public class AOBAddressChain<T> : AddressChain<T> where T : ConnectorBase
    {
        private readonly ulong _start;
        private readonly int _length;
        private readonly byte?[] _pattern;

        public AOBAddressChain(T connector, ulong start, int length, string pattern) : base(connector)
        {
            _start = start;
            _length = length;
            _pattern = pattern.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(b => b.StartsWith("?") ? (byte?)null : Convert.ToByte(b, 16)).ToArray();
        }

        public override bool TryGetAddress(out ulong address)
        {
            address = 0;
            if (!Connector.ReadBytes(_start, _length, out byte[] memory)) return false;

            for (int i = 0; i <= memory.Length - _pattern.Length; i++)
            {
                int j = 0;
                while (j < _pattern.Length && (_pattern[j] == null || _pattern[j] == memory[i + j])) j++;
                if (j < _pattern.Length) continue;

                address = _start + (ulong)i;
                return true;
            }
            return false;
        }
    }

    public class CachedAddressChain<T> : AddressChain<T> where T : ConnectorBase
    {
        private readonly AddressChain<T> _chain;
        private ulong? _address;

        public CachedAddressChain(AddressChain<T> chain) : base(chain.Connector) => _chain = chain;

        public override bool TryGetAddress(out ulong address)
        {
            if (_address == null && _chain.TryGetAddress(out ulong found)) _address = found;
            address = _address ?? 0;
            return _address != null;
        }
    }
}
