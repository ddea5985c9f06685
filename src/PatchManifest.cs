using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EclipseLauncher
{
    /// <summary>
    /// Deserialised straight from manifest.json. Missing lists default to empty, never null.
    /// </summary>
    public class PatchManifest
    {
        [JsonPropertyName("version")]
        public string Version { get; set; } = "";

        [JsonPropertyName("files")]
        public List<PatchFile> Files { get; set; } = new();

        // Optional: a manifest without this block simply never offers a launcher update.
        [JsonPropertyName("launcher")]
        public LauncherUpdate? Launcher { get; set; }

        // Optional, so a manifest without the block loads with the panel empty.
        [JsonPropertyName("news")]
        public List<NewsItem> News { get; set; } = new();
    }

    // One entry of the news panel.
    public class NewsItem
    {
        [JsonPropertyName("title")]
        public string Title { get; set; } = "";

        [JsonPropertyName("date")]       // display text, taken as-is
        public string Date { get; set; } = "";

        [JsonPropertyName("summary")]
        public string Summary { get; set; } = "";

        [JsonPropertyName("url")]        // link target, blank shows no link
        public string Url { get; set; } = "";

        [JsonPropertyName("image_url")]  // blank shows no image
        public string ImageUrl { get; set; } = "";
    }

    /// <summary>
    /// Path is relative to the client folder and confined by ResolveUnderRoot. Size 0 lets the
    /// Content-Length set the progress total.
    /// </summary>
    public class PatchFile
    {
        [JsonPropertyName("path")]
        public string Path { get; set; } = "";

        [JsonPropertyName("url")]
        public string Url { get; set; } = "";

        [JsonPropertyName("sha256")]
        public string Sha256 { get; set; } = "";

        [JsonPropertyName("size")]
        public long Size { get; set; }
    }
}
