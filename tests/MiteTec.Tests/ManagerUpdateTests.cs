/*
 * Tests the manager's self-update flow and the source that reads its release feed, with no real
 * network. The Backend fake lets a test choose install state, the available release or a failure.
 * It counts checks and downloads and records what ManagerAppUpdates passes to ApplyAfterExit, so
 * assertions can follow the phases Ready, Scheduled, Failed, Unavailable and Current. The Feed
 * handler answers each HTTP request through a delegate, so tests can capture the requested URI and
 * serve crafted feed JSON or truncated bodies to ManagerUpdateSource.
 */
using System.Net;
using System.Text;
using MiteTec.Core;
using MiteTec.Desktop;
using Velopack;

namespace MiteTec.Tests;

public sealed class ManagerUpdateTests
{
    /// <summary>
    /// Public settable state picks the scenario before a call, and the public fields are read back
    /// afterwards to see what the manager asked of the backend.
    /// </summary>
    private sealed class Backend : IManagerAppUpdateBackend
    {
        public bool IsInstalled { get; set; } = true;
        public ManagerAppRelease? PendingRelease { get; set; }
        public ManagerAppRelease? Available { get; set; } = new("1.1.0");
        public Exception? Failure { get; set; }
        /// <summary>
        /// Plain counters let a test prove, for example, that a call made after scheduling never
        /// reaches CheckAsync.
        /// </summary>
        public int Checks, Downloads;
        public (ManagerAppRelease Release, bool Restart)? Applied;

        public Task<ManagerAppRelease?> CheckAsync(CancellationToken cancellationToken)
        {
            Checks++;
            // A set Failure comes back as a faulted task rather than a direct throw, so it
            // surfaces at the manager's await the way a network error would.
            return Failure is null ? Task.FromResult(Available) : Task.FromException<ManagerAppRelease?>(Failure);
        }

        public Task DownloadAsync(ManagerAppRelease release, IProgress<int> progress, CancellationToken cancellationToken)
        {
            Downloads++;
            // Neither report is 100 and the second goes past it, yet the first test still requires
            // some message ending in "100%".
            progress.Report(50);
            progress.Report(120);
            return Task.CompletedTask;
        }

        public void ApplyAfterExit(ManagerAppRelease release, bool restart) => Applied = (release, restart);
    }

    [Fact]
    public async Task AFoundReleaseIsDownloadedAndAppliedAfterExit()
    {
        var backend = new Backend();
        var updates = new ManagerAppUpdates(backend);
        var messages = new List<string>();
        updates.Changed += () => messages.Add(updates.Message);
        await updates.CheckAndDownloadAsync(true, true);
        Assert.Equal(ManagerAppUpdatePhase.Ready, updates.Phase);
        Assert.True(updates.IsReady);
        Assert.Equal("1.1.0", updates.ReadyRelease!.Version);
        Assert.Contains(messages, m => m.EndsWith("100%"));

        // A busy add-on operation keeps the app from being replaced.
        Assert.False(updates.ApplyAfterExit(true, false, true));
        // The same call with the third argument false succeeds and moves the phase from Ready to
        // Scheduled.
        Assert.True(updates.ApplyAfterExit(true, false, false));
        Assert.Equal(ManagerAppUpdatePhase.Scheduled, updates.Phase);
        Assert.False(updates.IsReady);
        // The backend gets the downloaded 1.1.0 release, and its restart flag comes from the
        // second ApplyAfterExit argument.
        Assert.Equal(("1.1.0", false), (backend.Applied!.Value.Release.Version, backend.Applied.Value.Restart));

        // Once an update is scheduled, a further call does no new check, so Checks stays at 1.
        await updates.CheckAndDownloadAsync(false, true);
        Assert.Equal(1, backend.Checks);
    }

    [Fact]
    public async Task WithSelfUpdateOffOnlyAnExplicitRestartApplies()
    {
        // A pending 1.2.0 is already on hand, and with the second CheckAndDownloadAsync argument
        // false no check runs at all.
        var backend = new Backend { PendingRelease = new("1.2.0") };
        var updates = new ManagerAppUpdates(backend);
        await updates.CheckAndDownloadAsync(true, false);
        Assert.Equal(0, backend.Checks);
        Assert.False(updates.ApplyAfterExit(false, false, false));
        // Only the call asking for a restart applies the pending release. The call before it, with
        // restart false, is refused.
        Assert.True(updates.ApplyAfterExit(false, true, false));
        Assert.True(backend.Applied!.Value.Restart);
        Assert.Equal("1.2.0", backend.Applied.Value.Release.Version);
    }

