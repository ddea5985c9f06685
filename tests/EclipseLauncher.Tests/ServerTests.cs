/*
 * Checks PatcherService's fetches of the manifest, status and news from TestServer, which points
 * LAUNCHER_SERVER_URL at itself, and that a failed or malformed response gives null rather than an
 * exception.
 */
namespace EclipseLauncher.Tests;

public class ServerTests : InTempFolder
{
    readonly PatcherService _patcher = new();

    [Fact]
    public async Task FetchManifestAsync_reads_the_manifest_from_the_configured_server()
    {
        // Uses snake_case keys such as image_url; the manifest, its file, its news item and its
        // launcher block are read back.
        Server.Serve("/launcher/manifest.json", """
            {
              "version": "3.3.5",
              "files": [ { "path": "Data/patch-4.MPQ", "url": "http://x/p", "sha256": "ab", "size": 7 } ],
              "news": [ { "title": "Launch", "date": "today", "summary": "s", "url": "", "image_url": "" } ],
              "launcher": { "version": "1.2", "url": "http://x/l.exe", "sha256": "cd", "size": 9, "notes": "n" }
            }
            """);

        var manifest = await _patcher.FetchManifestAsync();

        Assert.NotNull(manifest);
        Assert.Equal("3.3.5", manifest.Version);
        Assert.Equal("Data/patch-4.MPQ", Assert.Single(manifest.Files).Path);
        Assert.Equal("Launch", Assert.Single(manifest.News).Title);
        Assert.Equal("1.2", manifest.Launcher?.Version);
        // A successful fetch leaves no error behind.
        Assert.Null(_patcher.LastFetchError);
    }

    [Fact]
    public async Task FetchManifestAsync_gives_null_and_the_status_on_a_404()
    {
        // Nothing is served, so the server answers 404 and the fetch records it as "HTTP 404".
        Assert.Null(await _patcher.FetchManifestAsync());
        Assert.Equal("HTTP 404", _patcher.LastFetchError);
    }

    [Fact]
    public async Task Status_and_news_are_read_from_their_json()
    {
        Server.Serve("/status.json", """{ "name": "Eclipse", "online": true, "uptime": "3h" }""");
        Server.Serve("/news.json", """{ "news": [ { "title": "Patch 2", "url": "http://x/p2" } ] }""");

        var status = await _patcher.FetchServerStatusAsync();
        var news = await _patcher.FetchNewsAsync();

        Assert.NotNull(status);
        // players is absent from the JSON, so Players comes back as null.
        Assert.Equal(("Eclipse", true, (int?)null, "3h"), (status.Name, status.Online, status.Players, status.Uptime));
        Assert.Equal("Patch 2", Assert.Single(news!.News).Title);
    }

    [Fact]
    public async Task Status_and_news_that_are_not_json_give_null()
    {
        // An HTML error page in place of JSON gives null for both status and news.
        Server.Serve("/status.json", "<html>down</html>");
        Server.Serve("/news.json", "<html>down</html>");

        Assert.Null(await _patcher.FetchServerStatusAsync());
        Assert.Null(await _patcher.FetchNewsAsync());
    }
}
