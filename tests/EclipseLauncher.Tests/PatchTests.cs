/*
 * Checks PatcherService's file patching against TestServer: listing missing or changed files,
 * downloading them into place, refusing bad hashes and paths that climb out of the client folder,
 * and resuming a cut transfer with a Range request.
 */
using System.Net;
using System.Text;

namespace EclipseLauncher.Tests;

public class PatchTests : InTempFolder
{
    readonly PatcherService _patcher = new();

    PatchFile Served(string path, string text, string? sha = null)
    {
        Server.Serve("/files/" + path, text);
        // The expected hash is lowercased unless given, while Bytes.Sha gives uppercase, so the
        // hash comparison has to ignore case.
        return new PatchFile { Path = path, Url = Server.BaseUrl + "/files/" + path, Sha256 = sha ?? Bytes.Sha(text).ToLowerInvariant() };
    }

    [Fact]
    public async Task Missing_and_changed_files_are_listed_and_downloaded_into_place()
    {
        var missing = Served("Data/patch-A.MPQ", "new A");
        var changed = Served("Data/patch-B.MPQ", "new B");
        var current = Served("Data/patch-C.MPQ", "same C");
        Directory.CreateDirectory(At("Data"));
        File.WriteAllText(At("Data/patch-B.MPQ"), "old B");
        File.WriteAllText(At("Data/patch-C.MPQ"), "same C");
        var manifest = new PatchManifest { Files = { missing, changed, current } };

        var outdated = await _patcher.GetOutdatedFilesAsync(manifest, Root);
        // Only the missing and the changed file are listed, in manifest order.
        Assert.Equal(new[] { missing, changed }, outdated);

        foreach (var file in outdated)
            await _patcher.DownloadFileAsync(file, Root, new Progress<(long, long)>(), CancellationToken.None);
        Assert.Equal("new A", File.ReadAllText(At("Data/patch-A.MPQ")));
        Assert.Equal("new B", File.ReadAllText(At("Data/patch-B.MPQ")));
        // After the downloads, nothing is outdated any more.
        Assert.Empty(await _patcher.GetOutdatedFilesAsync(manifest, Root));
    }

    [Fact]
    public async Task Bad_bytes_and_paths_outside_the_client_are_refused()
    {
        var wrong = Served("patch.MPQ", "tampered", sha: Bytes.Sha("expected"));
        File.WriteAllText(At("patch.MPQ"), "old");

        await Assert.ThrowsAsync<InvalidDataException>(() =>
            _patcher.DownloadFileAsync(wrong, Root, new Progress<(long, long)>(), CancellationToken.None));
        // A hash mismatch leaves the existing file as it was and removes the .tmp file.
        Assert.Equal("old", File.ReadAllText(At("patch.MPQ")));
        Assert.False(File.Exists(At("patch.MPQ.tmp")));

        var climbing = Served("x", "x");
        // Both listing and downloading refuse a path that climbs out of the client folder.
        climbing.Path = "../x";
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            _patcher.GetOutdatedFilesAsync(new PatchManifest { Files = { climbing } }, Root));
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            _patcher.DownloadFileAsync(climbing, Root, new Progress<(long, long)>(), CancellationToken.None));
        Assert.False(File.Exists(At("../x")));
    }

    [Fact]
    public async Task A_broken_transfer_is_resumed_with_a_range_request()
    {
        // The numbers 0 to 19999 written out make 10+180+2700+36000+50000 = 88,890 bytes, so half
        // is 44,445.
        var body = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Range(0, 20000).Select(i => i.ToString())));
        int half = body.Length / 2;
        var ranges = new List<string?>();
        Server.Handle("/files/big.MPQ", ctx =>
        {
            ranges.Add(ctx.Request.Headers["Range"]);
            // The first answer announces the full length, sends half and aborts, which cuts the
            // connection mid-body.
            if (ranges.Count == 1)
            {
                ctx.Response.ContentLength64 = body.Length;
                ctx.Response.OutputStream.Write(body, 0, half);
                ctx.Response.OutputStream.Flush();
                ctx.Response.Abort();
                return;
            }
            // Reads the start offset out of "bytes=N-" and sends the rest of the body from there
            // as 206 Partial Content.
            int from = int.Parse(ctx.Request.Headers["Range"]!["bytes=".Length..].TrimEnd('-'));
            ctx.Response.StatusCode = (int)HttpStatusCode.PartialContent;
            ctx.Response.Headers["Content-Range"] = $"bytes {from}-{body.Length - 1}/{body.Length}";
            TestServer.Write(ctx.Response, body[from..]);
        });
        var file = new PatchFile { Path = "big.MPQ", Url = Server.BaseUrl + "/files/big.MPQ", Sha256 = Bytes.Sha(body), Size = body.Length };

        await _patcher.DownloadFileAsync(file, Root, new Progress<(long, long)>(), CancellationToken.None);

        // Exactly two requests: the first without Range, the second resuming from an offset above
        // zero.
        Assert.Equal(2, ranges.Count);
        Assert.Null(ranges[0]);
        Assert.StartsWith("bytes=", ranges[1]);
        Assert.NotEqual("bytes=0-", ranges[1]);
        Assert.Equal(body, File.ReadAllBytes(At("big.MPQ")));
    }
}
