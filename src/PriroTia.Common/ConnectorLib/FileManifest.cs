using System.Collections.Generic;
using PriroTia.Common;

namespace ConnectorLib
{
    /// <summary>
    /// The manifest a cartridge keeps beside its files: an entry per device path.
    /// </summary>
    public class FileManifest : Dictionary<string, FileManifest.ManifestEntry>
    {
        public class ManifestEntry
        {
            public VersionNumber Version { get; set; }
        }
    }
}
