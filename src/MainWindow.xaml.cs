/*
 * Runs three jobs: start, play and repair. Each goes through RunAsync, which disables Play and
 * Settings while it runs and turns a failure into a log line, a status text and a message box. On
 * start, the window reports a launcher update that did not take, fetches server status, news and
 * the patch manifest together, and may offer a launcher update. Play makes sure a client folder is
 * set, downloads outdated files one by one, applies the client config and starts WoW.exe. The
 * manifest is cached in _manifest across the three jobs, and _cts is cancelled when the window
 * closes.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Navigation;
using Microsoft.Win32;

namespace EclipseLauncher;

/// <summary>
/// The launcher's window: server status, news, the progress of the work running, and the Play and
/// Settings buttons.
/// </summary>
public partial class MainWindow : Window
{
    private readonly PatcherService _patcher = new();
    private readonly ClientInstaller _installer;
    /// <summary>
    /// Loaded once, when the window is created. SetUpClientAsync writes WowPath back and saves. The
    /// same instance is handed to SettingsWindow.
    /// </summary>
    private readonly LauncherSettings _settings = LauncherSettings.Load();

    // Handed to the installer and the downloads; closing the window cancels them.
    private readonly CancellationTokenSource _cts = new();

    /// <summary>
    /// Null until a fetch succeeds. PlayAsync fetches again while it is null, and RepairAsync
    /// always replaces it.
    /// </summary>
    private PatchManifest? _manifest;

    // The launcher update that this start was meant to be, when it did not take; not offered again.
    private string? _failedUpdateHash;

    public MainWindow()
    {
        InitializeComponent();
        // The installer shares this window's PatcherService. A field initializer cannot refer to
        // another instance field, so the installer is built here.
        _installer = new ClientInstaller(_patcher);
    }

    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => DragMove();

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// In-flight installs and downloads then end with OperationCanceledException, which RunAsync
    /// swallows only because IsCancellationRequested is now true.
    /// </summary>
    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e) => _cts.Cancel();

    /// <summary>
    /// These handlers are async void, so RunAsync catches the work's failures to keep exceptions
    /// from escaping them.
    /// </summary>
    private async void Window_Loaded(object sender, RoutedEventArgs e) => await RunAsync("Start", StartAsync);

    private async void Play_Click(object sender, RoutedEventArgs e) => await RunAsync("Play", PlayAsync);

    private async void Settings_Click(object sender, RoutedEventArgs e)
    {
        var window = new SettingsWindow(_settings) { Owner = this };
        // Repair starts only after the modal dialog has closed with true and the player asked for
        // it.
        if (window.ShowDialog() == true && window.RepairRequested)
            await RunAsync("Repair", RepairAsync);
    }

    private void NewsLink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        try
        {
            // UseShellExecute opens the link with its default handler instead of treating the URL
            // as an executable.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log.Error("Could not open " + e.Uri, ex);
        }
        // Marks the navigation as handled, so the link does not also try to navigate on its own.
        e.Handled = true;
    }

    /// <summary>
    /// Runs one piece of work with the buttons disabled. A failure is logged and shown, and the
    /// window stays usable.
    /// </summary>
    private async Task RunAsync(string what, Func<Task> work)
    {
        // With both buttons off, a second click cannot start overlapping work on the same manifest
        // and client folder.
        PlayButton.IsEnabled = SettingsButton.IsEnabled = false;
        try
        {
            await work();
        }
        catch (OperationCanceledException) when (_cts.IsCancellationRequested)
        {
            // The window is closing.
        }
        catch (Exception ex)
        {
            // The label names the job, for example "Play failed." in both the log and the status
            // text.
            Log.Error(what + " failed", ex);
            ProgressText.Text = what + " failed.";
            MessageBox.Show(this, what + " failed:\n\n" + ex.Message, what,
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // Runs on success, failure and cancellation alike, so the buttons always come back.
            PlayButton.IsEnabled = SettingsButton.IsEnabled = true;
        }
    }

    private async Task StartAsync()
    {
        // Runs before anything else on each start.
        SelfUpdater.CleanUpAfterUpdate();

        // Element 0 is the exe path, so it is dropped. The call gives back a hash only when the
        // update flag comes with a hash that is not the running exe's; otherwise it gives null.
        _failedUpdateHash = await SelfUpdater.GetFailedUpdateTargetAsync(Environment.GetCommandLineArgs()[1..]);
        if (_failedUpdateHash != null)
        {
            Log.Warn("The launcher update to " + _failedUpdateHash + " did not take effect");
            MessageBox.Show(this, "The launcher update did not take effect. This version carries on.",
                "Launcher update", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        ProgressText.Text = "Contacting the server...";
        // Status and news are started without awaiting, so all three requests run at once; the
        // manifest is awaited first because everything after depends on it.
        var status = _patcher.FetchServerStatusAsync();
        var news = _patcher.FetchNewsAsync();
        _manifest = await _patcher.FetchManifestAsync();

        ShowStatus(await status);
        // Manifest news comes first, then news.json items; a missing source adds nothing. For
        // example, 2 manifest items and 3 news items give a list of 5.
        NewsList.ItemsSource = (_manifest?.News ?? new()).Concat((await news)?.News ?? new()).ToList();

        // Null means the fetch failed. Status and news are already shown, but no launcher update
        // is offered.
        if (_manifest == null)
        {
            ProgressText.Text = Unreachable();
            return;
        }

        // On Restarting, "Ready." is not shown.
        if (await UpdateLauncherAsync(_manifest.Launcher) == SelfUpdateOutcome.Restarting)
            return;

        ProgressText.Text = "Ready.";
    }

    private void ShowStatus(ServerStatus? status)
    {
        // A missing player count reads "unknown", e.g. "Eclipse: online  -  players: unknown  -
        // uptime: 3h".
        StatusText.Text = status == null
            ? "Server status unavailable."
            : $"{status.Name}: {(status.Online ? "online" : "offline")}  -  " +
              $"players: {status.Players?.ToString() ?? "unknown"}  -  uptime: {status.Uptime}";
    }

    /// <summary>
    /// For example "Could not reach the update server: HTTP 404".
    /// </summary>
    private string Unreachable() => "Could not reach the update server: " + _patcher.LastFetchError;

    /// <summary>
    /// Offers the manifest's launcher update, unless it is the running exe or the update that did not
    /// take on this start.
    /// </summary>
    private async Task<SelfUpdateOutcome> UpdateLauncherAsync(LauncherUpdate? update)
    {
        // Availability is false for null, a malformed hash, a blank URL or the running exe's own
        // hash, so update! is non-null past this point. The hash comparison ignores case, so
        // upper- and lowercase hex match.
        if (!await SelfUpdater.IsUpdateAvailableAsync(update) ||
            update!.Sha256.Equals(_failedUpdateHash, StringComparison.OrdinalIgnoreCase))
            return SelfUpdateOutcome.NotNeeded;

        var answer = MessageBox.Show(this,
            $"Launcher version {update.Version} is available.\n\n{update.Notes}\n\nUpdate now?",
            "Launcher update", MessageBoxButton.YesNo, MessageBoxImage.Question);
        // Any answer but Yes counts as declined.
        if (answer != MessageBoxResult.Yes)
            return SelfUpdateOutcome.Declined;

        var outcome = await SelfUpdater.TryUpdateAsync(update, DownloadProgress("Updating the launcher"), _cts.Token);
        Log.Info("Launcher update: " + outcome);
        return outcome;
    }

    private async Task PlayAsync()
    {
        // SetUpClientAsync runs only when the saved path is not usable: empty, relative or
        // missing. If the player cancels the picker, Play ends quietly.
        if (!LauncherSettings.IsUsableClientRoot(_settings.WowPath) && !await SetUpClientAsync())
            return;

        // A fetch happens only when the one at start failed.
        _manifest ??= await _patcher.FetchManifestAsync();
        if (_manifest == null)
        {
            ProgressText.Text = Unreachable();
            MessageBox.Show(this, Unreachable(), "Play", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var outdated = await _patcher.GetOutdatedFilesAsync(_manifest, _settings.WowPath);
        // Files are fetched one at a time, each labelled with its place, e.g. "Patching
        // Data/patch-4.MPQ (1/3)". Closing the window cancels the current download through the
        // token.
        for (int i = 0; i < outdated.Count; i++)
        {
            await _patcher.DownloadFileAsync(outdated[i], _settings.WowPath,
                DownloadProgress($"Patching {outdated[i].Path} ({i + 1}/{outdated.Count})"), _cts.Token);
        }

        // Applied after patching and on every Play. It points the client at the server and removes
        // the stock addons.
        ClientConfig.Apply(_settings.WowPath);

        var exe = Path.Combine(_settings.WowPath, "WoW.exe");
        Log.Info("Starting " + exe);
        // The working directory is the client folder, so the game starts from its own folder.
        Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = _settings.WowPath, UseShellExecute = true });
        ProgressText.Text = "The game is running.";

        // Close raises Window_Closing, which cancels _cts.
        if (_settings.CloseOnLaunch)
            Close();
    }

    /// <summary>
    /// The install picker, then the install or the folder already on disk. False when the player
    /// cancelled.
    /// </summary>
    private async Task<bool> SetUpClientAsync()
    {
        var (choice, folder) = PickInstall();
        if (choice == InstallChoice.Cancelled)
            return false;

        if (choice == InstallChoice.Install)
        {
            // With no install manifest, the throw carries the unreachable text, which RunAsync
            // shows.
            var install = await _patcher.FetchInstallManifestAsync()
                          ?? throw new InvalidOperationException(Unreachable());
            await _installer.InstallAsync(install, folder, InstallProgressBar(), _cts.Token);
        }

        // The setting changes only after a successful install. If InstallAsync throws, the saved
        // path stays as it was.
        _settings.WowPath = folder;
        // Save returns null on success and error text on failure. A failure is only a warning:
        // Play continues with the folder held in memory.
        var error = _settings.Save();
        if (error is not null)
            MessageBox.Show(this, "Could not save your settings:\n\n" + error, "Settings",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        return true;
    }

    private (InstallChoice Choice, string Folder) PickInstall()
    {
        var answer = MessageBox.Show(this,
            "No game client is set up yet.\n\n" +
            "Yes: install the game into a folder of your choice.\n" +
            "No: use a client that is already on this computer.",
            "Install the game", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);

        // Yes followed by a cancelled folder dialog falls through to Cancelled.
        if (answer == MessageBoxResult.Yes)
        {
            var dialog = new OpenFolderDialog { Title = "Choose where to install the game" };
            if (dialog.ShowDialog(this) == true)
                return (InstallChoice.Install, dialog.FolderName);
        }
        else if (answer == MessageBoxResult.No && SettingsWindow.BrowseForClientFolder() is { } folder)
        {
            return (InstallChoice.UseExisting, folder);
        }

        // The empty folder goes with Cancelled and is never used.
        return (InstallChoice.Cancelled, "");
    }

    private async Task RepairAsync()
    {
        // Both manifests are fetched fresh. The patch manifest replaces the cache, so a later Play
        // uses it too.
        var install = await _patcher.FetchInstallManifestAsync() ?? throw new InvalidOperationException(Unreachable());
        _manifest = await _patcher.FetchManifestAsync() ?? throw new InvalidOperationException(Unreachable());

        var result = await _installer.RepairAsync(install, _manifest, _settings.WowPath, InstallProgressBar(), _cts.Token);
        Log.Info($"Repair: {result.FilesRepaired} of {result.FilesChecked} file(s) repaired, {result.BytesDownloaded} bytes");

        ProgressText.Text = "Repair finished.";
        MessageBox.Show(this,
            result.FoundNothing
                ? "No problems found."
                : $"Repaired {result.FilesRepaired} of {result.FilesChecked} files checked.",
            "Repair client", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void ShowProgress(InstallProgress p)
    {
        ProgressText.Text = p.Label;
        ProgressMeter.Value = p.Fraction;
    }

    /// <summary>
    /// Progress&lt;T&gt; posts to the context it was created in. These are built on the UI thread,
    /// so ShowProgress can touch controls.
    /// </summary>
    private IProgress<InstallProgress> InstallProgressBar() => new Progress<InstallProgress>(ShowProgress);

    /// <summary>
    /// For 52,428,800 of 104,857,600 bytes this shows "label  -  50 / 100 MB" at 0.5. A zero Total
    /// gives 0 rather than a division by zero.
    /// </summary>
    private IProgress<(long Downloaded, long Total)> DownloadProgress(string label) =>
        new Progress<(long Downloaded, long Total)>(p => ShowProgress(new InstallProgress(
            $"{label}  -  {p.Downloaded / (1024.0 * 1024):F0} / {p.Total / (1024.0 * 1024):F0} MB",
            p.Total > 0 ? (double)p.Downloaded / p.Total : 0)));
}
