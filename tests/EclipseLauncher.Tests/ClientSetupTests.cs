/*
 * Exercises ClientConfig.Apply and LauncherSettings inside InTempFolder's temporary folder, which
 * is also the working directory, so settings.json is read and written there.
 */
namespace EclipseLauncher.Tests;

public class ClientSetupTests : InTempFolder
{
    [Fact]
    public void Apply_points_the_client_at_the_server_and_removes_the_stock_addons()
    {
        Directory.CreateDirectory(At("Data/enUS"));
        Directory.CreateDirectory(At("WTF"));
        Directory.CreateDirectory(At("Interface/AddOns/Blizzard_AuctionUI"));
        Directory.CreateDirectory(At("Interface/AddOns/MyAddon"));
        // Covers the key-matching rules: the exact realmList key, a longer key that shares its
        // prefix, and a lowercase duplicate with leading spaces.
        File.WriteAllLines(At("WTF/Config.wtf"),
            new[] { "SET gxWindow \"1\"", "SET realmList \"old\"", "SET realmListExtra \"keep\"", "  set realmlist \"dup\"" });

        ClientConfig.Apply(Root);

        // realmlist.wtf goes only into the locale folder that exists, with a CRLF ending; no enGB
        // folder is made.
        Assert.Equal($"set realmlist {ClientConfig.RealmList}\r\n", File.ReadAllText(At("Data/enUS/realmlist.wtf")));
        Assert.False(Directory.Exists(At("Data/enGB")));
        // realmList is rewritten in place, realmListExtra stays, the lowercase duplicate is gone,
        // and realmName is appended.
        Assert.Equal(
            new[] { "SET gxWindow \"1\"", $"SET realmList \"{ClientConfig.RealmList}\"", "SET realmListExtra \"keep\"", $"SET realmName \"{ClientConfig.RealmName}\"" },
            File.ReadAllLines(At("WTF/Config.wtf")));
        // Only the Blizzard_ addon goes; the player's own addon stays.
        Assert.False(Directory.Exists(At("Interface/AddOns/Blizzard_AuctionUI")));
        Assert.True(Directory.Exists(At("Interface/AddOns/MyAddon")));
    }

    [Fact]
    public void Apply_creates_a_missing_Config_wtf_and_leaves_an_unusable_folder_alone()
    {
        Directory.CreateDirectory(At("client/Data/enUS"));

        // A relative path is not a usable root, so nothing is written.
        ClientConfig.Apply("client");
        Assert.False(File.Exists(At("client/Data/enUS/realmlist.wtf")));
        Assert.False(Directory.Exists(At("client/WTF")));

        ClientConfig.Apply(At("client"));
        Assert.Equal(
            new[] { $"SET realmList \"{ClientConfig.RealmList}\"", $"SET realmName \"{ClientConfig.RealmName}\"" },
            File.ReadAllLines(At("client/WTF/Config.wtf")));
    }

    [Fact]
    public void Settings_load_back_as_saved_and_a_broken_file_loads_the_defaults()
    {
        var saved = new LauncherSettings { WowPath = Root, Resolution = "2560x1440", CloseOnLaunch = true };
        Assert.Null(saved.Save());
        var loaded = LauncherSettings.Load();
        Assert.Equal((Root, "2560x1440", true), (loaded.WowPath, loaded.Resolution, loaded.CloseOnLaunch));

        // Unreadable JSON falls back to defaults instead of throwing.
        File.WriteAllText("settings.json", "{ not json");
        var defaults = LauncherSettings.Load();
        Assert.Equal(("", "1920x1080", false), (defaults.WowPath, defaults.Resolution, defaults.CloseOnLaunch));

        File.Delete("settings.json");
        // A folder named settings.json makes the write fail, and Save reports that through its
        // return value.
        Directory.CreateDirectory("settings.json");
        Assert.NotNull(saved.Save());
    }

    [Fact]
    public void Only_an_existing_full_path_is_a_usable_client_root()
    {
        Directory.CreateDirectory(At("client"));

        Assert.True(LauncherSettings.IsUsableClientRoot(At("client")));
        Assert.False(LauncherSettings.IsUsableClientRoot(" "));
        // A relative name is refused even though the folder exists under the working directory.
        Assert.False(LauncherSettings.IsUsableClientRoot("client"));
        Assert.False(LauncherSettings.IsUsableClientRoot(At("missing")));
    }
}
