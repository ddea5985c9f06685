/*
 * Checks ClientInstaller against archives served from the test's TestServer. Part zips the given
 * texts, serves the zip and describes it with its size, its hash and the hash of each file. A
 * first install extracts every part; later installs fetch again only parts whose hash changed.
 * Repair compares files on disk with the install manifest and the patch manifest.
 */
namespace EclipseLauncher.Tests;

public class InstallTests : InTempFolder
{
    readonly ClientInstaller _installer = new(new PatcherService());
    /// <summary>
    /// A Progress with no handler; reports go nowhere.
    /// </summary>
    readonly Progress<InstallProgress> _progress = new();

    /// <summary>
    /// Bytes.Sha gives uppercase hex, both for the zip and for each file's text.
    /// </summary>
    InstallArchive Part(string name, params (string Path, string Text)[] files)
    {
        var zip = Bytes.Zip(files);
        Server.Serve("/parts/" + name, zip);
        return new InstallArchive
        {
            Name = name, Url = Server.BaseUrl + "/parts/" + name, Size = zip.Length, Sha256 = Bytes.Sha(zip),
            Files = files.Select(f => new InstallFile { Path = f.Path, Sha256 = Bytes.Sha(f.Text) }).ToList()
        };
    }

    InstallManifest Manifest(params InstallArchive[] parts) => new()
    {
        Version = "1", Archives = parts.ToList(), FileCount = parts.Sum(p => p.Files.Count),
        TotalSize = parts.Sum(p => p.Size)
    };

    [Fact]
    public async Task Parts_are_extracted_recorded_and_only_a_changed_part_is_fetched_again()
    {
        var install = Manifest(Part("a.zip", ("WoW.exe", "exe"), ("Data/common.MPQ", "common")),
                               Part("b.zip", ("Data/enUS/locale.MPQ", "locale")));

        await _installer.InstallAsync(install, Root, _progress, CancellationToken.None);

        Assert.Equal("exe", File.ReadAllText(At("WoW.exe")));
        Assert.Equal("common", File.ReadAllText(At("Data/common.MPQ")));
        Assert.Equal("locale", File.ReadAllText(At("Data/enUS/locale.MPQ")));
        // No "base" folder is left behind in the client folder.
        Assert.False(Directory.Exists(At("base")));
        var state = InstallState.Load(Root);
        // The install state keeps each part's hash under the part's name.
        Assert.Equal(install.Archives.Select(a => a.Sha256), new[] { state.Extracted["a.zip"], state.Extracted["b.zip"] });

        // Same name, new content: only b.zip's hash changes, so the second install requests only
        // that part.
        install.Archives[1] = Part("b.zip", ("Data/enUS/locale.MPQ", "locale v2"));
        Server.Requests.Clear();
        await _installer.InstallAsync(install, Root, _progress, CancellationToken.None);

        Assert.Equal(new[] { "/parts/b.zip" }, Server.Requests);
        Assert.Equal("locale v2", File.ReadAllText(At("Data/enUS/locale.MPQ")));
    }

    [Fact]
    public async Task A_zip_entry_that_climbs_out_of_the_folder_is_refused()
    {
        // The entry path "../evil.txt" would land outside Root once extracted.
        var install = Manifest(Part("evil.zip", ("../evil.txt", "evil")));

        await Assert.ThrowsAsync<InvalidDataException>(() =>
            _installer.InstallAsync(install, Root, _progress, CancellationToken.None));
        // The refusal happens before anything is written outside Root.
        Assert.False(File.Exists(At("../evil.txt")));
    }

    [Fact]
    public async Task Repair_fetches_only_what_is_wrong_and_finds_nothing_on_a_sound_client()
    {
        var install = Manifest(Part("a.zip", ("WoW.exe", "exe"), ("Data/common.MPQ", "common"), ("Data/speech.MPQ", "speech")),
                               Part("b.zip", ("Data/enUS/locale.MPQ", "locale")));
        await _installer.InstallAsync(install, Root, _progress, CancellationToken.None);
        Server.Serve("/files/patch.MPQ", "patch");
        var patch = new PatchManifest
        {
            Files = { new PatchFile { Path = "Data/patch.MPQ", Url = Server.BaseUrl + "/files/patch.MPQ", Sha256 = Bytes.Sha("patch") },
                      new PatchFile { Path = "Data/enUS/locale.MPQ", Url = Server.BaseUrl + "/files/locale.MPQ", Sha256 = Bytes.Sha("locale v2") } }
        };
        // locale.MPQ now differs from the install part but matches the patch manifest, so it is
        // not counted as wrong and its unserved URL is never requested.
        File.WriteAllText(At("Data/enUS/locale.MPQ"), "locale v2");
        // Three files are now wrong: common.MPQ (altered), speech.MPQ (deleted) and patch.MPQ
        // (stale).
        File.WriteAllText(At("Data/patch.MPQ"), "stale");
        File.WriteAllText(At("Data/common.MPQ"), "broken");
        File.Delete(At("Data/speech.MPQ"));
        var untouched = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // An old timestamp shows whether the healthy WoW.exe is rewritten when a.zip is fetched
        // again.
        File.SetLastWriteTimeUtc(At("WoW.exe"), untouched);
        Server.Requests.Clear();

        var result = await _installer.RepairAsync(install, patch, Root, _progress, CancellationToken.None);

        // common.MPQ and speech.MPQ both come from a.zip, which is fetched once; b.zip is never
        // fetched.
        Assert.Equal(new[] { "/parts/a.zip", "/files/patch.MPQ" }, Server.Requests);
        Assert.Equal("common", File.ReadAllText(At("Data/common.MPQ")));
        Assert.Equal("speech", File.ReadAllText(At("Data/speech.MPQ")));
        Assert.Equal("patch", File.ReadAllText(At("Data/patch.MPQ")));
        Assert.Equal("locale v2", File.ReadAllText(At("Data/enUS/locale.MPQ")));
        Assert.Equal(untouched, File.GetLastWriteTimeUtc(At("WoW.exe")));
        // Six files are checked (four from the install parts, two from the patch), and three are
        // repaired.
        Assert.Equal((6, 3), (result.FilesChecked, result.FilesRepaired));
        Assert.False(result.FoundNothing);

        Server.Requests.Clear();
        // On a sound client, a repair finds nothing and makes no requests.
        var again = await _installer.RepairAsync(install, patch, Root, _progress, CancellationToken.None);

        Assert.True(again.FoundNothing);
        Assert.Empty(Server.Requests);
    }
}