    [Fact]
    public async Task FailuresAndMissingInstallsAreReportedWithoutThrowing()
    {
        // The faulted check must not escape CheckAndDownloadAsync: the phase becomes Failed and
        // nothing can be applied, even with a restart requested.
        var failing = new ManagerAppUpdates(new Backend { Failure = new HttpRequestException("offline") });
        await failing.CheckAndDownloadAsync(false, true);
        Assert.Equal(ManagerAppUpdatePhase.Failed, failing.Phase);
        Assert.False(failing.ApplyAfterExit(true, true, false));

        // A backend that reports itself not installed gives Unavailable before any check is made.
        var portable = new Backend { IsInstalled = false };
        var unavailable = new ManagerAppUpdates(portable);
        await unavailable.CheckAndDownloadAsync(false, true);
        Assert.Equal(ManagerAppUpdatePhase.Unavailable, unavailable.Phase);
        Assert.Equal(0, portable.Checks);

        // A null available release means the running version is current.
        var current = new ManagerAppUpdates(new Backend { Available = null });
        await current.CheckAndDownloadAsync(false, true);
        Assert.Equal(ManagerAppUpdatePhase.Current, current.Phase);
    }

    private sealed class Feed(Func<HttpRequestMessage, HttpResponseMessage> reply) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var response = reply(request);
            // Responses from HttpClient normally carry their request, so code that reads
            // response.RequestMessage sees the request here too.
            response.RequestMessage = request;
            return Task.FromResult(response);
        }
    }

    private static HttpResponseMessage Text(string body) => new(HttpStatusCode.OK) { Content = new StringContent(body, Encoding.UTF8) };

    /// <summary>
    /// Builds a one-asset feed in which file name, size and package id vary per test and the hash
    /// fields are empty.
    /// </summary>
    private static string FeedJson(string file, long size, string package = "MiteTecApp") =>
        $$"""{"Assets":[{"PackageId":"{{package}}","Version":"1.1.0","Type":"Full","FileName":"{{file}}","SHA1":"","SHA256":"","Size":{{size}}}]}""";

    [Fact]
    public async Task TheUpdateFeedIsReadFromThePlatformFolder()
    {
        Uri? asked = null;
        // The handler stores the URI it was asked for, so the test can check the folder and file
        // name built from "win-x64".
        using var source = new ManagerUpdateSource("win-x64", new Feed(r => { asked = r.RequestUri; return Text(FeedJson("MiteTecApp-1.1.0-full.nupkg", 10)); }));
        var feed = await source.GetReleaseFeed(null!, "MiteTecApp", "win-x64");
        Assert.Equal("https://updates.example/manager/updates/win-x64/releases.win-x64.json", asked!.ToString());
        Assert.Equal("MiteTecApp-1.1.0-full.nupkg", Assert.Single(feed.Assets).FileName);
        // A channel other than the one the source was built for is refused as bad data, and no
        // source can be built for "linux-x64".
        await Assert.ThrowsAsync<InvalidDataException>(() => source.GetReleaseFeed(null!, "MiteTecApp", "osx-arm64"));
        Assert.Throws<PlatformNotSupportedException>(() => new ManagerUpdateSource("linux-x64"));
    }

    /// <summary>
    /// Each row breaks one rule: a parent segment in the file name, a file named for another
    /// package, a zero size, a 600 MiB size, or a package id other than the one requested.
    /// </summary>
    [Theory]
    [InlineData("../MiteTecApp-1.1.0-full.nupkg", 10, "MiteTecApp")]
    [InlineData("Other-1.1.0-full.nupkg", 10, "MiteTecApp")]
    [InlineData("MiteTecApp-1.1.0-full.nupkg", 0, "MiteTecApp")]
    [InlineData("MiteTecApp-1.1.0-full.nupkg", 600L * 1024 * 1024, "MiteTecApp")]
    [InlineData("MiteTecApp-1.1.0-full.nupkg", 10, "Other")]
    public async Task AFeedWithABadAssetIsRefused(string file, long size, string package)
    {
        using var source = new ManagerUpdateSource("win-x64", new Feed(_ => Text(FeedJson(file, size, package))));
        await Assert.ThrowsAsync<InvalidDataException>(() => source.GetReleaseFeed(null!, "MiteTecApp", "win-x64"));
    }

    [Fact]
    public async Task AShortDownloadLeavesNoFile()
    {
        // A unique temp file name keeps parallel or repeated runs apart.
        var target = Path.Combine(Path.GetTempPath(), "mitetec-" + Guid.NewGuid().ToString("N") + ".nupkg");
        var asset = new VelopackAsset { PackageId = "MiteTecApp", FileName = "MiteTecApp-1.1.0-full.nupkg", Size = 10 };
        using (var shortSource = new ManagerUpdateSource("win-x64", new Feed(_ => Text("12345"))))
        {
            // The body holds 5 bytes against a declared size of 10, so the download is refused and
            // the partial file must be gone afterwards.
            await Assert.ThrowsAsync<InvalidDataException>(() => shortSource.DownloadReleaseEntry(null!, asset, target, null, default));
        }
        Assert.False(File.Exists(target));
        var progress = new List<int>();
        using (var source = new ManagerUpdateSource("win-x64", new Feed(_ => Text("0123456789"))))
        {
            // With all 10 bytes served, the progress callback gets percentages that end at 100.
            await source.DownloadReleaseEntry(null!, asset, target, progress.Add, default);
        }
        Assert.Equal(10, new FileInfo(target).Length);
        Assert.Equal(100, progress.Last());
        File.Delete(target);
    }
}
