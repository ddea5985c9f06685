using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace EclipseLauncher;

/// <summary>
/// Fetches the remote manifests, status and news, and brings local client files in line with the
/// manifest by SHA-256, writing only inside the chosen client folder.
/// </summary>
public class PatcherService
{
    // LAUNCHER_SERVER_URL, read at each fetch, takes the place of the base, e.g. http://127.0.0.1:8080.
    private static string ServerBase =>
        Environment.GetEnvironmentVariable("LAUNCHER_SERVER_URL") is { Length: > 0 } url
            ? url.TrimEnd('/')
            : "https://landeto.example";

    private static string ManifestUrl => ServerBase + "/launcher/manifest.json";
    private static string InstallManifestUrl => ServerBase + "/launcher/install.json";
    private static string StatusUrl => ServerBase + "/status.json";
    private static string NewsUrl => ServerBase + "/news.json";

    // One connection pool for every request.
    //
    // The no-cache headers travel on every request so that caches along the way do not hand back
    // a stale copy.
    private static readonly HttpClient s_http = CreateClient();

    // Timeouts are applied per request: one shared HttpClient.Timeout would also cap the multi-gigabyte downloads.
    private static readonly TimeSpan SiteFetchTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan ManifestFetchTimeout = TimeSpan.FromSeconds(30);

    // How many times a download is tried before the failure is passed on.
    private const int DownloadAttempts = 4;

    // A live transfer writes constantly, so a silent connection this long is dead rather than slow.
    private static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(60);

    public string? LastFetchError { get; private set; }

    private static HttpClient CreateClient()
    {
        // Infinite here because each call carries its own token; a finite client timeout would
        // also cut off long downloads.
        var client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        // Many servers reject requests without a User-Agent. This also makes the request
        // identifiable in the server's access logs.
        try
        {
            client.DefaultRequestHeaders.UserAgent.ParseAdd(
                $"EclipseLauncher/{SelfUpdater.CurrentVersion} (+https://landeto.example)");
        }
        catch
        {
            // A malformed string cannot be allowed to stop the launcher starting.
        }

        // "no-store" is the strongest instruction there is; "no-cache" alone still permits reuse.
        client.DefaultRequestHeaders.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue
        {
            NoCache = true,
            NoStore = true
        };
        client.DefaultRequestHeaders.Pragma.ParseAdd("no-cache");

        return client;
    }

    // Makes every request's URL unique, so no cache along the route can answer it with a stored
    // copy. Timestamp and GUID are both there in case two requests share a tick; the timestamp
    // alone cannot tell them apart.
    private static string CacheBust(string url)
    {
        // Appends to an existing query string rather than starting a second one.
        string separator = url.Contains('?') ? "&" : "?";
        return $"{url}{separator}_t={DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}&_cb={Guid.NewGuid():N}";
    }

    public async Task<PatchManifest?> FetchManifestAsync()
    {
        var manifest = await FetchJsonAsync<PatchManifest>(ManifestUrl, "manifest");

        if (manifest != null)
            Log.Info($"Manifest ok: version={manifest.Version}, files={manifest.Files.Count}, " +
                     $"news={manifest.News.Count}, launcher={manifest.Launcher?.Version ?? "none"}");

        return manifest;
    }

    public async Task<InstallManifest?> FetchInstallManifestAsync()
    {
        var manifest = await FetchJsonAsync<InstallManifest>(InstallManifestUrl, "install manifest");

        if (manifest != null)
            Log.Info($"Install manifest ok: version={manifest.Version}, archives={manifest.Archives.Count}, " +
                     $"files={manifest.FileCount}, {manifest.TotalSize / 1_073_741_824.0:F2} GB extracted");

        return manifest;
    }

    public async Task<ServerStatus?> FetchServerStatusAsync()
    {
        using var cts = new CancellationTokenSource(SiteFetchTimeout);
        var (status, error) = await FetchJsonCoreAsync<ServerStatus>(StatusUrl, "server status", cts.Token);

        if (status != null)
            Log.Info($"Server status ok: name={status.Name}, online={status.Online}, " +
                     $"players={status.Players?.ToString() ?? "unknown"}, uptime={status.Uptime ?? "none"}");
        else
            Log.Warn("Server status unavailable: " + (error ?? "unknown error"));

        return status;
    }

    public async Task<NewsFeed?> FetchNewsAsync()
    {
        using var cts = new CancellationTokenSource(SiteFetchTimeout);
        var (feed, error) = await FetchJsonCoreAsync<NewsFeed>(NewsUrl, "news", cts.Token);

        if (feed != null)
            Log.Info($"News ok: {feed.News.Count} item(s)");
        else
            Log.Warn("News unavailable: " + (error ?? "unknown error"));

        return feed;
    }

