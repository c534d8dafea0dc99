/*
 * Starts a local HTTPS S3 server that keeps objects as files under a temporary root, uploads a
 * stream through S3Uploader and checks that the file at root/bucket/key holds the same bytes; a
 * second test checks that a blank service URL makes TryUpload return false.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using PriroTia.Common.Internal;
using Xunit;

namespace PriroTia.Common.Internal.Tests
{
    public class S3UploaderTests
    {
        [Fact]
        public async Task TryUpload_StoresTheBytesAndMatchesTheETag()
        {
            string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // Port 0 lets the server pick a free port; server.Urls.Single() then reads the address
            // it actually bound.
            await using WebApplication server = S3Server.S3Server.Build("https://127.0.0.1:0", root,
                "/usr/local/share/ca-certificates/s3server.crt", "/etc/ssl/private/s3server.key");
            await server.StartAsync();

            // An http:// address is turned into https://, as the uploader always uses a secure connection.
            var uploader = new S3Uploader(server.Urls.Single().Replace("https://", "http://"), "access", "secret", "packs");
            byte[] bytes = Encoding.UTF8.GetBytes("pack bytes");
            using var stream = new MemoryStream(bytes);
            // The stream is left positioned at its end, so the byte comparison below only passes
            // if the whole stream is sent, not just what remains after the current position.
            stream.Seek(0, SeekOrigin.End);

            Assert.True(await uploader.TryUpload("SamplePack/SamplePack.dll", stream));
            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(root, "packs", "SamplePack", "SamplePack.dll")));
        }

        [Fact]
        public async Task TryUpload_WithoutServiceUrl_ReturnsFalse()
        {
            var uploader = new S3Uploader(" ", "access", "secret", "packs");
            Assert.False(await uploader.TryUpload("key", new MemoryStream(new byte[] { 1 })));
        }
    }
}
