/*
 * Points a client install at the RealmList host. Apply first checks the root with
 * LauncherSettings.IsUsableClientRoot, then writes realmlist.wtf into the known locale folders
 * under Data, rewrites the realmList and realmName SET lines in WTF\Config.wtf, and deletes the
 * StockAddons folders from Interface\AddOns. Each file step catches its own exceptions and logs a
 * warning, so one locked file does not stop the others. SetConfigValues is public and can be
 * called alone with other key/value pairs.
 */
using System.IO;

namespace EclipseLauncher;

/// <summary>
/// Keeps the retail client pointed at our server.
///  * Writes realmlist.wtf into every locale folder that exists under Data.
///  * Sets realmList/realmName in WTF\Config.wtf.
///  * Removes the stock Blizzard_ addon folders from the install.
/// </summary>
public static class ClientConfig
{
    public const string RealmList = "logon.realmhost.example";
    public const string RealmName = "Eclipse";

    private static readonly string[] Locales =
        { "enUS", "enGB", "frFR", "deDE", "esES", "esMX", "ruRU", "koKR", "zhCN", "zhTW" };

    private static readonly string[] StockAddons =
    {
        "Blizzard_AchievementUI", "Blizzard_ArenaUI", "Blizzard_AuctionUI", "Blizzard_BarbershopUI",
        "Blizzard_BattlefieldMinimap", "Blizzard_BindingUI", "Blizzard_Calendar", "Blizzard_CombatLog",
        "Blizzard_CombatText", "Blizzard_DebugTools", "Blizzard_GMChatUI", "Blizzard_GMSurveyUI",
        "Blizzard_GlyphUI", "Blizzard_GuildBankUI", "Blizzard_InspectUI", "Blizzard_ItemSocketingUI",
        "Blizzard_MacroUI", "Blizzard_RaidUI", "Blizzard_TalentUI", "Blizzard_TimeManager",
        "Blizzard_TokenUI", "Blizzard_TradeSkillUI", "Blizzard_TrainerUI",
    };

    public static void Apply(string? wowPath)
    {
        // A rejected or null root makes the whole call do nothing, and the null-forgiving uses
        // below rely on this check.
        if (!LauncherSettings.IsUsableClientRoot(wowPath))
            return;
        WriteRealmlists(wowPath!);
        SetConfigValues(wowPath!, new[]
        {
            ("realmList", RealmList),
            ("realmName", RealmName),
        });
        RemoveStockAddons(wowPath!);
    }

    private static void RemoveStockAddons(string wowPath)
    {
        var addons = Path.Combine(wowPath, "Interface", "AddOns");
        if (!Directory.Exists(addons))
            return;
        foreach (var name in StockAddons)
        {
            var dir = Path.Combine(addons, name);
            if (!Directory.Exists(dir))
                continue;
            try
            {
                // A recursive delete removes the folder and everything in it. If one folder fails,
                // the failure is logged and the loop moves on to the next name.
                Directory.Delete(dir, true);
                Log.Info($"Removed stock addon folder {dir}");
            }
            catch (Exception ex)
            {
                Log.Warn($"Could not remove {dir}: {ex.Message}");
            }
        }
    }

    private static void WriteRealmlists(string wowPath)
    {
        foreach (var locale in Locales)
        {
            var localeDir = Path.Combine(wowPath, "Data", locale);
            if (!Directory.Exists(localeDir))
                continue;

            var file = Path.Combine(localeDir, "realmlist.wtf");
            try
            {
                // Skip rewrite entirely if the content is already what we want.
                if (File.Exists(file) && File.ReadAllText(file) == $"set realmlist {RealmList}\r\n")
                    continue;

                // The read-only flag is cleared first because File.WriteAllText fails on a
                // read-only file.
                ClearReadOnly(file);
                File.WriteAllText(file, $"set realmlist {RealmList}\r\n");
                Log.Info($"Set realmlist in {file}");
            }
            catch (Exception ex)
            {
                Log.Warn($"Could not write {file}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Sets `SET key "value"` lines in WTF\Config.wtf using exact-key matching: a key matches
    /// only when followed by whitespace or the end of the line, so realmList never matches
    /// realmListExtra. Existing first occurrence is updated in place (preserving its position),
    /// later duplicates are dropped, missing keys are appended.
    /// </summary>
    public static void SetConfigValues(
        string? wowPath,
        IReadOnlyList<(string Key, string Value)> values)
    {
        if (!LauncherSettings.IsUsableClientRoot(wowPath))
            return;
        var wtfDir = Path.Combine(wowPath!, "WTF");
        var configFile = Path.Combine(wtfDir, "Config.wtf");

        try
        {
            List<string> lines = File.Exists(configFile) ? File.ReadAllLines(configFile).ToList() : new();
            bool changed = false;

            foreach (var (key, value) in values)
            {
                var expected = $"SET {key} \"{value}\"";

                int first = -1;
                var extras = new List<int>();
                for (int i = 0; i < lines.Count; i++)
                {
                    if (!IsSetLineFor(lines[i], key))
                        continue;
                    if (first < 0)
                        first = i;
                    else
                        extras.Add(i);
                }
                // Remove duplicates back-to-front so earlier indices stay valid.
                for (int i = extras.Count - 1; i >= 0; i--)
                {
                    lines.RemoveAt(extras[i]);
                    changed = true;
                }

                // A key with no SET line is appended at the end. An existing line is replaced only
                // when its text differs from expected, so a line that already matches leaves
                // changed false.
                if (first < 0)
                {
                    lines.Add(expected);
                    changed = true;
                }
                else if (lines[first] != expected)
                {
                    lines[first] = expected;
                    changed = true;
                }
            }

            // Nothing is written when every key already had exactly one matching line, so the file
            // and its attributes stay untouched.
            if (!changed)
                return;

            // The WTF folder may not exist when Config.wtf was missing, so it is created before
            // the write.
            Directory.CreateDirectory(wtfDir);
            ClearReadOnly(configFile);
            File.WriteAllLines(configFile, lines);
            Log.Info($"Updated {values.Count} setting(s) in {configFile}");
        }
        catch (Exception ex)
        {
            Log.Warn($"Could not update {configFile}: {ex.Message}");
        }
    }

    /// <summary>
    /// SET and the key are both matched without regard to case. For '  set realmList "x"', trimming
    /// leaves a space at index 3 and rest becomes 'realmList "x"'. The character after the
    /// nine-letter key is a space, so the line matches. 'SET realmListExtra' fails because rest[9]
    /// is 'E'.
    /// </summary>
    private static bool IsSetLineFor(string line, string key)
    {
        var trimmed = line.TrimStart();
        // A length of 3 or less rules out a bare 'SET', and the whitespace test at index 3 rejects
        // words such as SETTING.
        if (trimmed.Length <= 3 ||
            !trimmed.StartsWith("SET", StringComparison.OrdinalIgnoreCase) ||
            !char.IsWhiteSpace(trimmed[3]))
            return false;
        var rest = trimmed[3..].TrimStart();
        if (!rest.StartsWith(key, StringComparison.OrdinalIgnoreCase))
            return false;
        return rest.Length == key.Length || char.IsWhiteSpace(rest[key.Length]);
    }

    private static void ClearReadOnly(string path)
    {
        try
        {
            if (File.Exists(path))
                File.SetAttributes(path, File.GetAttributes(path) & ~FileAttributes.ReadOnly);
        }
        catch
        {
        }
    }
}
