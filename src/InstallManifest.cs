using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EclipseLauncher
{
    // The published version's install form, served as install.json.
    //
    // The client is split into plain zip parts, each verifiable by sha256 the moment it
    // lands, which makes the transfer resumable and lets repair fetch single parts.
    public class InstallManifest
    {
        [JsonPropertyName("version")]
        public string Version { get; set; } = "";

        // Totals across every part, for the free-space check and the progress display.
        [JsonPropertyName("total_size")]
        public long TotalSize { get; set; }

        /// <summary>
        /// Used as the total for repair's verification progress.
        /// </summary>
        [JsonPropertyName("file_count")]
        public int FileCount { get; set; }

        [JsonPropertyName("archives")]
        public List<InstallArchive> Archives { get; set; } = new();
    }

    public class InstallArchive
    {
        // Kept as stored so the local filename matches the server's.
        [JsonPropertyName("name")]
        public string Name { get; set; } = "";

        // Where the part is downloaded from.
        [JsonPropertyName("url")]
        public string Url { get; set; } = "";

        [JsonPropertyName("size")]
        public long Size { get; set; }

        /// <summary>
        /// Compared ignoring case against the local hash. It is also stored in the install state,
        /// so a change here makes a part get extracted again.
        /// </summary>
        [JsonPropertyName("sha256")]
        public string Sha256 { get; set; } = "";

        // Contents, named as the zip names them. Repair needs these to know which part
        // holds a file without unpacking the archive.
        [JsonPropertyName("files")]
        public List<InstallFile> Files { get; set; } = new();
    }

    public class InstallFile
    {
        /// <summary>
        /// Relative to the client root, matched against zip entry names ignoring case.
        /// </summary>
        [JsonPropertyName("path")]
        public string Path { get; set; } = "";

        [JsonPropertyName("size")]
        public long Size { get; set; }

        [JsonPropertyName("sha256")]
        public string Sha256 { get; set; } = "";
    }
}
