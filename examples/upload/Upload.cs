// Uploads one file through S3Uploader and prints whether the stored object's ETag matched its MD5.
// dotnet run Upload.cs -- <service URL> <access key> <secret key> <bucket> <file>
#:project ../../src/PriroTia.Common.Internal/PriroTia.Common.Internal.csproj
using System;
using System.IO;
using PriroTia.Common.Internal;

var uploader = new S3Uploader(args[0], args[1], args[2], args[3]);
using FileStream file = File.OpenRead(args[4]);
Console.WriteLine(await uploader.TryUpload(Path.GetFileName(args[4]), file));
