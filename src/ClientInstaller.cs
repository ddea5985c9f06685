using System.IO;
using System.IO.Compression;

namespace EclipseLauncher
{
    // Builds the client from scratch, then repairs it without starting over.
    //
    // The client is distributed as parts, see InstallManifest. A part is a zip of the game
    // folder itself, so once a part has been downloaded and checked it is simply extracted
    // over the folder. InstallState records which parts have been put in place, so an
    // interruption costs the part being worked on rather than the whole thing, and
    // extraction overwrites rather than appends.
    //
    // The download here uses the same resume and verify path as a patch.
    public class ClientInstaller
    {
        readonly PatcherService _patcher;

        public ClientInstaller(PatcherService patcher)
        {
            _patcher = patcher;
        }

        public async Task InstallAsync(
            InstallManifest install,
            string targetRoot,
            IProgress<InstallProgress> progress,
            CancellationToken ct)
        {
            // The folder is created only when the first check fails, and checked again afterwards,
            // so a path that stays unusable after creation fails here rather than partway through
            // a download.
            if (!LauncherSettings.IsUsableClientRoot(targetRoot))
            {
                // The folder can only be missing here when someone typed a path that doesn't exist.
                Directory.CreateDirectory(targetRoot);
                if (!LauncherSettings.IsUsableClientRoot(targetRoot))
                    throw new IOException($"'{targetRoot}' is not a usable install folder. Pick a full path such as C:\\Games\\Eclipse.");
            }

            var state = InstallState.Load(targetRoot);
            if (state.Version != install.Version)
            {
                // An interrupted install of version X picked up against version Y.
                // Every archive is still checked against its own sha256 below, so a
                // part made for the other version is re-fetched rather than trusted.
                if (state.Extracted.Count > 0)
                    Log.Info($"Install state is for {state.Version} but the server is on {install.Version}, re-checking parts");
                // Only the version is replaced. Extracted entries are kept, so a part whose sha256
                // is the same in both versions is not fetched again.
                state.Version = install.Version;
            }

            // Already extracted: same version, and the archive still has the sha256 it was
            // extracted with. A different sha256 for the same name means the part changed on
            // the server, so it has to come again.
            var todo = install.Archives
                              .Where(a => !state.Extracted.TryGetValue(a.Name, out var sha) ||
                                          !sha.Equals(a.Sha256, StringComparison.OrdinalIgnoreCase))
                              .ToList();

            // Counts parts that are already in place. With 10 parts and 3 left to do, the log line
            // says 7 of 10.
            int already = install.Archives.Count - todo.Count;
            if (already > 0)
                Log.Info($"Resuming install: {already} of {install.Archives.Count} part(s) already extracted");

            // Runs before anything is downloaded, so a drive that is too small is refused before a
            // single byte is fetched.
            CheckFreeSpace(install, todo, targetRoot);

            // Only the remaining parts count toward the total, so a resumed install starts its
            // progress at zero over the smaller amount.
            long totalBytes = todo.Sum(a => a.Size);
            long doneBytes = 0;
            Log.Info($"Installing {install.Version} into {targetRoot}: {todo.Count} part(s), {totalBytes / (1024.0 * 1024):F0} MB to download");

            for (int i = 0; i < todo.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var archive = todo[i];
                string label = $"Downloading game files ({i + 1}/{todo.Count})";
                // Bytes from earlier parts in this run. Progress for a part is reported from here,
                // so the bar never moves backward when a new part starts.
                long partStart = doneBytes;

                await DownloadPartAsync(archive, targetRoot, label, partStart, totalBytes, progress, ct);

                var partPath = PartPath(targetRoot, archive);
                try
                {
                    progress.Report(new InstallProgress(
                        $"Extracting game files ({i + 1}/{todo.Count})",
                        totalBytes > 0 ? (double)(partStart + archive.Size) / totalBytes : 0));
                    ExtractPart(partPath, targetRoot, members: null, ct);
                }
                finally
                {
                    // The part is no longer needed once its contents are on disk, so its space
                    // goes back immediately. The free-space check counts on this: holding every
                    // archive as well as the extracted copy would not fit.
                    PatcherService.TryDelete(partPath);
                }

                doneBytes += archive.Size;
                // State is saved only after extraction succeeds and the part is deleted. A failure
                // before this point leaves the part unrecorded, and the next run fetches it again.
                state.Extracted[archive.Name] = archive.Sha256;
                state.Save(targetRoot);
            }

            TryRemoveScratchDir(targetRoot);
            Log.Info($"Install of {install.Version} finished");
        }

