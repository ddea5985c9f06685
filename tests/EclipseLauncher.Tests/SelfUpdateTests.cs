/*
 * Checks when SelfUpdater offers a launcher update and when a start after an update reports a swap
 * that did not take.
 */
namespace EclipseLauncher.Tests;

public class SelfUpdateTests
{
    /// <summary>
    /// 64 hex digits, the form of a SHA-256 hash, but not the running exe's.
    /// </summary>
    static readonly string OtherHash = new('a', 64);

    static LauncherUpdate Offer(string sha256, string url = "http://x/launcher.exe") => new() { Sha256 = sha256, Url = url };

    [Fact]
    public async Task An_update_is_offered_only_for_a_valid_block_that_is_not_the_running_exe()
    {
        var own = await SelfUpdater.GetOwnHashAsync();

        Assert.False(await SelfUpdater.IsUpdateAvailableAsync(null));
        // "abc" is too short to be a hash.
        Assert.False(await SelfUpdater.IsUpdateAvailableAsync(Offer("abc")));
        Assert.False(await SelfUpdater.IsUpdateAvailableAsync(Offer(OtherHash, url: " ")));
        // The own hash, lowercased, still counts as the running exe.
        Assert.False(await SelfUpdater.IsUpdateAvailableAsync(Offer(own!.ToLowerInvariant())));
        Assert.True(await SelfUpdater.IsUpdateAvailableAsync(Offer(OtherHash)));
    }

    [Fact]
    public async Task A_start_after_an_update_reports_the_hash_only_when_the_swap_did_not_take()
    {
        var own = await SelfUpdater.GetOwnHashAsync();

        Assert.Null(await SelfUpdater.GetFailedUpdateTargetAsync(Array.Empty<string>()));
        // After an update, passing the running exe's own hash means the swap took.
        Assert.Null(await SelfUpdater.GetFailedUpdateTargetAsync(new[] { SelfUpdater.UpdatedFlag, own! }));
        Assert.Equal(OtherHash, await SelfUpdater.GetFailedUpdateTargetAsync(new[] { SelfUpdater.UpdatedFlag, OtherHash }));
    }
}
