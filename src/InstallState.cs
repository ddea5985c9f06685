/*
 * Stores a version string and a string-to-string map named extracted as indented JSON in
 * .eclipse-install.json under a given root folder. Load and Save both take that root, and neither
 * throws.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EclipseLauncher;

public class InstallState
{
    public const string FileName = ".eclipse-install.json";

    [JsonPropertyName("version")]
    public string Version { get; set; } = "";

    [JsonPropertyName("extracted")]
    public Dictionary<string, string> Extracted { get; set; } = new();

    public static InstallState Load(string root)
    {
        try
        {
            var path = Path.Combine(root, FileName);
            // A missing file or a JSON null gives a fresh state with an empty Version and an empty
            // Extracted map.
            if (File.Exists(path))
                return JsonSerializer.Deserialize<InstallState>(File.ReadAllText(path)) ?? new();
        }
        catch
        {
            // Unreadable state is not fatal; a fresh state is returned instead.
        }
        return new();
    }

    public void Save(string root)
    {
        try
        {
            File.WriteAllText(Path.Combine(root, FileName),
                JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            Log.Warn($"Could not write install state: {ex.Message}");
        }
    }
}
