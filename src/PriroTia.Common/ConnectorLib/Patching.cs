/*
 * Rebuilds a patched file from a source held in a stream and a patch in one of three formats. Each
 * format method reads the whole stream into an array with ReadSource, builds the result in new
 * memory, and calls WriteTarget only after decoding and any checksum test have passed, so a
 * returned failure leaves the stream's contents as they were. BPS checks itself with the CRC-32
 * helper and xdelta with the Adler-32 helper, each only when useChecksum is set. xdelta decodes
 * its instructions through the static CODE_TABLE, built once, and an AddressCache that is created
 * fresh for each window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using SharpCompress.Compressors.Xz;

namespace ConnectorLib
{
    /// <summary>
    /// Applies IPS, BPS and xdelta (VCDIFF) patches. The stream holds the source and arrives positioned at
    /// its end; on success it holds the patched file instead.
    /// </summary>
    public static class Patching
    {
        /// <param name="useChecksum">Ignored: IPS has no checksums.</param>
        public static (bool, string) IPS(Stream stream, byte[] patch, bool useChecksum)
        {
            // Eight bytes is the smallest well-formed patch: the five-byte header followed by the
            // three-byte EOF marker.
            if (patch.Length < 8 || Encoding.ASCII.GetString(patch, 0, 5) != "PATCH") return (false, "The file was not an IPS patch.");

            // The target starts as a copy of the source, and each record overwrites part of it or
            // extends it.
            List<byte> target = new List<byte>(ReadSource(stream));
            int p = 5;
            while (true)
            {
                // Every record needs at least its three-byte offset, so running out of bytes
                // before the EOF marker is an error.
                if (p + 3 > patch.Length) return (false, "The IPS patch ended without an EOF marker.");
                // The offset is big-endian 24-bit; for example, bytes 01 02 03 give 0x010203,
                // which is 66051.
                int offset = (patch[p] << 16) | (patch[p + 1] << 8) | patch[p + 2];
                p += 3;
                if (offset == 0x454F46) break; // "EOF"

                // A size of zero marks an RLE record, which is followed by a 16-bit count and one
                // value byte.
                int size = (patch[p] << 8) | patch[p + 1];
                p += 2;
                bool rle = size == 0;
                if (rle)
                {
                    size = (patch[p] << 8) | patch[p + 1];
                    p += 2;
                }
                // A write past the current end first grows the target with zero bytes; for
                // example, a 10-byte target with a record at offset 12 of size 4 gains 6 zeros to
                // reach 16.
                if (target.Count < offset + size) target.AddRange(new byte[offset + size - target.Count]);
                for (int i = 0; i < size; i++) target[offset + i] = rle ? patch[p] : patch[p + i];
                // An RLE record carries a single value byte, and a normal record carries size
                // bytes.
                p += rle ? 1 : size;
            }

            // Optional extension: three more bytes give the length to truncate the result to.
            if (p + 3 <= patch.Length)
            {
                int length = (patch[p] << 16) | (patch[p + 1] << 8) | patch[p + 2];
                // This can only shrink the result; a length at or above the current size leaves it
                // unchanged.
                if (length < target.Count) target.RemoveRange(length, target.Count - length);
            }

            WriteTarget(stream, target.ToArray());
            return (true, string.Empty);
        }

        public static (bool, string) BPS(Stream stream, byte[] patch, bool useChecksum)
        {
            // Sixteen bytes covers the four-byte header and the 12-byte footer of three CRC-32
            // values.
            if (patch.Length < 16 || Encoding.ASCII.GetString(patch, 0, 4) != "BPS1") return (false, "The file was not a BPS patch.");

            byte[] source = ReadSource(stream);
            // end is where the footer starts: the source CRC is at end, the target CRC at end + 4
            // and the patch's own CRC at end + 8.
            int end = patch.Length - 12;
            if (useChecksum)
            {
                // The patch CRC covers every byte except its own last four.
                if (Crc32(patch, 0, patch.Length - 4) != BitConverter.ToUInt32(patch, end + 8)) return (false, "The BPS patch failed its own checksum.");
                if (Crc32(source, 0, source.Length) != BitConverter.ToUInt32(patch, end)) return (false, "The source file did not match the BPS patch's source checksum.");
            }

            int p = 4;
            // Decodes a BPS variable-length number: seven bits per byte, lowest group first, with
            // the high bit set on the last byte. Adding shift after each non-final byte gives
            // every value a single encoding. For example, 0x05 0x81 gives 5, then 5 + 128 = 133,
            // then 133 + 1 × 128 = 261.
            ulong Number()
            {
                ulong data = 0, shift = 1;
                while (true)
                {
                    byte x = patch[p++];
                    data += (ulong)(x & 0x7F) * shift;
                    if ((x & 0x80) != 0) return data;
                    shift <<= 7;
                    data += shift;
                }
            }

            ulong sourceSize = Number();
            // The target is allocated at its declared size up front, and the actions fill it in
            // place.
            byte[] target = new byte[Number()];
            int metadata = (int)Number();
            // Metadata is skipped unread.
            p += metadata;
            // The source size is compared even when useChecksum is false.
            if (sourceSize != (ulong)source.Length) return (false, $"The source file was {source.Length} bytes; the BPS patch expects {sourceSize}.");

            int outputOffset = 0, sourceOffset = 0, targetOffset = 0;
            // Actions run until the footer begins.
            while (p < end)
            {
                ulong data = Number();
                // The low two bits pick the action and the rest hold the length minus one; for
                // example, data 9 (binary 1001) is action 1, TargetRead, with length 3.
                int length = (int)(data >> 2) + 1;
                switch (data & 3)
                {
                    case 0: // SourceRead
                        // SourceRead takes bytes from the source at the same offset as the output
                        // position.
                        Array.Copy(source, outputOffset, target, outputOffset, length);
                        outputOffset += length;
                        break;
                    case 1: // TargetRead
                        Array.Copy(patch, p, target, outputOffset, length);
                        p += length;
                        outputOffset += length;
                        break;
                    case 2: // SourceCopy
                        // sourceOffset and targetOffset persist across actions and move by signed
                        // relative offsets, so each copy starts relative to where the previous one
                        // of its kind ended.
                        sourceOffset += RelativeOffset(Number());
                        Array.Copy(source, sourceOffset, target, outputOffset, length);
                        sourceOffset += length;
                        outputOffset += length;
                        break;
                    default: // TargetCopy, byte by byte as it may overlap the output
                        targetOffset += RelativeOffset(Number());
                        while (length-- > 0) target[outputOffset++] = target[targetOffset++];
                        break;
                }
            }

            // The target CRC can only be compared once the whole output is built.
            if (useChecksum && Crc32(target, 0, target.Length) != BitConverter.ToUInt32(patch, end + 4)) return (false, "The patched file did not match the BPS patch's target checksum.");

            WriteTarget(stream, target);
            return (true, string.Empty);
        }

        /// <summary>
        /// VCDIFF (RFC 3284) as xdelta3 writes it: its application header is skipped and, when useChecksum,
        /// each window's Adler-32 is checked. Of the secondary compressors only LZMA is read.
        /// </summary>
        public static (bool, string) XDELTA(Stream stream, byte[] patch, bool useChecksum)
        {
            // Checks the VCDIFF magic bytes and a version byte of zero.
            if (patch.Length < 5 || patch[0] != 0xD6 || patch[1] != 0xC3 || patch[2] != 0xC4 || patch[3] != 0) return (false, "The file was not an xdelta (VCDIFF) patch.");
            // Bit 0x02 of the header indicator announces an application-defined code table.
            if ((patch[4] & 0x02) != 0) return (false, "The xdelta patch uses its own code table, which is not supported.");

            byte[] source = ReadSource(stream);
            MemoryStream target = new MemoryStream();
            int p = 5;
            // When bit 0x01 is set, a byte naming the secondary compressor follows; 0 means none
            // and 2 is the only compressor accepted.
            byte secondary = (patch[4] & 0x01) != 0 ? patch[p++] : (byte)0;
            if (secondary is not 0 and not 2) return (false, "The xdelta patch uses DJW or FGK secondary compression, which is not supported; create it with xdelta3 -S lzma or -S none.");
            // Decodes a VCDIFF integer: seven bits per byte, most significant group first, with
            // the high bit set on every byte but the last. For example, 0x81 0x00 gives 128. It
            // advances the position passed by reference, so the same decoder walks p, at and a.
            int Number(ref int at)
            {
                int value = 0;
                byte b;
                do
                {
                    b = patch[at++];
                    value = (value << 7) | (b & 0x7F);
                }
                while ((b & 0x80) != 0);
                return value;
            }

            // Bit 0x04 marks an application header, given as a length followed by that many bytes.
            if ((patch[4] & 0x04) != 0)
            {
                int header = Number(ref p); // xdelta3's application header
                p += header;
            }

            // Each kind of section is one xz stream that runs on through the windows.
            MemoryStream[] feeds = new MemoryStream[3];
            XZStream[] decoders = new XZStream[3];
            while (p < patch.Length)
            {
                // The window indicator's bit 0 takes the segment from the source, bit 1 takes it
                // from the target built so far, and bit 2 means a four-byte Adler-32 follows.
                byte window = patch[p++];
                byte[] segment = Array.Empty<byte>();
                if ((window & 0x03) != 0)
                {
                    int length = Number(ref p), position = Number(ref p);
                    // The segment is the length bytes at position; for example, position 100 and
                    // length 50 take bytes 100 to 149.
                    segment = ((window & 0x01) != 0 ? source : target.ToArray()).Skip(position).Take(length).ToArray();
                }
                // The total delta length is not needed, because each section's length is read
                // separately.
                Number(ref p); // length of the delta encoding
                // The output array is sized from the window's target length.
                byte[] output = new byte[Number(ref p)];
                // Bits 0 to 2 mark which of the data, instructions and addresses sections are
                // compressed.
                byte compressed = patch[p++];
                if ((compressed & 0x07) != 0 && secondary == 0) return (false, "The xdelta patch compresses a section but names no secondary compressor.");
                // The three section lengths appear in this order, and the sections follow in the
                // same order.
                int dataLength = Number(ref p), instructionsLength = Number(ref p), addressesLength = Number(ref p);
                // When the window has no checksum, this stays 0 and is never compared, because the
                // final test also checks the window bit.
                uint checksum = 0;
                if ((window & 0x04) != 0)
                {
                    // The checksum is stored big-endian.
                    checksum = (uint)((patch[p] << 24) | (patch[p + 1] << 16) | (patch[p + 2] << 8) | patch[p + 3]);
                    p += 4;
                }
                if ((compressed & 0x07) != 0)
                {
                    // A compressed section is its decompressed length and the next part of its kind's xz stream;
                    // the window's sections are put back into the patch decompressed.
                    int[] lengths = { dataLength, instructionsLength, addressesLength };
                    MemoryStream sections = new MemoryStream();
                    int at = p;
                    for (int i = 0; i < 3; i++)
                    {
                        // next is taken from the compressed length before lengths[i] is replaced
                        // by the decompressed length.
                        int next = at + lengths[i];
                        if ((compressed & (1 << i)) != 0)
                        {
                            // A compressed section begins with its decompressed length as a VCDIFF
                            // integer.
                            byte[] section = new byte[lengths[i] = Number(ref at)];
                            feeds[i] ??= new MemoryStream();
                            // Appending at the end and then restoring the position lets the
                            // decoder carry on where it stopped in earlier windows' bytes.
                            long position = feeds[i].Position;
                            feeds[i].Seek(0, SeekOrigin.End);
                            feeds[i].Write(patch, at, next - at);
                            feeds[i].Position = position;
                            (decoders[i] ??= new XZStream(feeds[i])).ReadExactly(section);
                            sections.Write(section);
                        }
                        else sections.Write(patch, at, lengths[i]);
                        at = next;
                    }
                    // Splicing the decompressed sections in at p lets the code below read them as
                    // if they had never been compressed; the rest of the patch after at follows
                    // unchanged.
                    patch = [.. patch[..p], .. sections.ToArray(), .. patch[at..]];
                    (dataLength, instructionsLength, addressesLength) = (lengths[0], lengths[1], lengths[2]);
                }
                // d, p and a walk the data, instructions and addresses sections; o the output.
                int d = p, a = p + dataLength + instructionsLength, o = 0;
                // p now points at the instructions section.
                p += dataLength;
                // The instructions end where the addresses section begins.
                int end = a;

                // The address cache starts empty in every window.
                AddressCache cache = new AddressCache();
                while (p < end)
                {
                    // Each code byte indexes the table and can expand to one or two instructions.
                    foreach ((byte type, byte size, byte mode) in CODE_TABLE[patch[p++]])
                    {
                        if (type == NOOP) continue;
                        // A table size of 0 means the size follows as an integer in the
                        // instruction stream.
                        int length = size != 0 ? size : Number(ref p);
                        if (type == ADD)
                        {
                            Array.Copy(patch, d, output, o, length);
                            d += length;
                        }
                        else if (type == RUN)
                        {
                            // RUN fills length bytes with one data byte.
                            Array.Fill(output, patch[d++], o, length);
                        }
                        else
                        {
                            // Addresses count through the segment first and then through this
                            // window's output, so here is the current position in that combined
                            // space.
                            int here = segment.Length + o;
                            int address = cache.Decode(mode, here, () => Number(ref a), () => patch[a++]);
                            // Copying byte by byte lets a copy read output that it has only just
                            // written.
                            for (int i = 0; i < length; i++, address++)
                                output[o + i] = address < segment.Length ? segment[address] : output[address - segment.Length];
                        }
                        o += length;
                    }
                }
                // Skips past the addresses section to the next window.
                p = end + addressesLength;

                // The checksum covers this window's output only.
                if (useChecksum && (window & 0x04) != 0 && Adler32(output) != checksum) return (false, "A window of the xdelta patch failed its Adler-32 checksum.");
                target.Write(output);
            }

            WriteTarget(stream, target.ToArray());
            return (true, string.Empty);
        }

        /// <summary>
        /// The low bit is the sign and the rest is the magnitude; for example, 7 gives -3 and 6
        /// gives +3.
        /// </summary>
        private static int RelativeOffset(ulong data) => (int)(data >> 1) * ((data & 1) != 0 ? -1 : 1);

        private const byte NOOP = 0, ADD = 1, RUN = 2, COPY = 3;

        /// <summary>
        /// The default VCDIFF instruction code table (RFC 3284 section 5.6): each code is one or two
        /// (type, size, mode) instructions.
        /// </summary>
        private static readonly (byte, byte, byte)[][] CODE_TABLE = BuildCodeTable();

        /// <summary>
        /// Fills all 256 codes in order: 1 RUN, 18 ADD (sizes 0 to 17), 9 modes × 16 COPY entries
        /// (144), 72 ADD+COPY pairs for modes 0 to 5, 12 for modes 6 to 8, and 9 COPY+ADD pairs,
        /// giving 163 + 72 + 12 + 9 = 256.
        /// </summary>
        private static (byte, byte, byte)[][] BuildCodeTable()
        {
            List<(byte, byte, byte)[]> table = new List<(byte, byte, byte)[]> { new[] { (RUN, (byte)0, (byte)0) } };
            for (byte size = 0; size <= 17; size++) table.Add(new[] { (ADD, size, (byte)0) });
            for (byte mode = 0; mode <= 8; mode++)
            {
                table.Add(new[] { (COPY, (byte)0, mode) });
                // Size 0 in the entry before this loop means the COPY size is given explicitly;
                // sizes 4 to 18 are built in.
                for (byte size = 4; size <= 18; size++) table.Add(new[] { (COPY, size, mode) });
            }
            for (byte mode = 0; mode <= 5; mode++)
                for (byte add = 1; add <= 4; add++)
                    for (byte copy = 4; copy <= 6; copy++) table.Add(new[] { (ADD, add, (byte)0), (COPY, copy, mode) });
            for (byte mode = 6; mode <= 8; mode++)
                for (byte add = 1; add <= 4; add++) table.Add(new[] { (ADD, add, (byte)0), (COPY, (byte)4, mode) });
            for (byte mode = 0; mode <= 8; mode++) table.Add(new[] { (COPY, (byte)4, mode), (ADD, (byte)1, (byte)0) });
            return table.ToArray();
        }

        /// <summary>
        /// The VCDIFF address cache with the default 4 "near" and 3 "same" slots.
        /// </summary>
        private class AddressCache
        {
            /// <summary>
            /// _near holds the last four addresses in round-robin order; _same holds 768 slots
            /// indexed by address modulo 768.
            /// </summary>
            private readonly int[] _near = new int[4];
            private readonly int[] _same = new int[3 * 256];
            private int _nextSlot;

            public int Decode(byte mode, int here, Func<int> number, Func<byte> next)
            {
                // Mode 0 is an absolute address, mode 1 counts back from here, modes 2 to 5 add to
                // a near slot, and modes 6 to 8 pick a same slot with one byte. For example, mode
                // 3 with _near[1] = 1000 and number 20 gives 1020.
                int address = mode switch
                {
                    0 => number(),
                    1 => here - number(),
                    < 6 => _near[mode - 2] + number(),
                    _ => _same[(mode - 6) * 256 + next()]
                };
                // Every decoded address updates both caches, whatever its mode.
                _near[_nextSlot] = address;
                _nextSlot = (_nextSlot + 1) % _near.Length;
                // For example, address 1000 goes to slot 1000 % 768 = 232.
                _same[address % _same.Length] = address;
                return address;
            }
        }

        /// <summary>
        /// Copies the whole stream from its start into an array.
        /// </summary>
        private static byte[] ReadSource(Stream stream)
        {
            stream.Position = 0;
            MemoryStream source = new MemoryStream();
            stream.CopyTo(source);
            return source.ToArray();
        }

        /// <summary>
        /// Truncating first ensures that no bytes of a longer source remain after a shorter result.
        /// </summary>
        private static void WriteTarget(Stream stream, byte[] target)
        {
            stream.SetLength(0);
            stream.Write(target);
        }

        /// <summary>
        /// Computes the reflected CRC-32 bit by bit: -(int)(crc &amp; 1) is all ones only when the
        /// low bit is set, so the polynomial is XORed in only then.
        /// </summary>
        private static uint Crc32(byte[] data, int start, int length)
        {
            uint crc = 0xFFFFFFFF;
            for (int i = start; i < start + length; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++) crc = (crc >> 1) ^ (0xEDB88320 & (uint)-(int)(crc & 1));
            }
            return ~crc;
        }

        /// <summary>
        /// Computes Adler-32: two sums modulo 65521, with b placed in the high 16 bits and a in the
        /// low 16.
        /// </summary>
        private static uint Adler32(byte[] data)
        {
            uint a = 1, b = 0;
            foreach (byte x in data)
            {
                a = (a + x) % 65521;
                b = (b + a) % 65521;
            }
            return (b << 16) | a;
        }
    }
}
