using System.IO;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;

namespace EclipseLauncher;

/// <summary>
/// The settings editor: WoW path, resolution, close-on-launch, a way to clear the client's
/// downloaded file cache, and a way to request a repair. Browsing for the client path uses a
/// dialog filtered on WoW.exe.
/// </summary>
public partial class SettingsWindow : Window
{
    /// <summary>The sizes offered in the resolution list.</summary>
    private static readonly string[] Resolutions = { "1280x720", "1280x1024", "1366x768", "1600x900", "1920x1080", "2560x1440", "3840x2160" };

    private readonly LauncherSettings _settings;

    public SettingsWindow(LauncherSettings settings)
    {
        InitializeComponent();
        _settings = settings;

        WowPathBox.Text = settings.WowPath;
        CloseOnLaunchCheck.IsChecked = settings.CloseOnLaunch;

        // Select the saved resolution; anything not in the list falls back to 1920x1080.
        for (var i = 0; i < ResolutionBox.Items.Count; i++)
        {
            // Items are matched by their Content text, so the saved string must equal an entry
            // exactly, case included.
            if (ResolutionBox.Items[i] is System.Windows.Controls.ComboBoxItem item &&
                item.Content?.ToString() == settings.Resolution)
            {
                ResolutionBox.SelectedIndex = i;
                break;
            }
        }
        // Index 4 is the fifth ComboBox item; this holds only while the XAML list keeps its
        // current order.
        if (ResolutionBox.SelectedIndex == -1) ResolutionBox.SelectedIndex = 4; // 1920x1080
    }

    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => DragMove();

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Pick the client folder. Filtered to WoW.exe because that is what a player is actually looking
    /// for — and whatever they pick, the folder that contains it is stored, never the file itself.
    /// </summary>
    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var folder = BrowseForClientFolder();
        if (folder is not null) WowPathBox.Text = folder;
    }

    /// <summary>The folder of the WoW.exe the player picks, or null when the dialog is closed.</summary>
    public static string? BrowseForClientFolder()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Select WoW.exe",
            Filter = "WoW Executable|WoW.exe",
            FileName = "WoW.exe",
            RestoreDirectory = true
        };

        if (dialog.ShowDialog() != true) return null;

        return Path.GetDirectoryName(dialog.FileName);
    }

    private void ClearCache_Click(object sender, RoutedEventArgs e)
    {
        var root = WowPathBox.Text.Trim();
        if (!LauncherSettings.IsUsableClientRoot(root))
        {
            CacheStatusText.Text = "Set a valid client folder first.";
            return;
        }

        var cache = Path.Combine(root, "Cache");
        if (!Directory.Exists(cache)) { CacheStatusText.Text = "Cache folder not found."; return; }

        try
        {
            var removed = 0;
            foreach (var file in Directory.GetFiles(cache, "*", SearchOption.AllDirectories))
            {
                // Files are deleted one by one so a single locked file does not stop the rest from
                // going.
                try { File.Delete(file); removed++; }
                catch { /* in use by a running client — leave it */ }
            }
            // Only top-level folders under Cache are removed, each recursively; the Cache folder
            // itself stays.
            foreach (var dir in Directory.GetDirectories(cache))
            {
                try { Directory.Delete(dir, true); } catch { }
            }
            // "Cleared." is shown even when some files or folders could not be removed; the
            // removed count is not displayed.
            CacheStatusText.Text = "Cleared.";
        }
        catch (Exception ex)
        {
            // Reached if listing the cache fails, for example when the folder vanishes or access
            // is denied.
            CacheStatusText.Text = "Error: " + ex.Message;
        }
    }

    /// <summary>Set when the player asked for a repair and the settings were saved.</summary>
    public bool RepairRequested { get; private set; }

    private void Repair_Click(object sender, RoutedEventArgs e)
    {
        if (!LauncherSettings.IsUsableClientRoot(WowPathBox.Text.Trim()))
        {
            CacheStatusText.Text = "Set a valid client path first.";
            return;
        }

        // A slow thing done on the player's own disk, so it gets a plain confirmation first.
        var answer = MessageBox.Show(this,
            "Repair checks every file the launcher installed against the server and re-downloads " +
            "anything that does not match.\n\n" +
            "It hashes the whole client, which takes several minutes and works the disk hard. Close " +
            "the game first. Your addons, settings and screenshots are left alone.\n\n" +
            "Run a repair now?",
            "Repair client", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (answer != MessageBoxResult.Yes) return;

        // Set before saving so the flag is already on if the save succeeds; Save_Click turns it
        // off on any failure.
        RepairRequested = true;
        // Repair goes through the normal save, so the dialog closes with DialogResult true only
        // when the save works.
        Save_Click(sender, e);
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var path = WowPathBox.Text.Trim();

        // An empty path is allowed (clears the selection); a non-empty one must actually be a
        // client.
        if (path.Length > 0 && !LauncherSettings.IsUsableClientRoot(path))
        {
            CacheStatusText.Text = "That folder does not exist. Use Browse to pick your WoW.exe.";
            // Cleared so a repair asked for just before cannot outlive a save that did not happen.
            RepairRequested = false;
            return;
        }

        _settings.WowPath = path;
        _settings.CloseOnLaunch = CloseOnLaunchCheck.IsChecked == true;
        // With nothing selected the previous resolution is kept unchanged.
        if (ResolutionBox.SelectedItem is System.Windows.Controls.ComboBoxItem c)
            _settings.Resolution = c.Content?.ToString() ?? "1920x1080";

        // Mirror the resolution into the game's own config so it starts at the chosen size.
        ApplyResolutionToConfig(path, _settings.Resolution);

        var error = _settings.Save();
        if (error is not null)
        {
            // Stay open and say what went wrong rather than closing as if the save worked.
            MessageBox.Show(this, "Could not save your settings:\n\n" + error, "Settings",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            RepairRequested = false;
            return;
        }
        DialogResult = true;
        Close();
    }

    private static void ApplyResolutionToConfig(string wowPath, string resolution)
    {
        var parts = resolution.Split('x');
        // A value without exactly one 'x' leaves the game config untouched; "1920x1080" splits
        // into "1920" and "1080".
        if (parts.Length != 2) return;

        ClientConfig.SetConfigValues(wowPath,
            new[] { ("gxResolution", $"{parts[0]}x{parts[1]}") });
    }
}
