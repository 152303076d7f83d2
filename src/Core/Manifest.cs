using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace DrareBex.Launcher.Core
{
    /// <summary>
    /// A channel's manifest.json: the game version it serves, the files that make it up, and the
    /// newest launcher. The copy of the last complete update is kept as installed.json.
    /// </summary>
    [DataContract]
    public sealed class Manifest
    {
        [DataMember(Name = "version", IsRequired = true)] public string Version { get; set; }
        [DataMember(Name = "notes")] public string Notes { get; set; }
        /// <summary>The game's executable, relative to the game folder.</summary>
        [DataMember(Name = "exe", IsRequired = true)] public string Exe { get; set; }
        [DataMember(Name = "launcher")] public LauncherRelease Launcher { get; set; }
        [DataMember(Name = "files", IsRequired = true)] public List<ManifestFile> Files { get; set; }

        /// <summary>The installed game's size, for Apps &amp; Features.</summary>
        public long TotalBytes => Files.Sum(f => f.Size);
    }

    /// <summary>
    /// One game file. Size and SHA-256 (hex) are those of the file itself, not of its blob, which
    /// may be gzipped.
    /// </summary>
    [DataContract]
    public sealed class ManifestFile
    {
        /// <summary>Relative to the game folder, with "/" between folders.</summary>
        [DataMember(Name = "path", IsRequired = true)] public string Path { get; set; }
        /// <summary>Relative to the blob root, or to the manifest when there is none.</summary>
        [DataMember(Name = "blob", IsRequired = true)] public string Blob { get; set; }
        [DataMember(Name = "gzipped")] public bool Gzipped { get; set; }
        [DataMember(Name = "size", IsRequired = true)] public long Size { get; set; }
        [DataMember(Name = "sha256", IsRequired = true)] public string Sha256 { get; set; }
    }

    /// <summary>The newest launcher, which the running one replaces itself with when it is older.</summary>
    [DataContract]
    public sealed class LauncherRelease
    {
        [DataMember(Name = "version")] public string Version { get; set; }
        [DataMember(Name = "blob")] public string Blob { get; set; }
        [DataMember(Name = "gzipped")] public bool Gzipped { get; set; }
        [DataMember(Name = "size")] public long Size { get; set; }
        [DataMember(Name = "sha256")] public string Sha256 { get; set; }
    }
}