    private async Task<T?> FetchJsonAsync<T>(string url, string label) where T : class
    {
        using var cts = new CancellationTokenSource(ManifestFetchTimeout);
        var (value, error) = await FetchJsonCoreAsync<T>(url, label, cts.Token);
        // Only manifest fetches set LastFetchError; status and news failures are logged and never
        // overwrite it.
        LastFetchError = error;
        return value;
    }

    private static async Task<(T? Value, string? Error)> FetchJsonCoreAsync<T>(
        string url, string label, CancellationToken ct) where T : class
    {
        // Starts empty so the JSON error handler can still preview whatever arrived before the
        // failure.
        string body = "";
        var sw = Stopwatch.StartNew();
        Log.Info($"Fetching {label} from {url}");

        try
        {
            using var response = await s_http.GetAsync(CacheBust(url), ct);
            // The body is read before the status check so a failed response can still be logged.
            body = await response.Content.ReadAsStringAsync(ct);
            sw.Stop();

            Log.Info($"{label} response: {HttpDiagnostics.DescribeResponse(response, sw.ElapsedMilliseconds)}");
            HttpDiagnostics.WarnOnClockSkew(response);

            if (!response.IsSuccessStatusCode)
            {
                string error = $"HTTP {(int)response.StatusCode}";
                Log.Warn($"{label} request failed with {error}. Body: {HttpDiagnostics.Preview(body, 500)}");
                return (null, error);
            }

            // Deserialisation is case-sensitive to the JsonPropertyName names; a literal "null"
            // body yields null rather than throwing.
            var value = JsonSerializer.Deserialize<T>(body);
            if (value == null)
            {
                Log.Warn($"{label} deserialised to null. Body: {HttpDiagnostics.Preview(body, 500)}");
                return (null, $"empty {label}");
            }

            return (value, null);
        }
        catch (JsonException ex)
        {
            Log.Error($"{label} is not valid JSON", ex);
            Log.Warn($"{label} body: {HttpDiagnostics.Preview(body, 500)}");
            return (null, "bad response format");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            Log.Warn($"{label} fetch timed out after {sw.ElapsedMilliseconds}ms");
            return (null, "timed out");
        }
        catch (Exception ex)
        {
            Log.Error($"{label} fetch failed after {sw.ElapsedMilliseconds}ms", ex);
            return (null, HttpDiagnostics.Summarise(ex));
        }
    }

