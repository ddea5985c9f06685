using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;

namespace EclipseLauncher;

/// <summary>
/// Keeps the launcher itself up to date.
///
/// The copy that is running cannot be deleted on Windows, but it can be renamed. Swap the bytes
/// out from under it, start the new copy, and let the old one exit. The first launch after a swap
/// deletes the leftover file.
/// </summary>
public static class SelfUpdater
{
    public static Version CurrentVersion =>
        Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0, 0);

    /// <summary>
    /// Switch marking a process started by TryUpdateAsync. It carries the hash the swap was meant to
    /// produce, so a restarted launcher can tell whether the bytes that actually started match it.
    /// Absent on every ordinary launch.
    /// </summary>
    public const string UpdatedFlag = "--updated";

    // Renamed aside after an update, then deleted the next time the launcher starts.
    private const string OldSuffix = ".old";

    // Downloaded next to the running exe, then moved into place once verified.
    private const string NewSuffix = ".new";

    // One hash per process. The result cannot change while we are running, because doing so means
    // an update has already been applied, and that is when the process restarts.
    private static string? s_ownHash;
    private static readonly SemaphoreSlim s_hashLock = new(1, 1);

    /// <summary>
    /// Hash of the executable that is running right now, or null if it cannot be read.
    ///
    /// This exists separately from <see cref="CurrentVersion"/> because the version label can
    /// disagree with the bytes that were actually built. The hash cannot: a replaced binary has a
    /// different hash whatever its label says.
    /// </summary>
    public static async Task<string?> GetOwnHashAsync()
    {
        // Fast path without the lock; the result is read again under the lock so only one caller
        // hashes the exe.
        if (s_ownHash != null)
            return s_ownHash;

        var exe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe))
            return null;

        await s_hashLock.WaitAsync();
        try
        {
            if (s_ownHash != null)
                return s_ownHash;

            // A failure is not cached, so a later call tries again.
            s_ownHash = await PatcherService.ComputeSha256Async(exe);
            Log.Info("Launcher exe sha256: " + s_ownHash);
            return s_ownHash;
        }
        catch (Exception ex)
        {
            Log.Error("Could not hash the running launcher at " + exe, ex);
            return null;
        }
        finally
        {
            s_hashLock.Release();
        }
    }

    /// <summary>Removes the .old file left behind by the previous update, if any.</summary>
    public static void CleanUpAfterUpdate()
    {
        var exe = Environment.ProcessPath;
        if (exe == null) return;

        PatcherService.TryDelete(exe + OldSuffix);
        // A .new here is a download or swap that never completed.
        PatcherService.TryDelete(exe + NewSuffix);
    }

    /// <summary>
    /// When this process was started by a swap that then failed, returns the hash that was expected.
    /// Null for an ordinary launch, or when the bytes running are the ones the swap was meant to
    /// produce.
    ///
    /// The hash of the running exe is compared rather than a version number, because only the
    /// bytes show which build actually started.
    /// </summary>
    public static async Task<string?> GetFailedUpdateTargetAsync(string[] args)
    {
        // Stops one short of the end because the flag needs a following value; a trailing flag
        // with nothing after it is ignored.
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (args[i] != UpdatedFlag)
                continue;

            var expected = args[i + 1];
            // Malformed input is treated as an ordinary launch rather than as a failed update.
            if (!IsSha256(expected))
                return null;

            var actual = await GetOwnHashAsync();
            if (actual == null)
                return null;           // cannot tell, so say nothing rather than something wrong

            return actual.Equals(expected, StringComparison.OrdinalIgnoreCase) ? null : expected;
        }

        return null;
    }

    /// <summary>
    /// True when the manifest offer is not the launcher already running.
    ///
    /// This compares hashes, not version numbers. A differing hash offers the update; a matching
    /// one stays out of the way.
    /// </summary>
    public static async Task<bool> IsUpdateAvailableAsync(LauncherUpdate? update)
    {
        if (update == null)
            return false;

        if (!IsSha256(update.Sha256) || string.IsNullOrWhiteSpace(update.Url))
        {
            Log.Warn($"Ignoring the launcher block: sha256='{update.Sha256}', url='{update.Url}'");
            return false;
        }

        var ownHash = await GetOwnHashAsync();
        if (ownHash == null)
            return false;   // cannot tell, so do not offer; the next check still gets a chance

        return !ownHash.Equals(update.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Exactly 64 hex characters in either case; null, empty or padded values fail.
    /// </summary>
    private static bool IsSha256(string? s)
        => s != null && s.Length == 64 && s.All(Uri.IsHexDigit);

    /// <summary>
    /// Downloads the update, swaps it in, and restarts.
    ///
    /// Returns <see cref="SelfUpdateOutcome.Restarting"/> when a new process has been started and the
    /// application has been asked to shut down, so the caller should do nothing further.
    /// </summary>
    public static async Task<SelfUpdateOutcome> TryUpdateAsync(LauncherUpdate update,
        IProgress<(long Downloaded, long Total)> progress, CancellationToken ct)
    {
        var exe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe))
            return SelfUpdateOutcome.Failed;

        var exeDir = Path.GetDirectoryName(exe);
        if (string.IsNullOrEmpty(exeDir))
            return SelfUpdateOutcome.Failed;

        var oldPath = exe + OldSuffix;
        var newPath = exe + NewSuffix;

        // Downloaded beside the running exe because a different drive would make the rename into
        // place impossible rather than just slow.
        try
        {
            // Passing exeDir as the root keeps the download confined to the launcher's own folder.
            await PatcherService.DownloadVerifiedAsync(update.Url, newPath, update.Sha256,
                update.Size, "launcher update", exeDir, progress, ct);
        }
        catch (OperationCanceledException)
        {
            // This also catches the TaskCanceledException from the caller's token.
            return SelfUpdateOutcome.Declined;
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Could not download the launcher update:\n\n" + ex.Message + "\n\n" +
                "Continuing with the current version.",
                "Launcher update", MessageBoxButton.OK, MessageBoxImage.Warning);
            return SelfUpdateOutcome.Failed;
        }

        try
        {
            // Clears the slot left by a previous update so the rename can succeed.
            PatcherService.TryDelete(oldPath);
            // Renaming a running exe works on Windows where deleting it would not.
            File.Move(exe, oldPath);      // rename the running exe out of the way
        }
        catch (Exception ex)
        {
            PatcherService.TryDelete(newPath);
            ReportSwapFailure(ex, update);
            return SelfUpdateOutcome.Failed;
        }

        try
        {
            File.Move(newPath, exe);       // new exe takes the old name
        }
        catch (Exception ex)
        {
            // Put the old one back so the user still has a working launcher.
            try { File.Move(oldPath, exe); } catch { }
            PatcherService.TryDelete(newPath);
            ReportSwapFailure(ex, update);
            return SelfUpdateOutcome.Failed;
        }

        try
        {
            // Start the new copy BEFORE shutting down, or the user finds the launcher closed but
            // never reopened.
            //
            // The expected hash goes in the argument so the new process can check which bytes
            // actually started.
            Process.Start(new ProcessStartInfo(exe, UpdatedFlag + " " + update.Sha256) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "The update was installed but the launcher could not restart:\n\n" + ex.Message + "\n\n" +
                "Please start it again manually.",
                "Launcher update", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        // WPF's normal shutdown path.
        Application.Current.Shutdown();
        return SelfUpdateOutcome.Restarting;
    }

    private static void ReportSwapFailure(Exception ex, LauncherUpdate update)
    {
        // UnauthorizedAccessException is the common one: an installer drops the launcher into
        // Program Files, where a non-admin app genuinely cannot write. There is no generic fix;
        // the user has to move the install or run as admin.
        var detail = ex is UnauthorizedAccessException
            ? "The launcher folder is not writable. If you installed into Program Files, " +
              "either move the launcher somewhere else or run it as administrator."
            : ex.Message;

        MessageBox.Show(
            $"Could not install launcher version {update.Version}.\n\n" + detail + "\n\n" +
            $"You can download it manually from:\n{update.Url}",
            "Launcher update", MessageBoxButton.OK, MessageBoxImage.Warning);
    }
}
