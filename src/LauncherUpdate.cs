using System.Text.Json.Serialization;

namespace EclipseLauncher
{
    /// <summary>
    /// The launcher's own update, carried on the same manifest as the client patch.
    /// </summary>
    public class LauncherUpdate
    {
        /// <summary>Display only. The offer is decided by <see cref="Sha256"/>, not by comparing versions.</summary>
        [JsonPropertyName("version")]
        public string Version { get; set; } = "";

        /// <summary>
        /// Downloaded with a cache-busting query appended, so the URL must accept extra parameters.
        /// </summary>
        [JsonPropertyName("url")]
        public string Url { get; set; } = "";

        /// <summary>
        /// Must be 64 hex characters, or the whole launcher block is ignored.
        /// </summary>
        [JsonPropertyName("sha256")]
        public string Sha256 { get; set; } = "";

        [JsonPropertyName("size")]
        public long Size { get; set; }

        [JsonPropertyName("notes")]
        public string Notes { get; set; } = "";
    }
}