    /// <summary>
    /// Returns files that are missing or whose hash differs; hashes are compared
    /// case-insensitively, so either hex case in the manifest matches. An empty manifest returns an
    /// empty list.
    /// </summary>
    public async Task<List<PatchFile>> GetOutdatedFilesAsync(PatchManifest manifest, string wowRoot)
    {
        var outdated = new List<PatchFile>();

        foreach (var file in manifest.Files)
        {
            // A manifest entry that points outside the client folder throws here rather than
            // being scanned.
            var localPath = ResolveUnderRoot(wowRoot, file.Path);

            if (!File.Exists(localPath))
            {
                outdated.Add(file);
                continue;
            }

            // Every existing file is hashed in full, so this scan reads the whole installed client
            // once.
            var hash = await ComputeSha256Async(localPath);
            if (!hash.Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
                outdated.Add(file);
        }

        return outdated;
    }

    public async Task DownloadFileAsync(PatchFile file, string wowRoot,
        IProgress<(long Downloaded, long Total)> progress, CancellationToken ct)
    {
        // PatchFile.Path comes from a remote manifest and must not be trusted as a filesystem path.
        var destPath = ResolveUnderRoot(wowRoot, file.Path);

        await DownloadVerifiedAsync(file.Url, destPath, file.Sha256, file.Size, file.Path, wowRoot, progress, ct);
    }

    // Confines a manifest-supplied path to the chosen client folder. Absolute paths, '..' traversal, and
    // drive-qualified paths all resolve outside the root and are rejected.
    public static string ResolveUnderRoot(string root, string relativePath)
    {
        if (string.IsNullOrWhiteSpace(root))
            throw new InvalidOperationException("No client folder is set, so there is nowhere to put '" + relativePath + "'.");

        var rootFull = Path.GetFullPath(root);
        // GetFullPath collapses "..", and Combine returns the second path alone when it is rooted,
        // so both forms end up outside the root and fail the check below.
        var candidate = Path.GetFullPath(Path.Combine(rootFull, relativePath));

        if (!IsUnderRoot(rootFull, candidate))
            throw new InvalidDataException(
                $"'{relativePath}' resolves to {candidate}, which is outside {rootFull}.");

        return candidate;
    }

    // True only for paths strictly inside root. A shared prefix is not enough: "WoW2" starts with "WoW".
    public static bool IsUnderRoot(string root, string fullPath)
    {
        // Appending the separator makes "C:\WoW" match "C:\WoW\x" but not "C:\WoW2\x", and makes
        // the root itself count as outside.
        var normalisedRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return fullPath.StartsWith(normalisedRoot, StringComparison.OrdinalIgnoreCase);
    }

    // Downloads a file to an exact path, verifying its hash before committing it. The path is taken
    // literally and only has to lie inside containingRoot.
    public static async Task DownloadVerifiedAsync(string url, string destPath, string expectedSha256,
        long expectedSize, string label, string? containingRoot,
        IProgress<(long Downloaded, long Total)> progress, CancellationToken ct)
    {
        // A root is required, because "confined to nowhere" means "confined to the process working directory".
        if (string.IsNullOrWhiteSpace(containingRoot))
            throw new InvalidOperationException(
                "No folder is set for " + label + ", so there is nowhere to put it.");

        // Normalised here so the prefix check below compares full paths just as ResolveUnderRoot
        // does.
        destPath = Path.GetFullPath(destPath);

        // Path traversal guard: every destination must resolve strictly inside the chosen folder.
        if (!IsUnderRoot(containingRoot, destPath))
            throw new InvalidDataException(
                $"Refusing to write {label} to {destPath}: it is outside {Path.GetFullPath(containingRoot)}.");

        var destDir = Path.GetDirectoryName(destPath);
        if (destDir != null)
            Directory.CreateDirectory(destDir);

        // Written beside the destination so the final move stays on one volume and replaces the
        // file in a single step.
        var tempPath = destPath + ".tmp";

        // One unique URL for all attempts of this download, so no cache answers it with an old copy.
        var requestUrl = CacheBust(url);

        // A leftover ".tmp" from an earlier run is discarded; only the retries below resume.
        TryDelete(tempPath);

        try
        {
            bool cached = false;

            // A transient failure is retried and the transfer resumes rather than starting over.
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    cached = await DownloadToTempAsync(requestUrl, tempPath, expectedSize, label, progress, ct);
                    break;
                }
                catch (Exception ex) when (attempt < DownloadAttempts && !ct.IsCancellationRequested
                                           && IsWorthRetrying(ex))
                {
                    // Linear backoff: 2s, 4s, 6s across the four attempts, so at most 12s of
                    // waiting in total.
                    var pause = TimeSpan.FromSeconds(2 * attempt);
                    Log.Warn($"Download of {label} failed on attempt {attempt} of {DownloadAttempts} " +
                             $"({HttpDiagnostics.Summarise(ex)}), retrying in {pause.TotalSeconds:F0}s: " +
                             HttpDiagnostics.Describe(ex));
                    await Task.Delay(pause, ct);
                }
            }

            // Hashing the whole temp file also covers the resumed parts, so a bad splice is caught
            // here.
            var hash = await ComputeSha256Async(tempPath);
            if (!hash.Equals(expectedSha256, StringComparison.OrdinalIgnoreCase))
            {
                Log.Warn($"Hash mismatch for {label}: expected {expectedSha256}, got {hash}, " +
                         $"served-from-cache={cached}");
                throw new InvalidDataException(cached
                    ? $"Hash mismatch for {label}. Cloudflare served a cached copy, so these are likely " +
                      "a previous release's bytes."
                    : "Hash mismatch for " + label);
            }

            // File.Move without overwrite throws if the destination exists, so the old copy is
            // removed first.
            if (File.Exists(destPath))
                File.Delete(destPath);

            File.Move(tempPath, destPath);
        }
        catch
        {
            // Any failure, including a hash mismatch or cancellation, leaves no temp file behind,
            // so the next run starts from zero.
            TryDelete(tempPath);
            throw;
        }
    }

    // Downloads to the temp path, resuming from whatever a previous attempt left there. Returns
    // whether Cloudflare reports serving the file from its own cache.
    private static async Task<bool> DownloadToTempAsync(string requestUrl, string tempPath, long expectedSize,
        string label, IProgress<(long Downloaded, long Total)> progress, CancellationToken ct)
    {
        // A prior attempt that died part way through leaves a .tmp behind, and the range header
        // below means continuing is cheaper than starting a multi-gigabyte archive from zero.
        long resumeFrom = 0;
        var existing = new FileInfo(tempPath);
        if (existing.Exists)
            resumeFrom = existing.Length;

        using var request = new HttpRequestMessage(HttpMethod.Get, requestUrl);
        if (resumeFrom > 0)
            request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(resumeFrom, null);

        // Fires only when the transfer goes quiet; the stream reads are what it interrupts.
        using var stall = CancellationTokenSource.CreateLinkedTokenSource(ct);
        stall.CancelAfter(StallTimeout);

        try
        {
            using var response = await s_http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, stall.Token);

            // A 206 confirms the append offset. Any other success status means the body starts at
            // byte zero.
            if (resumeFrom > 0 && response.StatusCode != System.Net.HttpStatusCode.PartialContent)
            {
                // RequestedRangeNotSatisfiable means the stored bytes are not the start of this file, so
                // neither resuming nor starting over can work until they are gone. A 200 just means no
                // ranges here and the whole file will be served anyway.
                if (response.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable)
                {
                    Log.Warn($"Resume of {label} at {resumeFrom} bytes was rejected as out of range, " +
                             "discarding the partial file");
                    // Deleted so that the retry sees no temp file and sends no Range header.
                    TryDelete(tempPath);
                }
                else
                {
                    Log.Warn($"Server ignored the resume request for {label} " +
                             $"(HTTP {(int)response.StatusCode}), starting over");
                }

                // Reset so the file below opens in Create mode and truncates whatever a 200 would
                // otherwise be appended to.
                resumeFrom = 0;
            }

            response.EnsureSuccessStatusCode();

            Log.Info(resumeFrom > 0
                ? $"Resuming {label} at {resumeFrom / 1_048_576.0:F0} MB: {HttpDiagnostics.DescribeResponse(response, -1)}"
                : "Downloading " + label + ": " + HttpDiagnostics.DescribeResponse(response, -1));

            // Prefers the manifest size; otherwise it is offset plus the remaining length, e.g.
            // 300 MB resumed with a 700 MB Content-Length gives 1000 MB. With neither known it is
            // 0.
            long total = expectedSize > 0 ? expectedSize : resumeFrom + (response.Content.Headers.ContentLength ?? 0);
            long downloadedBytes = resumeFrom;

            await using var src = await response.Content.ReadAsStreamAsync(stall.Token);

            await using var dst = new FileStream(tempPath,
                resumeFrom > 0 ? FileMode.Append : FileMode.Create,
                FileAccess.Write, FileShare.None, 81920, useAsync: true);

            var buffer = new byte[81920];
            int read;
            while ((read = await src.ReadAsync(buffer, stall.Token)) > 0)
            {
                // CancelAfter rearms an existing timer rather than stacking a new one, so this resets
                // the clock on every pass.
                stall.CancelAfter(StallTimeout);
                // The write uses the caller's token alone, so a slow disk does not count as a
                // stalled connection.
                await dst.WriteAsync(buffer.AsMemory(0, read), ct);
                downloadedBytes += read;
                progress.Report((downloadedBytes, total));
            }

            await dst.FlushAsync(ct);

            return HttpDiagnostics.WasServedFromCache(response);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new TimeoutException(
                $"{label} stopped receiving data for more than {StallTimeout.TotalSeconds:F0} seconds.");
        }
    }

    // Stalls and refused connections recover on a retry. A 404, a hash mismatch, or the user's
    // own cancellation do not, so those fail immediately rather than after three pauses.
    private static bool IsWorthRetrying(Exception ex)
    {
        // Walks inner exceptions because the failure that decides it is often wrapped.
        for (Exception? e = ex; e != null; e = e.InnerException)
        {
            if (e is HttpRequestException hre)
            {
                // No status code means the request never got an answer at all.
                if (hre.StatusCode is not { } status)
                    return true;

                // A range the server cannot satisfy came from the local resume offset; the partial
                // file has been discarded by then, so a retry starts clean.
                return status is System.Net.HttpStatusCode.RequestTimeout
                    or System.Net.HttpStatusCode.TooManyRequests
                    or System.Net.HttpStatusCode.RequestedRangeNotSatisfiable
                    || (int)status >= 500;
            }
            else if (e is IOException || e is System.Net.Sockets.SocketException || e is TimeoutException)
            {
                return true;
            }
        }

        // Anything unrecognised, including InvalidDataException from a hash mismatch, is not
        // retried.
        return false;
    }

    public static void TryDelete(string path)
    {
        // Best effort: a file that is locked or already gone is not an error for callers.
        try { if (File.Exists(path)) File.Delete(path); }
        catch { }
    }

    public static async Task<string> ComputeSha256Async(string path)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
        var hash = await SHA256.HashDataAsync(stream);
        // Uppercase hex, so every comparison against it ignores case.
        return Convert.ToHexString(hash);
    }
}
