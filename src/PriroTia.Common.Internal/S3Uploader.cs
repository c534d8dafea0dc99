/*
 * Uploads a stream to one S3-compatible bucket and verifies the upload by comparing the MD5 of the
 * local bytes with the ETag the service returns. The constructor builds the client once from an
 * endpoint and keys. With a blank endpoint no client is built, and each upload then returns false
 * without a request.
 */
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;

namespace PriroTia.Common.Internal
{
    public class S3Uploader
    {
        private readonly AmazonS3Client    _s3;
        private readonly string            _bucketName;
        private readonly MD5               _md5     = MD5.Create();
        protected readonly VersionNumber   _version = VersionNumber.GetPackVersion(null);

        public S3Uploader(string serviceURL, string accessKey, string secretKey, string bucketName) {
            // A blank endpoint leaves _s3 and _bucketName null, which TryUpload treats as
            // uploading being switched off.
            if (string.IsNullOrWhiteSpace(serviceURL)) return;

            if (serviceURL.StartsWith("http://")) serviceURL = serviceURL.TrimStart("http://");
            // An endpoint without a scheme, or stripped of http, gets https prepended.
            if (!serviceURL.StartsWith("https://")) serviceURL = "https://" + serviceURL;

            var credentials = new BasicAWSCredentials(accessKey, secretKey);
            var s3Config = new AmazonS3Config
            {
                ServiceURL = serviceURL
            };

            _s3 = new AmazonS3Client(credentials, s3Config);
            _bucketName = bucketName;

        }


        public async Task<bool> TryUpload(string destPath, Stream bytes) {
            if (_s3 == null) return false;

            // Rewinding before the upload and again before hashing matters because each read
            // leaves the stream at its end. AutoCloseStream false keeps it open for the second
            // read.
            bytes.Seek(0, SeekOrigin.Begin);
            var response = await _s3.PutObjectAsync(new PutObjectRequest
                {
                    BucketName           = _bucketName,
                    Key                  = destPath,
                    ContentType          = "application/octet-stream",
                    InputStream          = bytes,
                    AutoCloseStream      = false,
                    DisablePayloadSigning = true
                }
            );

            bytes.Seek(0, SeekOrigin.Begin);
            var hash = (await _md5.ComputeHashAsync(bytes)).ToHexString();

            // The quotes around the ETag are trimmed and the hex is compared ignoring case, so a
            // mismatch yields false.
            return hash.Equals(response.ETag.Trim('"'), System.StringComparison.InvariantCultureIgnoreCase);
        }


    }
}
