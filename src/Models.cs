using System.Text.Json.Serialization;

namespace EclipseLauncher;

/// <summary>
/// Models for the launcher's two server endpoints:
///   status -> { name, online, players, uptime, address }
///   news   -> { news: [...] }
/// </summary>
public class ServerStatus
{
    /// <summary>
    /// Both endpoints' JSON keys are lowercase; these attributes map them onto the PascalCase
    /// properties.
    /// </summary>
    [JsonPropertyName("name")]    public string Name { get; set; } = "";
    [JsonPropertyName("online")]  public bool Online { get; set; }
    /// <summary>
    /// Nullable so a status reply that omits the player count reads as null rather than zero.
    /// </summary>
    [JsonPropertyName("players")] public int? Players { get; set; }
    [JsonPropertyName("uptime")]  public string Uptime { get; set; }
    [JsonPropertyName("address")] public string Address { get; set; }
}

public class NewsFeed
{
    /// <summary>
    /// Starts as an empty list so a reply without "news" does not leave it null.
    /// </summary>
    [JsonPropertyName("news")] public List<NewsItem> News { get; set; } = new();
}
