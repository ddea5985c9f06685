using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EclipseLauncher;

/// <summary>
/// The player's choices, kept as settings.json in the working directory, which App.OnStartup sets
/// to the executable's folder.
/// </summary>
public class LauncherSettings
{
    private const string FileName = "settings.json";

    [JsonPropertyName("wow_path")]
    public string WowPath { get; set; } = "";

    [JsonPropertyName("resolution")]
    public string Resolution { get; set; } = "1920x1080";

    [JsonPropertyName("close_on_launch")]
    public bool CloseOnLaunch { get; set; }

    /// <summary>
    /// Never throws: a missing or unreadable file gives the defaults.
    /// </summary>
    public static LauncherSettings Load()
    {
        try
        {
            if (File.Exists(FileName))
                return JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(FileName)) ?? new();
        }
        catch (Exception ex)
        {
            Log.Warn($"Could not read {FileName}, using the defaults: {ex.Message}");
        }
        return new();
    }

    /// <summary>
    /// Null when saved, else the error's message.
    /// </summary>
    public string? Save()
    {
        try
        {
            File.WriteAllText(FileName, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
            return null;
        }
        catch (Exception ex)
        {
            Log.Error($"Could not save {FileName}", ex);
            return ex.Message;
        }
    }

    /// <summary>
    /// True only for a non-blank, fully qualified path of a folder that exists.
    /// </summary>
    public static bool IsUsableClientRoot(string? path) =>
        !string.IsNullOrWhiteSpace(path) && Path.IsPathFullyQualified(path) && Directory.Exists(path);
}

/// <summary>
/// What the player can install, and what they chose.
/// </summary>
public enum InstallChoice
{
    /// <summary>They closed the picker. Nothing changes.</summary>
    Cancelled,
    /// <summary>Lay the client down at the folder they gave.</summary>
    Install,
    /// <summary>A client is already there. Record it and play.</summary>
    UseExisting
}

/// <summary>
/// How the launcher's own update went.
/// </summary>
public enum SelfUpdateOutcome
{
    /// <summary>
    /// Already current; nothing was downloaded.
    /// </summary>
    NotNeeded,
    /// <summary>
    /// An update existed but the player turned it down.
    /// </summary>
    Declined,
    /// <summary>
    /// The update was tried and did not complete; the running copy stays.
    /// </summary>
    Failed,
    /// <summary>A new copy was installed; this process gives way.</summary>
    Restarting
}
