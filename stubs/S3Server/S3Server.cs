// Stand-in for the S3-compatible object store that S3Uploader uploads to: a small HTTPS server on this machine
// that stores each PUT object under <root>/<bucket>/<key> and answers with the body's MD5 as its ETag.
// Settings (environment): S3SERVER_URL (default https://127.0.0.1:9443), S3SERVER_ROOT (default ./s3data),
// S3SERVER_CERT and S3SERVER_KEY (PEM files; make-cert.sh makes a pair and adds the certificate to this machine's trust).
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace S3Server
{
    public static class S3Server
    {
        public static WebApplication Build(string url, string root, string certFile, string keyFile)
        {
            WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            X509Certificate2 certificate = X509Certificate2.CreateFromPemFile(certFile, keyFile);
            builder.WebHost.UseKestrelHttpsConfiguration().ConfigureKestrel(k => k.ConfigureHttpsDefaults(h => h.ServerCertificate = certificate));
            builder.WebHost.UseUrls(url);

            WebApplication app = builder.Build();
            app.MapPut("/{bucket}/{**key}", async (string bucket, string key, HttpRequest request, HttpResponse response) =>
            {
                string path = Path.Combine(root, bucket, key);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                MemoryStream body = new MemoryStream();
                await request.Body.CopyToAsync(body);
                await File.WriteAllBytesAsync(path, body.ToArray());
                response.Headers.ETag = "\"" + Convert.ToHexString(MD5.HashData(body.ToArray())).ToLowerInvariant() + "\"";
                Console.WriteLine($"PUT {bucket}/{key} ({body.Length} bytes)");
            });
            return app;
        }

        private static Task Main()
        {
            string dir = AppContext.BaseDirectory;
            return Build(Environment.GetEnvironmentVariable("S3SERVER_URL") ?? "https://127.0.0.1:9443",
                Environment.GetEnvironmentVariable("S3SERVER_ROOT") ?? "s3data",
                Environment.GetEnvironmentVariable("S3SERVER_CERT") ?? "/usr/local/share/ca-certificates/s3server.crt",
                Environment.GetEnvironmentVariable("S3SERVER_KEY") ?? "/etc/ssl/private/s3server.key").RunAsync();
        }
    }
}
