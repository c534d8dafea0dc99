/*
 * Provides RPC functions for a device whose connector exposes a ROM file system: info, listing,
 * removal, booting a ROM, and reading or updating a JSON manifest kept at a fixed path on the
 * device. The connector is fetched from the currently loaded pack on each call, so a pack change
 * retargets the functions without re-registering them. Results are object arrays of a success
 * flag, a message and then a payload. SetManifestVersion reads, edits and rewrites the whole
 * manifest through GetManifest.
 */
using System;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using ConnectorLib;
using PriroTia.Common;
using PriroTia.Games;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PriroTia.Client.Slim.RpcHandlers
{
    internal class ROMProcessorHelper<T> where T : IROMFileSystem
    {
        private IPackProvider _packProvider;

        private const string MANIFEST_PATH = "/PriroTia.manifest";

        public ROMProcessorHelper(IPackProvider packProvider)
        {
            _packProvider = packProvider;
        }

        /// <summary>
        /// Throws InvalidOperationException when the provider is null, no pack is loaded, or the
        /// connector is of another type.
        /// </summary>
        private T GetConnector()
        {
            if (!(_packProvider?.LoadedPack?.Connector is T conn))
                throw new InvalidOperationException("The attached game connector was not an T.");

            return conn;
        }

        /// <summary>
        /// Ignores its argument and returns the same result as the parameterless overload.
        /// </summary>
        [RpcFunction("info")]
        public object[] Info(object arg) => Info();

        [RpcFunction("info")]
        public object[] Info()
        {
            bool success = GetConnector().Info(out object? value);
            return new object[] {
                success,
                String.Empty,
                value
            };
        }

        [RpcFunction("list")]
        public object[] List(string path)
        {
            if (String.IsNullOrWhiteSpace(path))
                throw new ArgumentNullException(nameof(path), "The path (0) parameter was empty.");

            // A null item array becomes an empty one, so a failed listing still returns an empty
            // list alongside the false flag.
            bool success = GetConnector().List(path, out (IROMFileSystem.FileType, string)[]? items);
            if (items is null)
                items = Array.Empty<(IROMFileSystem.FileType, string)>();

            // Each entry becomes a pair of the file type name in camel case and the path; the
            // Select is deferred and runs only when the sequence is enumerated.
            IEnumerable<object[]> data = items.Select(t => new object[] { t.Item1.ToCamelCase(), t.Item2 });
            return new object[] {
                success,
                String.Empty,
                data
            };
        }

        [RpcFunction("remove")]
        public object[] Remove(string path)
        {
            if (String.IsNullOrWhiteSpace(path))
                throw new ArgumentNullException(nameof(path), "The path (0) parameter was empty.");

            bool success = GetConnector().Remove(path);
            return new object[] { success };
        }

        [RpcFunction("bootROM")]
        public object[] BootROM(string path)
        {
            if (String.IsNullOrWhiteSpace(path))
                throw new ArgumentNullException(nameof(path), "The path (0) parameter was empty.");

            bool success = GetConnector().BootROM(path);
            return new object[] { success };
        }

        [RpcFunction("getManifest")]
        public object[] GetManifest()
        {
            // Failure replies here have two elements and no payload, which is why callers check
            // element 0 before reading element 2.
            if (!GetConnector().GetFile(MANIFEST_PATH, out byte[]? dat))
                return new object[] { false, "The manifest file was missing." };

            try
            {
                string json = Encoding.UTF8.GetString(dat);
                if (String.IsNullOrWhiteSpace(json))
                    return new object[] { false, "The manifest file was empty." };

                FileManifest? manifest = JsonConvert.DeserializeObject<FileManifest>(json);
                if (manifest is null)
                    return new object[] { false, "The manifest file was null." };

                return new object[] { true, String.Empty, manifest };
            }
            catch
            {
                return new object[] { false, "The manifest file was malformed." };
            }
        }
        [RpcFunction("getManifestVersion")]
        public object[] GetManifestVersion(string path)
        {
            if (String.IsNullOrWhiteSpace(path))
                throw new ArgumentNullException(nameof(path), "The path (0) parameter was empty.");

            object[] result = GetManifest();
            if (!(bool)result[0])
                return result;

            // Element 2 exists whenever element 0 is true, because only the success branch of
            // GetManifest adds it.
            FileManifest manifest = (FileManifest)result[2];
            if (!manifest.TryGetValue(path, out var entry))
                return new object[] { false, "The requested file was not present in the manifest." };

            VersionNumber? version = entry.Version!;
            if (version is null)
                return new object[] { false, "The file was found in the manifest but the version was null." };

            return new object[] { true, String.Empty, version };
        }
        [RpcFunction("setManifestVersion")]
        public object[] SetManifestVersion(string path, VersionNumber version)
        {
            object[] result = GetManifest();
            if ((bool)result[0])
            {
                FileManifest manifest = (FileManifest)result[2];
                // Replaces any existing entry for the path with one holding only the new version,
                // then serializes and uploads the whole manifest.
                manifest[path] = new FileManifest.ManifestEntry() { Version = version };
                if (!GetConnector().PutFile(MANIFEST_PATH, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(manifest))))
                    return new object[] { false, "Could not upload manifest to the device." };

                return new object[] { true, String.Empty };
            }
            // When the manifest cannot be read, no new one is created and the read failure is
            // returned unchanged.
            return result;
        }
    }
}
