/*
 * Wraps ReadBytes, WriteBytes and Freeze with byte, ushort and uint overloads so packs work with
 * sized values instead of byte arrays. Multi-byte values go through BitConverter, which uses the
 * machine's byte order; on a little-endian machine Write16 of 0x1234 sends the bytes 34 12. Each
 * read returns the connector's success flag and gives 0 when it fails.
 */
using System;

namespace ConnectorLib
{
    /// <summary>
    /// The sized memory calls packs make; values are little-endian.
    /// </summary>
    public static class ConnectorExtensions
    {
        public static bool Read8(this ConnectorBase connector, ulong address, out byte value)
        {
            bool success = connector.ReadBytes(address, 1, out byte[] data);
            value = success ? data[0] : default;
            return success;
        }

        public static bool Read16(this ConnectorBase connector, ulong address, out ushort value)
        {
            bool success = connector.ReadBytes(address, 2, out byte[] data);
            // ToUInt16 reads the first two bytes of the reply, so bytes 34 12 give 0x1234 on a
            // little-endian machine.
            value = success ? BitConverter.ToUInt16(data) : default;
            return success;
        }

        public static bool Read32(this ConnectorBase connector, ulong address, out uint value)
        {
            bool success = connector.ReadBytes(address, 4, out byte[] data);
            value = success ? BitConverter.ToUInt32(data) : default;
            return success;
        }

        public static bool Write8(this ConnectorBase connector, ulong address, byte value) => connector.WriteBytes(address, new[] { value });

        public static bool Write16(this ConnectorBase connector, ulong address, ushort value) => connector.WriteBytes(address, BitConverter.GetBytes(value));

        public static bool Write32(this ConnectorBase connector, ulong address, uint value) => connector.WriteBytes(address, BitConverter.GetBytes(value));

        public static bool Freeze8(this ConnectorBase connector, ulong address, byte value) => connector.Freeze(address, new[] { value });

        /// <summary>
        /// The byte array given to Freeze is kept and written again on every timer tick until
        /// Unfreeze.
        /// </summary>
        public static bool Freeze16(this ConnectorBase connector, ulong address, ushort value) => connector.Freeze(address, BitConverter.GetBytes(value));

        public static bool Freeze32(this ConnectorBase connector, ulong address, uint value) => connector.Freeze(address, BitConverter.GetBytes(value));
    }
}
