/*
 * Applies small IPS, BPS and xdelta patches to ASCII text held in a MemoryStream and checks the
 * bytes left in the stream. Each Patching method takes the stream with the source, the patch bytes
 * and a checksum flag, and returns success with a message. The stream is patched in place. The
 * checksum tests check that a refused patch leaves the source bytes as they were. One test reads
 * the windows.xdelta file and rebuilds its expected target from a generator that must produce
 * exactly the bytes the file was made from.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using ConnectorLib;
using Xunit;

namespace ConnectorLib.Tests
{
    public class PatchingTests
    {
        private const string QUICK = "The quick brown fox jumps over the lazy dog.";
        /// <summary>
        /// BPS and xdelta both turn QUICK into this: "brown" becomes "red", and copying from the
        /// target's own output repeats " dog." twice at the end.
        /// </summary>
        private const string QUICK_PATCHED = "The quick red fox jumps over the lazy dog. dog. dog.";

        // A normal record at 2, an RLE record of six '!' at 30 that grows the file, EOF, then truncation to 34 bytes.
        private const string IPS_PATCH = "5041544348000002000378797A00001E0000000621454F46000022";

        // SourceRead 10, TargetRead "red", SourceCopy 29 from +15, TargetCopy 10 from +37 (overlapping), CRC-32s.
        private const string BPS_PATCH = "42505331ACB480A489726564F29EA7CAE925905194995735FF57153A";

        // Made by xdelta3 -e -S none -A: COPY, ADD, COPY from the source, ADD, COPY from the target; Adler-32 set.
        private const string XDELTA_PATCH = "D6C3C40000052C001A3400080603EDDE122B72656420646F672E1A04131D0615000F56";

        /// <summary>
        /// Returns the stream contents after the call, so a failed patch can be checked byte for
        /// byte against the source.
        /// </summary>
        private static (bool, string, string) Apply(Func<Stream, byte[], bool, (bool, string)> method, string source, string patch, bool useChecksum = true)
        {
            using MemoryStream stream = new MemoryStream();
            stream.Write(Encoding.ASCII.GetBytes(source));
            var (success, message) = method(stream, Convert.FromHexString(patch), useChecksum);
            return (success, message, Encoding.ASCII.GetString(stream.ToArray()));
        }

        [Fact]
        public void IPS_AppliesRecordsRunsAndTruncation()
        {
            var (success, _, result) = Apply(Patching.IPS, "0123456789ABCDEFGHIJKLMNOPQRSTUV", IPS_PATCH);
            Assert.True(success);
            // Source is 32 bytes: "xyz" lands at offset 2; six '!' from offset 30 overwrite "UV"
            // and extend the file to 36; truncation to 34 leaves four '!'.
            Assert.Equal("01xyz56789ABCDEFGHIJKLMNOPQRST!!!!", result);
        }

        [Fact]
        public void BPS_AppliesAllFourActions()
        {
            var (success, _, result) = Apply(Patching.BPS, QUICK, BPS_PATCH);
            Assert.True(success);
            Assert.Equal(QUICK_PATCHED, result);
        }

        [Fact]
        public void XDELTA_AppliesCopiesAndAdds()
        {
            var (success, _, result) = Apply(Patching.XDELTA, QUICK, XDELTA_PATCH);
            Assert.True(success);
            Assert.Equal(QUICK_PATCHED, result);
        }

        // windows.xdelta: xdelta3 -e -W 65536 -s, so LZMA-compressed sections whose xz streams run on through four
        // windows. The target is the source with every 97th byte changed and 12 KB inserted at 100000.
        [Fact]
        public void XDELTA_ReadsLzmaSectionsAcrossWindows()
        {
            uint x = 1;
            // Fixed linear congruential generator starting at x = 1, taking bits 16 to 23 of each
            // step; it must match the generator that made windows.xdelta.
            byte[] Bytes(int count) => Enumerable.Range(0, count).Select(_ => (byte)((x = x * 1103515245 + 12345) >> 16)).ToArray();
            // Bytes at indices 0, 97, 194, … are incremented, and the byte cast wraps 255 to 0.
            byte[] source = Bytes(200 * 1024), changed = source.Select((b, i) => i % 97 == 0 ? (byte)(b + 1) : b).ToArray();
            // The 12 KB insertion continues the same generator after the 200 KB source, so call
            // order matters; 100000 + 12288 + 104800 = 217088 bytes.
            byte[] target = [.. changed[..100000], .. Bytes(12 * 1024), .. changed[100000..]];
            using MemoryStream stream = new MemoryStream();
            stream.Write(source);

            var (success, message) = Patching.XDELTA(stream, File.ReadAllBytes("windows.xdelta"), true);

            Assert.True(success, message);
            Assert.Equal(target, stream.ToArray());
        }

        /// <summary>
        /// The first row changes the source text, and the second alters only the final hex digit of
        /// BPS_PATCH. The third differs from XDELTA_PATCH by a single digit.
        /// </summary>
        [Theory]
        [InlineData("BPS", "The quick brown fox jumps over the lazy cat.", BPS_PATCH, "source checksum")]
        [InlineData("BPS", QUICK, "42505331ACB480A489726564F29EA7CAE925905194995735FF57153B", "own checksum")]
        [InlineData("XDELTA", QUICK, "D6C3C40000052C001A3400080603EDDE122C72656420646F672E1A04131D0615000F56", "Adler-32")]
        public void ChecksumFailure_LeavesTheSource(string method, string source, string patch, string message)
        {
            var (success, text, result) = Apply(method == "BPS" ? Patching.BPS : Patching.XDELTA, source, patch);
            Assert.False(success);
            Assert.Contains(message, text);
            Assert.Equal(source, result);
        }

        [Fact]
        public void XDELTA_WithoutChecksum_IgnoresTheAdler32()
        {
            // The same altered patch as the Adler-32 row still yields QUICK_PATCHED when checksums
            // are off.
            var (success, _, result) = Apply(Patching.XDELTA, QUICK, "D6C3C40000052C001A3400080603EDDE122C72656420646F672E1A04131D0615000F56", false);
            Assert.True(success);
            Assert.Equal(QUICK_PATCHED, result);
        }

        [Theory]
        [InlineData("D6C3C4000101")]
        [InlineData("D6C3C4000110")]
        public void XDELTA_RefusesSecondaryCompression(string patch)
        {
            // DJW and FGK; only LZMA is read.
            var (success, message, _) = Apply(Patching.XDELTA, QUICK, patch);
            // Both headers are refused from their first bytes, with no further patch data present.
            Assert.False(success);
            Assert.Contains("secondary compression", message);
        }
    }
}
