namespace EclipseLauncher.Tests;

public class ManifestTests
{
    [Fact]
    public async Task FetchManifestAsync_reads_the_manifest_from_the_configured_server()
    {
        using var server = new TestServer();
        server.Serve("/launcher/manifest.json", """
            {
              "version": "3.3.5",
              "files": [ { "path": "Data/patch-4.MPQ", "url": "http://x/p", "sha256": "ab", "size": 7 } ],
              "news": [ { "title": "Launch", "date": "today", "summary": "s", "url": "", "image_url": "" } ],
              "launcher": { "version": "1.2", "url": "http://x/l.exe", "sha256": "cd", "size": 9, "notes": "n" }
            }
            """);
        var patcher = new PatcherService();

        var manifest = await patcher.FetchManifestAsync();

        Assert.NotNull(manifest);
        Assert.Equal("3.3.5", manifest.Version);
        Assert.Equal("Data/patch-4.MPQ", Assert.Single(manifest.Files).Path);
        Assert.Equal("Launch", Assert.Single(manifest.News).Title);
        Assert.Equal("1.2", manifest.Launcher?.Version);
        Assert.Null(patcher.LastFetchError);
    }

    [Fact]
    public async Task FetchManifestAsync_gives_null_and_the_status_on_a_404()
    {
        using var server = new TestServer();
        var patcher = new PatcherService();

        Assert.Null(await patcher.FetchManifestAsync());
        Assert.Equal("HTTP 404", patcher.LastFetchError);
    }
}