        // base is where the parts are downloaded, inside the client folder. Every part is
        // deleted the moment it has been extracted, so by the time this runs the folder is
        // normally empty. Anything else left there is the user's, so the folder is only
        // removed when it is empty.
        static void TryRemoveScratchDir(string root)
        {
            try
            {
                var dir = Path.Combine(root, "base");
                if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any())
                    Directory.Delete(dir);
            }
            catch
            {
                // Leftover scratch folder is harmless.
            }
        }

        static void CheckFreeSpace(InstallManifest install, List<InstallArchive> todo, string targetRoot)
        {
            // Room for one part on top of the extracted client, since only one part is on disk at
            // a time. For 20 GB in total with a largest part of 2 GB, 22 GB must be free. Parts a
            // resumed install has already extracted take up their room already.
            long largestPart = install.Archives.Count > 0 ? install.Archives.Max(a => a.Size) : 0;
            long onDisk = install.Archives.Except(todo).Sum(a => a.Files.Sum(f => f.Size));
            long required = install.TotalSize - onDisk + largestPart;

            long free;
            try
            {
                // GetFullPath first, so a relative path resolves to the drive it actually lands
                // on.
                var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(targetRoot))!);
                free = drive.AvailableFreeSpace;
            }
            catch (Exception ex)
            {
                // Not worth refusing to install when the drive cannot be interrogated
                // (network share, subst drive). At worst the extraction fails with its own clear error.
                Log.Warn($"Could not check free space on {targetRoot}: {ex.Message}");
                return;
            }

            if (free >= required)
                return;

            throw new IOException(
                $"Not enough free space. The client needs {required / (1024.0 * 1024 * 1024):F1} GB " +
                $"(including {largestPart / (1024.0 * 1024):F0} MB of working room) but only {free / (1024.0 * 1024 * 1024):F1} GB is free on this drive.");
        }

        /// <summary>
        /// The part is resolved under the client root, so a part name that climbs out of the folder
        /// cannot place the download elsewhere.
        /// </summary>
        static string PartPath(string targetRoot, InstallArchive archive) =>
            PatcherService.ResolveUnderRoot(targetRoot, Path.Combine("base", archive.Name));

        static async Task DownloadPartAsync(
            InstallArchive archive, string targetRoot, string label,
            long offsetBytes, long totalBytes,
            IProgress<InstallProgress> progress, CancellationToken ct)
        {
            var sub = new MegabyteProgress(bytes =>
            {
                long overall = offsetBytes + bytes;
                double fraction = totalBytes > 0 ? (double)overall / totalBytes : 0;
                progress.Report(new InstallProgress(
                    $"{label}  -  {overall / (1024.0 * 1024):F0} / {totalBytes / (1024.0 * 1024):F0} MB",
                    fraction));
            });

            await PatcherService.DownloadVerifiedAsync(
                archive.Url, PartPath(targetRoot, archive), archive.Sha256, archive.Size,
                archive.Name, targetRoot, sub, ct);
        }

        // members is null to extract everything, or the set of zip entry names to extract
        // and nothing else. Repair needs only the latter, and needs it because a part
        // carries many files rather than one.
        static void ExtractPart(string partPath, string targetRoot, HashSet<string>? members, CancellationToken ct)
        {
            string fullRoot = Path.GetFullPath(targetRoot);
            int extracted = 0;

            using var zip = ZipFile.OpenRead(partPath);
            foreach (var entry in zip.Entries)
            {
                ct.ThrowIfCancellationRequested();

                // An entry with an empty Name is a folder. Folders are created as needed from each
                // file's parent path.
                if (string.IsNullOrEmpty(entry.Name)) // directory entry
                    continue;
                // Compared with the HashSet's own comparer. Repair builds it ignoring case, so a
                // manifest path that differs only in case from the zip entry still matches.
                if (members != null && !members.Contains(entry.FullName))
                    continue;

                // A zip can record any path it likes, including one that climbs out of the
                // folder. Refuse it rather than writing it there.
                var dest = Path.GetFullPath(Path.Combine(fullRoot, entry.FullName));
                if (!PatcherService.IsUnderRoot(fullRoot, dest))
                    throw new InvalidDataException($"{Path.GetFileName(partPath)} contains an entry that escapes the client folder: {entry.FullName}");

                var parent = Path.GetDirectoryName(dest);
                if (parent != null) Directory.CreateDirectory(parent);
                entry.ExtractToFile(dest, overwrite: true);
                extracted++;
            }

            // The count is checked only for repair. A full extract has nothing to compare against.
            if (members != null && extracted != members.Count)
            {
                throw new InvalidDataException(
                    $"{Path.GetFileName(partPath)} was expected to contain {members.Count} file(s) " +
                    $"to repair but only {extracted} were found. The server's install.json and its " +
                    "archives are out of step.");
            }
        }

        // Re-syncs an existing client to the currently published files without starting over.
        //
        // Every file the server says should be there is hashed: the base files listed in the
        // install manifest that no patch replaces, then the files listed in the patch manifest.
        //
        // A part has to be downloaded as a whole, but only the entries that are wrong are
        // extracted from it, and a part holding nothing wrong is not downloaded at all. Every
        // throw cancels cleanly, so this is also the recovery path from a cancelled or failed
        // install: it downloads only what is still wrong, never the whole client again.
        //
        // Nothing is removed. A file the server no longer lists is left where it is.
        public async Task<RepairResult> RepairAsync(
            InstallManifest install,
            PatchManifest patch,
            string clientRoot,
            IProgress<InstallProgress> progress,
            CancellationToken ct)
        {
            if (!LauncherSettings.IsUsableClientRoot(clientRoot))
                throw new IOException($"'{clientRoot}' is not a usable client folder. Set it in Settings and try again.");

            // Which part each base file comes from, for grouping the files to repair by part.
            var owner = new Dictionary<string, InstallArchive>(StringComparer.OrdinalIgnoreCase);
            foreach (var archive in install.Archives)
                foreach (var file in archive.Files)
                    owner[file.Path] = archive;

            // The total comes from file_count rather than from counting the lists, so if the
            // manifest's count disagrees the percentage can fall short of or pass 50%.
            int total = install.FileCount + patch.Files.Count;
            int checkedSoFar = 0;

            void Checked(string path)
            {
                checkedSoFar++;
                // Verification reports every 25 files and once at the end. Hashing is the first
                // half of the bar, from 0 to 0.5.
                if (checkedSoFar % 25 == 0 || checkedSoFar == total)
                {
                    progress.Report(new InstallProgress(
                        $"Verifying {checkedSoFar} / {total} files  -  {path}",
                        total > 0 ? (double)checkedSoFar / total * 0.5 : 0));
                }
            }

            // A base file that a patch replaces is checked against the patch below instead, so
            // repair never puts the older base copy back over it.
            var patched = patch.Files.Select(f => f.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);

            var badBase = new List<InstallFile>();
            foreach (var archive in install.Archives)
            {
                foreach (var file in archive.Files)
                {
                    ct.ThrowIfCancellationRequested();
                    if (!patched.Contains(file.Path) && !await MatchesAsync(PatcherService.ResolveUnderRoot(clientRoot, file.Path), file.Sha256))
                        badBase.Add(file);
                    Checked(file.Path);
                }
            }

            var badPatch = new List<PatchFile>();
            foreach (var file in patch.Files)
            {
                ct.ThrowIfCancellationRequested();
                if (!await MatchesAsync(PatcherService.ResolveUnderRoot(clientRoot, file.Path), file.Sha256))
                    badPatch.Add(file);
                Checked(file.Path);
            }

            Log.Info($"Repair checked {total} file(s): {badBase.Count} base and {badPatch.Count} patch file(s) need replacing");

            // Nothing is downloaded when every file matches, so a repair of a sound client only
            // costs the hashing.
            if (badBase.Count == 0 && badPatch.Count == 0)
                return new RepairResult(total, 0, 0);

            // Parts to download, each with the entries inside it that need extracting.
            // Parts holding nothing wrong are not downloaded at all.
            var parts = badBase
                .GroupBy(f => owner[f.Path].Name, StringComparer.OrdinalIgnoreCase)
                .Select(g => (archive: owner[g.First().Path], members: g.Select(f => f.Path).ToHashSet(StringComparer.OrdinalIgnoreCase)))
                .ToList();

            // A whole part counts toward the size even when only one entry in it is wrong, because
            // the part has to be downloaded in full.
            long repairBytes = parts.Sum(p => p.archive.Size) + badPatch.Sum(f => f.Size);
            long doneBytes = 0;
            Log.Info($"Repair will download {parts.Count} part(s) and {badPatch.Count} patch file(s), {repairBytes / (1024.0 * 1024):F0} MB");

            int step = 0;
            int steps = parts.Count + badPatch.Count;

            foreach (var (archive, members) in parts)
            {
                ct.ThrowIfCancellationRequested();
                step++;
                string label = $"Repairing game files ({step}/{steps})";

                await DownloadForRepairAsync(archive, clientRoot, label, doneBytes, repairBytes, progress, ct);
                var partPath = PartPath(clientRoot, archive);
                try
                {
                    // Only the bad entries are written, so files that already match are not
                    // touched.
                    ExtractPart(partPath, clientRoot, members, ct);
                }
                finally
                {
                    PatcherService.TryDelete(partPath);
                }

                doneBytes += archive.Size;
            }

            foreach (var f in badPatch)
            {
                ct.ThrowIfCancellationRequested();
                step++;
                long fileStart = doneBytes;
                var sub = new Progress<(long done, long total)>(p =>
                {
                    // Patch files carry on from where the part downloads left off, within the
                    // second half of the bar.
                    long overall = fileStart + p.done;
                    progress.Report(new InstallProgress(
                        $"Repairing {f.Path} ({step}/{steps})",
                        0.5 + (repairBytes > 0 ? (double)overall / repairBytes * 0.5 : 0)));
                });
                await _patcher.DownloadFileAsync(f, clientRoot, sub, ct);
                doneBytes += f.Size;
            }

            TryRemoveScratchDir(clientRoot);
            return new RepairResult(total, badBase.Count + badPatch.Count, repairBytes);
        }

        async Task DownloadForRepairAsync(
            InstallArchive archive, string clientRoot, string label,
            long offsetBytes, long totalBytes,
            IProgress<InstallProgress> progress, CancellationToken ct)
        {
            var sub = new MegabyteProgress(bytes =>
            {
                long overall = offsetBytes + bytes;
                progress.Report(new InstallProgress(
                    $"{label}  -  {overall / (1024.0 * 1024):F0} / {totalBytes / (1024.0 * 1024):F0} MB",
                    0.5 + (totalBytes > 0 ? (double)overall / totalBytes * 0.5 : 0)));
            });

            await PatcherService.DownloadVerifiedAsync(
                archive.Url, PartPath(clientRoot, archive), archive.Sha256, archive.Size,
                archive.Name, clientRoot, sub, ct);
        }

        static async Task<bool> MatchesAsync(string path, string expectedSha256)
        {
            // A missing file is treated as a mismatch, so it gets fetched like any other bad file.
            if (!File.Exists(path)) return false;
            try
            {
                var hash = await PatcherService.ComputeSha256Async(path);
                return hash.Equals(expectedSha256, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                Log.Warn($"Could not hash {path}: {ex.Message}");
                // A file that cannot be read counts as wrong, so repair replaces it instead of
                // stopping.
                return false;
            }
        }

        // Collapses per-chunk progress into one report per megabyte, plus the final one.
        sealed class MegabyteProgress : IProgress<(long done, long total)>
        {
            readonly Action<long> _forward;
            long _lastMb = -1;

            public MegabyteProgress(Action<long> forward) => _forward = forward;

            public void Report((long done, long total) value)
            {
                long mb = value.done / (1024 * 1024);
                // Skips reports within the same megabyte, but the last report always goes through,
                // so the bar reaches its end.
                if (mb == _lastMb && value.done != value.total) return;
                _lastMb = mb;
                _forward(value.done);
            }
        }
    }
}
