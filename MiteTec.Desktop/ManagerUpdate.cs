/*
 * Reads Velopack update feeds and packages over HTTP from a fixed per-platform root and checks
 * each name, size and response before data is accepted. ManagerUpdateSource does the fetching and
 * checking. ManagerAppUpdateBackend wraps a Velopack UpdateManager around that source. Calls must
 * run in order: CheckAsync stores the found update, DownloadAsync needs that stored result, and
 * ApplyAfterExit needs the downloaded pending release.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using MiteTec.Core;
using Velopack;
using Velopack.Sources;

namespace MiteTec.Desktop;

public sealed class ManagerUpdateSource : IUpdateSource, IDisposable
{
    private readonly HttpClient client;
    private readonly Uri root;
    private readonly string channel;
    private const long MaxPackageBytes = 512L * 1024 * 1024;
    /// <summary>
    /// GetReleaseFeed has no token parameter, so the backend sets this before each check to make
    /// the feed request cancellable.
    /// </summary>
    internal CancellationToken CheckCancellation { get; set; }

    public ManagerUpdateSource(string rid, HttpMessageHandler? handler = null)
    {
        // The channel is the runtime identifier itself, so the feed file requested is
        // releases.<rid>.json under the per-rid root.
        if (rid is not ("osx-arm64" or "osx-x64" or "win-x64")) throw new PlatformNotSupportedException("此平台尚无管理器安装程序。");
        channel = rid;
        root = new Uri("https://updates.example/manager/updates/" + rid + "/");
        // With redirects off, a 3xx reply comes back as is and fails the exact-200 check in
        // FetchAsync instead of being followed.
        handler ??= new HttpClientHandler { AllowAutoRedirect = false };
        client = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(10) };
    }

    public async Task<VelopackAssetFeed> GetReleaseFeed(Velopack.Logging.IVelopackLogger logger, string appId,
        string requestedChannel, Guid? stagingId = null, VelopackAsset? latestLocalRelease = null)
    {
        // The backend sets ExplicitChannel to the same Platform value, so any other channel means
        // a mismatched request.
        if (requestedChannel != channel) throw new InvalidDataException("更新平台不匹配。");
        using var body = new MemoryStream();
        // The feed is capped at 2 MiB and has no progress callback.
        await FetchAsync("releases." + channel + ".json", body, 2 * 1024 * 1024, null, CheckCancellation);
        var feed = VelopackAssetFeed.FromJson(Encoding.UTF8.GetString(body.ToArray()));
        // One bad asset rejects the whole feed rather than being skipped.
        foreach (var asset in feed.Assets)
        {
            ValidateAsset(asset);
            if (asset.PackageId != "MiteTecApp") throw new InvalidDataException("更新程序身份不匹配。");
        }
        return feed;
    }

    public async Task DownloadReleaseEntry(Velopack.Logging.IVelopackLogger logger, VelopackAsset releaseEntry,
        string localFile, Action<int>? progress, CancellationToken cancelToken)
    {
        ValidateAsset(releaseEntry);
        // On any failure, including cancellation or a short download, the partial file is deleted
        // and the exception rethrown.
        try
        {
            await using var file = new FileStream(localFile, FileMode.Create, FileAccess.Write, FileShare.None);
            // The declared size is the read limit, so extra bytes throw inside FetchAsync, and
            // fewer bytes are caught by the length check below.
            var downloaded = await FetchAsync(releaseEntry.FileName, file, releaseEntry.Size, progress, cancelToken);
            if (downloaded != releaseEntry.Size) throw new InvalidDataException("更新包长度不符。");
        }
        catch { File.Delete(localFile); throw; }
    }

    private static void ValidateAsset(VelopackAsset asset)
    {
        // The name must start with MiteTecApp and end in .nupkg, with only letters,
        // digits, '-', '.' and '_' between, so it cannot hold a path separator. The size must be 1
        // byte to 512 MiB.
        if (!Regex.IsMatch(asset.FileName ?? "", @"\AMiteTecApp[-.A-Za-z0-9_]*\.nupkg\z")
            || asset.Size <= 0 || asset.Size > MaxPackageBytes)
            throw new InvalidDataException("更新包名称或大小无效。");
    }

    private async Task<long> FetchAsync(string name, Stream target, long limit, Action<int>? progress, CancellationToken token)
    {
        using var response = await client.GetAsync(new Uri(root, name), HttpCompletionOption.ResponseHeadersRead, token);
        // The response must be exactly 200, and the final request URI must equal the URI that was
        // asked for.
        if (response.StatusCode != HttpStatusCode.OK || response.RequestMessage?.RequestUri != new Uri(root, name))
            throw new HttpRequestException("更新源未返回预期文件。");
        // A missing Content-Length header skips this early check, but the counted loop below still
        // enforces the limit.
        if (response.Content.Headers.ContentLength > limit) throw new InvalidDataException("更新文件过大。");
        await using var input = await response.Content.ReadAsStreamAsync(token);
        var buffer = new byte[65536]; long total = 0; int read;
        while ((read = await input.ReadAsync(buffer, token)) > 0)
        {
            total += read; if (total > limit) throw new InvalidDataException("更新文件过大。");
            await target.WriteAsync(buffer.AsMemory(0, read), token);
            // The percentage is computed against the limit, e.g. 256 of 1024 bytes gives
            // 256*100/1024 = 25.
            progress?.Invoke((int)(total * 100 / limit));
        }
        return total;
    }

    public void Dispose() => client.Dispose();
}

public sealed class ManagerAppUpdateBackend : IManagerAppUpdateBackend, IDisposable
{
    private readonly UpdateManager manager;
    private readonly ManagerUpdateSource? webSource;
    private UpdateInfo? available;

    /// <summary>
    /// Maps the OS and process architecture to osx-arm64, osx-x64 or win-x64, and throws on any
    /// other combination.
    /// </summary>
    public static string Platform => OperatingSystem.IsMacOS()
        ? (System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture
            == System.Runtime.InteropServices.Architecture.Arm64 ? "osx-arm64"
            : System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture
            == System.Runtime.InteropServices.Architecture.X64 ? "osx-x64"
            : throw new PlatformNotSupportedException("此平台尚无管理器安装程序。"))
        : OperatingSystem.IsWindows() && System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture
            == System.Runtime.InteropServices.Architecture.X64 ? "win-x64"
        : throw new PlatformNotSupportedException("此平台尚无管理器安装程序。");

    public ManagerAppUpdateBackend()
    {
        webSource = new ManagerUpdateSource(Platform);
        // Setting ExplicitChannel to Platform makes the requested channel pass the source's
        // channel check.
        manager = new UpdateManager(webSource, new UpdateOptions { ExplicitChannel = Platform }, locator: null);
    }

    public bool IsInstalled => manager.IsInstalled;
    public ManagerAppRelease? PendingRelease => manager.UpdatePendingRestart is { } asset
        ? new ManagerAppRelease(asset.Version.ToString()) : null;

    public async Task<ManagerAppRelease?> CheckAsync(CancellationToken cancellationToken)
    {
        if (webSource is not null) webSource.CheckCancellation = cancellationToken;
        // The result is kept in available for DownloadAsync, and a null result means no newer
        // release.
        available = await manager.CheckForUpdatesAsync();
        // CheckForUpdatesAsync gets no token here, so cancellation reaches the HTTP request only
        // through CheckCancellation and is rechecked afterwards.
        cancellationToken.ThrowIfCancellationRequested();
        return available is null ? null : new ManagerAppRelease(available.TargetFullRelease.Version.ToString());
    }

    public Task DownloadAsync(ManagerAppRelease release, IProgress<int> progress, CancellationToken cancellationToken)
    {
        // The release must match the version from the last check, so a stale or foreign release
        // forces a new check.
        if (available is null || available.TargetFullRelease.Version.ToString() != release.Version)
            throw new InvalidOperationException("请重新检查更新。");
        return manager.DownloadUpdatesAsync(available, progress.Report, cancellationToken);
    }

    public void ApplyAfterExit(ManagerAppRelease release, bool restart)
    {
        // Applying is allowed only when Velopack reports a downloaded update waiting for restart
        // with the same version.
        if (manager.UpdatePendingRestart is not { } asset || asset.Version.ToString() != release.Version)
            throw new InvalidOperationException("更新包尚未准备好。");
        manager.WaitExitThenApplyUpdates(asset, false, restart, null);
    }

    public void Dispose() => webSource?.Dispose();
}
