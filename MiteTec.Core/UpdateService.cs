/*
 * Checks, downloads, verifies and installs versioned add-on releases into a game's add-on folder,
 * and keeps earlier versions so they can be rolled back. CheckAsync reads the installed TOC
 * version and fetches a release manifest, either by plain GET or by a POST to the key API.
 * InstallAsync and RestoreAsync stage files under a per-add-on pending folder, then Commit swaps
 * folders. Before each move, Commit writes a journal so that Recover can finish or undo an
 * interrupted swap the next time the pending folder is seen. Every change happens under one
 * exclusive lock file per game directory, and only after the game-running check passes; that check
 * is repeated between steps.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MiteTec.Core;

/// <summary>
/// Disposing releases the HTTP client only when the constructor created it; a caller-supplied
/// client stays owned by the caller.
/// </summary>
public sealed class UpdateService : IDisposable
{
    /// <summary>
    /// 32 MiB is 33,554,432 bytes. It caps both the manifest's declared archive size and the
    /// uncompressed size of any single zip entry.
    /// </summary>
    public const long MaximumArchiveBytes = 32L * 1024 * 1024;
    /// <summary>
    /// The action name is appended directly, giving the "latest" and "verify" endpoints used below.
    /// </summary>
    private const string KeyApi = "https://addons.example/api/keys/";
    /// <summary>
    /// Indented output is used only when writing the journal file.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly HttpClient http;
    private readonly bool ownsClient;
    /// <summary>
    /// Tested before each filesystem change and again in the failure handlers, so folders are not
    /// moved while the game may hold them open.
    /// </summary>
    private readonly Func<bool> isGameRunning;

    public UpdateService(string? stateDirectory = null, HttpClient? client = null, Func<bool>? isGameRunning = null)
    {
        ownsClient = client is null;
        // Redirects are off and 3xx replies are also rejected in GetBytesAsync, so a response
        // always comes from the URL that was checked. The 90-second client timeout is backed by a
        // per-request token with the same limit.
        http = client ?? new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, AutomaticDecompression = DecompressionMethods.None }) { Timeout = TimeSpan.FromSeconds(90) };
        this.isGameRunning = isGameRunning ?? GameProcesses.IsGameRunning;
    }

    /// <summary>
    /// For a key-only add-on this asks the key API with a null key, so the reply normally reports
    /// that a key is needed.
    /// </summary>
    public Task<AddonStatus> CheckAsync(AddonDefinition addon, string gameDirectory, CancellationToken ct = default) => CheckAsync(addon, gameDirectory, null, null, ct);

    /// <summary>
    /// A key-only add-on is checked through the key API with the stored key, if any; its reply
    /// says whether a key is still needed.
    /// </summary>
    public async Task<AddonStatus> CheckAsync(AddonDefinition addon, string gameDirectory, string? key, string? deviceId, CancellationToken ct = default)
    {
        // Declared outside the try so that an error status can still carry a version read before
        // the failure.
        string? installed = null;
        try
        {
            AddonCatalog.Require(addon);
            var game = GamePaths.Resolve(gameDirectory);
            // A leftover pending folder means an earlier update stopped midway. It is resolved
            // under the lock before the version is read, so the status reflects the recovered
            // folder. If the game is running, the resulting IOException becomes an error status.
            if (Directory.Exists(PendingPath(game, addon)))
            {
                RequireGameClosed();
                using var gate = AcquireLock(game);
                Recover(game, addon, null);
            }
            installed = ReadInstalledVersion(addon, game);
            if (addon.RequiresKey)
            {
                var latest = await PostKeyApiAsync<KeyLatestEnvelope>("latest", addon, key, deviceId, ct);
                // The key API may withhold the release, for example while no valid key is given; a
                // null release is passed through unchecked.
                if (latest.Release is not null)
                {
                    ValidateManifest(addon, latest.Release);
                }
                return new AddonStatus(addon, installed, latest.Release, null) { NeedsKey = latest.RequiresKey };
            }
            // Manifests are capped at 1 MiB.
            var bytes = await GetBytesAsync(new Uri(addon.ManifestUrl), 1_048_576, ct);
            var release = JsonSerializer.Deserialize<ReleaseManifest>(bytes) ?? throw new InvalidDataException("官网返回了空的版本信息。");
            ValidateManifest(addon, release);
            return new AddonStatus(addon, installed, release, null);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception error) when (error is IOException or InvalidDataException or HttpRequestException or JsonException or UnauthorizedAccessException or ArgumentException or OperationCanceledException)
        {
            return new AddonStatus(addon, installed, null, FriendlyError(error));
        }
    }

    public async Task InstallAsync(AddonDefinition addon, ReleaseManifest release, string gameDirectory, IProgress<string>? progress = null, CancellationToken ct = default, string? key = null, string? deviceId = null)
    {
        AddonCatalog.Require(addon);
        // Validated again here because the caller supplies the manifest. The download URL, size
        // and hash used below all come from it.
        ValidateManifest(addon, release);
        // The key API decides on every install of a key-only add-on; without its consent nothing
        // is downloaded.
        if (addon.RequiresKey && (await PostKeyApiAsync<KeyLatestEnvelope>("latest", addon, key, deviceId, ct)).RequiresKey)
        {
            throw new InvalidOperationException("请先输入激活 Key 解锁该插件。");
        }
        var game = GamePaths.Resolve(gameDirectory);
        RequireGameClosed();
        // The lock is held through the download and commit, so a second manager on the same game
        // directory fails in AcquireLock.
        using var gate = AcquireLock(game);
        // Recovery runs before the version read, so an interrupted earlier install cannot distort
        // the comparison below.
        Recover(game, addon, progress);
        var installed = ReadInstalledVersion(addon, game);
        // Refuses whenever Versions.Compare returns zero or less. Reinstalling the same version is
        // therefore refused too; going back goes through RestoreAsync.
        if (installed is not null && Versions.Compare(release.Version, installed) <= 0)
        {
            throw new InvalidOperationException("已安装相同或更高版本；管理器不会自动降级。");
        }

        progress?.Report($"下载 {addon.DisplayName} v{release.Version}…");
        // The manifest's size serves as the read cap, so a longer body is rejected while
        // streaming.
        var bytes = await GetBytesAsync(new Uri(release.Download.Url), release.Download.SizeBytes, ct);
        // The hash compare ignores case because ValidateManifest accepts upper- or lower-case hex.
        // A mismatch throws before anything under the game directory is created.
        if (bytes.Length != release.Download.SizeBytes || !Convert.ToHexString(SHA256.HashData(bytes)).Equals(release.Download.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("下载包的大小或 SHA-256 校验不符，原插件未改动。请稍后重试。");
        }
        // Checked again because the download may have taken up to 90 seconds.
        RequireGameClosed();
        ct.ThrowIfCancellationRequested();

        var pending = PendingPath(game, addon);
        PathSafety.AssertNoLinks(pending);
        Directory.CreateDirectory(pending);
        // Until Commit writes its journal, a failure leaves only the pending folder, which Recover
        // deletes. After that, Recover uses the journal. While the game runs nothing is touched,
        // and the next Recover handles it.
        try
        {
            var stage = Path.Combine(pending, "payload");
            progress?.Report("校验安装文件…");
            // Extracting into payload puts the add-on at pending/payload/<id>, the folder Commit
            // moves into place.
            ExtractArchive(bytes, addon, release, stage);
            ct.ThrowIfCancellationRequested();
            Commit(game, addon, progress);
        }
        catch
        {
            if (!isGameRunning())
            {
                Recover(game, addon, progress);
            }
            throw;
        }
    }

    /// <summary>
    /// Runs synchronously and returns a completed task. It copies the newest backup into staging
    /// and commits it, so the replaced version becomes a new, newer backup. A second restore
    /// therefore brings back the version the first one replaced.
    /// </summary>
    public Task RestoreAsync(AddonDefinition addon, string gameDirectory, IProgress<string>? progress = null, CancellationToken ct = default)
    {
        AddonCatalog.Require(addon);
        var game = GamePaths.Resolve(gameDirectory);
        RequireGameClosed();
        using var gate = AcquireLock(game);
        Recover(game, addon, progress);
        var backup = FindBackup(game, addon) ?? throw new InvalidOperationException("还没有可恢复的旧版本。");
        ct.ThrowIfCancellationRequested();
        var pending = PendingPath(game, addon);
        try
        {
            progress?.Report("准备恢复上一个版本…");
            // Copied rather than moved, so the backup stays available if the commit fails.
            PathSafety.CopyTree(backup, Path.Combine(pending, "payload", addon.Id));
            // The result is discarded; the read requires exactly one version line and one
            // interface line in the copied TOC.
            _ = ReadToc(Path.Combine(pending, "payload", addon.Id, $"{addon.Id}.toc"));
            ct.ThrowIfCancellationRequested();
            Commit(game, addon, progress);
        }
        catch
        {
            if (!isGameRunning())
            {
                Recover(game, addon, progress);
            }
            throw;
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Asks the key API to accept a key for this device. A refusal throws with the server's own
    /// message.
    /// </summary>
    public async Task<(ReleaseManifest? Release, AddonKeyInfo Info)> VerifyKeyAsync(AddonDefinition addon, string key, string deviceId, CancellationToken ct = default)
    {
        AddonCatalog.Require(addon);
        var reply = await PostKeyApiAsync<KeyVerifyEnvelope>("verify", addon, key, deviceId, ct);
        // Refusals that carry a message already throw inside GetBytesAsync. This check covers
        // successful replies that still deny the key or lack key details.
        if (!reply.Ok || reply.KeyInfo is null)
        {
            throw new InvalidOperationException("Key 验证未通过，请检查后重试。");
        }
        if (reply.Release is not null)
        {
            ValidateManifest(addon, reply.Release);
        }
        return (reply.Release, reply.KeyInfo);
    }

    private async Task<T> PostKeyApiAsync<T>(string action, AddonDefinition addon, string? key, string? deviceId, CancellationToken ct)
    {
        // The key is sent as JSON null when absent, while a missing device id becomes an empty
        // string. The reply is capped at 1 MiB.
        var body = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, string?> { ["addon"] = addon.Id, ["key"] = key, ["device_id"] = deviceId ?? "" });
        var bytes = await GetBytesAsync(new Uri(KeyApi + action), 1_048_576, ct, body);
        return JsonSerializer.Deserialize<T>(bytes) ?? throw new InvalidDataException("官网返回了空的 Key 信息。");
    }

    /// <summary>
    /// Returns false for the listed errors, for example when a backup folder fails the tree safety
    /// check, instead of throwing.
    /// </summary>
    public bool HasBackup(AddonDefinition addon, string gameDirectory)
    {
        try
        {
            AddonCatalog.Require(addon);
            return FindBackup(GamePaths.Resolve(gameDirectory), addon) is not null;
        }
        catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Resolves to &lt;game&gt;/Interface/.MiteTec/&lt;id&gt;/backups under the directory as given;
    /// FindBackup passes an already resolved game path.
    /// </summary>
    public static string BackupDirectory(string gameDirectory, AddonDefinition addon)
    {
        AddonCatalog.Require(addon);
        return Path.Combine(StatePath(gameDirectory, addon), "backups");
    }

    /// <summary>
    /// Returns null only when no add-on folder exists. A file with the folder's name, or a folder
    /// without its TOC, throws instead, so an install never treats it as absent and overwrites it.
    /// </summary>
    public static string? ReadInstalledVersion(AddonDefinition addon, string gameDirectory)
    {
        AddonCatalog.Require(addon);
        var target = Path.Combine(GamePaths.AddonsDirectory(gameDirectory), addon.Id);
        PathSafety.AssertTreeSafe(target);
        if (File.Exists(target))
        {
            throw new InvalidDataException($"插件路径被同名文件占用：{target}");
        }
        if (!Directory.Exists(target))
        {
            return null;
        }
        var toc = Path.Combine(target, $"{addon.Id}.toc");
        if (!File.Exists(toc))
        {
            throw new InvalidDataException($"现有插件目录缺少 TOC，已保留文件。请检查后重试：{target}");
        }
        return ReadToc(toc).Version;
    }

    public static void ValidateManifest(AddonDefinition addon, ReleaseManifest release)
    {
        AddonCatalog.Require(addon);
        // Requires schema 1, a name equal to the add-on id, and a channel of "trial" or "stable".
        if (release.SchemaVersion != 1 || release.Name != addon.Id || release.Channel is not ("trial" or "stable"))
        {
            throw new InvalidDataException("官网版本信息的插件身份或格式不正确。");
        }
        // The result is discarded; the call serves only as a format check on the version.
        _ = Versions.Parse(release.Version);
        // The interface number must be exactly 16001 and the product string must match the fixed
        // text. After extraction, ExtractArchive compares this interface with the one in the TOC.
        if (release.Compatibility is null || release.Compatibility.Interface != 16001 || release.Compatibility.Product != "国服魔兽世界：无限" || string.IsNullOrWhiteSpace(release.Compatibility.Client))
        {
            throw new InvalidDataException("此版本尚未适配管理器支持的无限客户端（Interface 16001），请查看官网说明。");
        }
        if (release.Changes is null || release.Validation is null)
        {
            throw new InvalidDataException("版本说明格式不正确。");
        }
        var download = release.Download ?? throw new InvalidDataException("官网没有提供下载信息。");
        // For add-on id "Foo", version 1.2.3 on the trial channel, the name must be
        // "Foo-1.2.3-Trial.zip". The URL must be the fixed downloads path on the same host
        // followed by that name.
        var expectedName = $"{addon.Id}-{release.Version}{(release.Channel == "trial" ? "-Trial" : "")}.zip";
        if (download.Filename != expectedName || download.Url != $"https://addons.example/downloads/{expectedName}")
        {
            throw new InvalidDataException("下载地址不属于官网的版本化插件目录。");
        }
        // Size must lie in 1..MaximumArchiveBytes, and the hash must be exactly 64 hex digits.
        if (download.SizeBytes <= 0 || download.SizeBytes > MaximumArchiveBytes || download.Sha256 is null || !Regex.IsMatch(download.Sha256, "^[a-fA-F0-9]{64}$", RegexOptions.CultureInvariant))
        {
            throw new InvalidDataException("官网提供的文件大小或 SHA-256 无效。");
        }
    }

    /// <summary>
    /// With a JSON body the request is a POST to the key API, whose refusals carry an error body.
    /// </summary>
    private async Task<byte[]> GetBytesAsync(Uri uri, long maximum, CancellationToken ct, byte[]? json = null)
    {
        // Manifest, download and key API requests all pass this check: HTTPS only, the one fixed
        // host, default port, and no user info.
        if (uri.Scheme != Uri.UriSchemeHttps || uri.Host != "addons.example" || !uri.IsDefaultPort || uri.UserInfo.Length != 0)
        {
            throw new InvalidDataException("仅允许通过 HTTPS 从 addons.example 下载。");
        }
        // The linked source adds a 90-second limit on top of the caller's token. When it fires,
        // the caller's token is not cancelled, which is how CheckAsync tells a timeout from a user
        // cancellation.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(90));
        using var request = new HttpRequestMessage(json is null ? HttpMethod.Get : HttpMethod.Post, uri);
        if (json is not null)
        {
            request.Content = new ByteArrayContent(json);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        }
        request.Headers.UserAgent.ParseAdd("MiteTec/" + ManagerVersion.Current);
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
        // Reading headers first lets the body be streamed through the size cap instead of buffered
        // whole.
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        // Since the handler does not follow redirects, any 3xx reply reaches this line and is
        // treated as an error.
        if ((int)response.StatusCode is >= 300 and < 400)
        {
            throw new InvalidDataException("官网返回了重定向，已停止下载。请稍后重试。");
        }
        // For a POST, an error body with a message becomes an InvalidOperationException carrying
        // the server's text. An unparseable or empty body falls through to
        // EnsureSuccessStatusCode, which throws HttpRequestException. Error bodies are read up to
        // 64 KiB.
        if (json is not null && !response.IsSuccessStatusCode)
        {
            ApiErrorEnvelope? refusal = null;
            try { refusal = JsonSerializer.Deserialize<ApiErrorEnvelope>(await ReadCappedAsync(response, 65_536, timeout.Token)); }
            catch (JsonException) { }
            if (!string.IsNullOrWhiteSpace(refusal?.Error?.Message))
            {
                throw new InvalidOperationException(refusal.Error.Message);
            }
        }
        response.EnsureSuccessStatusCode();
        // The final request URI must equal the one requested.
        if (response.RequestMessage?.RequestUri != uri)
        {
            throw new InvalidDataException("下载地址发生了变化，已停止安装。");
        }
        // This rejects early when Content-Length is declared too large. When the header is absent
        // the comparison is false, and ReadCappedAsync still enforces the cap.
        if (response.Content.Headers.ContentLength > maximum)
        {
            throw new InvalidDataException("下载内容超过允许的大小。");
        }
        return await ReadCappedAsync(response, maximum, timeout.Token);
    }

    /// <summary>
    /// Throws as soon as the bytes read so far plus the next chunk would pass the maximum. With a
    /// maximum of 100 bytes, a 64-byte chunk followed by 40 more gives 104 and throws; exactly 100
    /// is accepted.
    /// </summary>
    private static async Task<byte[]> ReadCappedAsync(HttpResponseMessage response, long maximum, CancellationToken ct)
    {
        await using var input = await response.Content.ReadAsStreamAsync(ct);
        using var output = new MemoryStream();
        var buffer = new byte[64 * 1024];
        int n;
        while ((n = await input.ReadAsync(buffer, ct)) != 0)
        {
            if (output.Length + n > maximum)
            {
                throw new InvalidDataException("下载内容超过允许的大小。");
            }
            output.Write(buffer, 0, n);
        }
        return output.ToArray();
    }

    /// <summary>
    /// Two passes. The first checks every entry's name, type and size and writes nothing. The
    /// second writes only the files under the add-on's own folder, then checks the extracted TOC
    /// against the manifest.
    /// </summary>
    private static void ExtractArchive(byte[] bytes, AddonDefinition addon, ReleaseManifest release, string destination)
    {
        using var stream = new MemoryStream(bytes, false);
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
        // The archive must hold between 1 and 4096 entries.
        if (archive.Entries.Count > 4096 || archive.Entries.Count == 0)
        {
            throw new InvalidDataException("安装包文件数量无效。");
        }
        // paths maps each entry path to whether it is a directory, case-insensitively. canonical
        // maps every path prefix to the first spelling seen.
        var paths = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        var canonical = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var files = new List<(ZipArchiveEntry Entry, string Canonical)>();
        long total = 0;
        foreach (var entry in archive.Entries)
        {
            var raw = entry.FullName;
            var directory = raw.EndsWith('/');
            // A trailing slash marks a directory entry; it is stripped so "Foo/" and "Foo" are the
            // same key.
            var canonicalPath = directory ? raw[..^1] : raw;
            // Rejects empty or over-220-character paths, leading slashes, backslashes, colons and
            // NUL characters.
            if (canonicalPath.Length == 0 || canonicalPath.Length > 220 || canonicalPath.StartsWith('/') || canonicalPath.Contains('\\') || canonicalPath.Contains(':') || canonicalPath.Contains('\0'))
            {
                throw new InvalidDataException("安装包包含不安全的路径。");
            }
            var parts = canonicalPath.Split('/');
            foreach (var part in parts)
            {
                // Each segment is rejected if it is blank, "." or "..", ends in a space or dot,
                // has control or wildcard characters, or is a device name such as CON or COM1.txt.
                // Segments named WTF or SavedVariables, or starting with a dot, are rejected too.
                var reserved = string.IsNullOrWhiteSpace(part) || part is "." or ".." || part.EndsWith(' ') || part.EndsWith('.')
                    || part.Any(c => c < ' ' || "<>\"|?*".Contains(c)) || Regex.IsMatch(part, "^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])(?:\\.|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
                    || part.Equals("WTF", StringComparison.OrdinalIgnoreCase) || part.Equals("SavedVariables", StringComparison.OrdinalIgnoreCase)
                    || part.StartsWith('.');
                if (reserved)
                {
                    throw new InvalidDataException("安装包包含系统保留名、隐私目录或不安全路径。");
                }
            }
            // Every prefix is compared with its first spelling. "Foo/Media/a.tga" followed by
            // "Foo/media/b.tga" finds "Foo/media" stored as "Foo/Media" and throws.
            for (var i = 1; i <= parts.Length; i++)
            {
                var path = string.Join('/', parts.Take(i));
                if (canonical.TryGetValue(path, out var existing) && existing != path)
                {
                    throw new InvalidDataException("安装包的目录或文件大小写不一致。");
                }
                _ = canonical.TryAdd(path, path);
            }
            // The upper 16 bits hold the Unix mode. After masking, 0x8000 is a regular file,
            // 0x4000 a directory, and 0 means no Unix type was recorded. Any other type, such as a
            // symlink, is rejected, as is the Windows reparse-point attribute 0x400.
            var type = (entry.ExternalAttributes >> 16) & 0xF000;
            if ((type is not (0 or 0x8000 or 0x4000)) || (type == 0x4000 && !directory) || (type == 0x8000 && directory) || (entry.ExternalAttributes & 0x400) != 0)
            {
                throw new InvalidDataException("安装包包含符号链接或特殊文件。");
            }
            if (!paths.TryAdd(canonicalPath, directory))
            {
                throw new InvalidDataException("安装包包含重复文件名（包括大小写重复）。");
            }
            // The checked addition throws OverflowException on overflow. The total declared
            // uncompressed size is capped at 128 MiB; CopyExact later enforces each declared
            // length.
            total = checked(total + entry.Length);
            if (total > 128L * 1024 * 1024 || entry.Length > MaximumArchiveBytes || (directory && entry.Length != 0))
            {
                throw new InvalidDataException("安装包解压后超过大小限制。");
            }
            // Outside the add-on folder, only three fixed top-level file names are allowed. They
            // are accepted but not extracted.
            if (parts[0] != addon.Id)
            {
                if (parts.Length != 1 || directory || (canonicalPath != "LICENSE.txt" && canonicalPath != "安装使用说明.txt" && canonicalPath != $"{addon.Id}-表情包制作器.html"))
                {
                    throw new InvalidDataException("安装包包含另一个插件或未知的顶层内容。");
                }
            }
            else if (!directory)
            {
                files.Add((entry, canonicalPath));
            }
        }
        // Rejects a path whose ancestor is recorded as a file, such as the file "Foo/a" together
        // with "Foo/a/b".
        foreach (var item in paths)
        {
            var parts = item.Key.Split('/');
            for (var i = 1; i < parts.Length; i++)
            {
                if (paths.TryGetValue(string.Join('/', parts.Take(i)), out var parentDirectory) && !parentDirectory)
                {
                    throw new InvalidDataException("安装包中文件与目录发生冲突。");
                }
            }
        }
        // The archive must contain "<id>/<id>.toc" among its files.
        if (files.Count == 0 || !files.Any(x => x.Canonical == $"{addon.Id}/{addon.Id}.toc"))
        {
            throw new InvalidDataException("安装包缺少匹配的插件 TOC。");
        }
        Directory.CreateDirectory(destination);
        foreach (var file in files)
        {
            var target = Path.Combine(destination, file.Canonical.Replace('/', Path.DirectorySeparatorChar));
            PathSafety.AssertNoLinks(target);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            using var input = file.Entry.Open();
            // CreateNew fails rather than overwrite. Duplicates were already rejected, so the
            // staging folder starts empty.
            using var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            CopyExact(input, output, file.Entry.Length);
        }
        var toc = ReadToc(Path.Combine(destination, addon.Id, $"{addon.Id}.toc"));
        // The version string must match exactly, and the interface must equal the manifest's.
        if (toc.Version != release.Version || toc.Interface != release.Compatibility.Interface)
        {
            throw new InvalidDataException("安装包内 TOC 版本或客户端与官网信息不符。");
        }
    }

    /// <summary>
    /// Fails when the stream yields more bytes than expected, stopping before the excess is
    /// written, and also when it yields fewer. The zip's declared length is therefore never trusted
    /// alone.
    /// </summary>
    private static void CopyExact(Stream input, Stream output, long expected)
    {
        var buffer = new byte[64 * 1024];
        long actual = 0;
        int n;
        while ((n = input.Read(buffer)) > 0)
        {
            actual += n;
            if (actual > expected)
            {
                throw new InvalidDataException("安装包的实际内容大小与目录信息不符。");
            }
            output.Write(buffer, 0, n);
        }
        if (actual != expected)
        {
            throw new InvalidDataException("安装包文件不完整。");
        }
    }

    /// <summary>
    /// The TOC is capped at 64 KiB and must have exactly one "## Version:" line and one "##
    /// Interface:" line of digits. An interface too large for int fails TryParse and throws.
    /// </summary>
    private static (string Version, int Interface) ReadToc(string path)
    {
        if (new FileInfo(path).Length > 64 * 1024)
        {
            throw new InvalidDataException("TOC 文件过大。");
        }
        var text = File.ReadAllText(path, Encoding.UTF8);
        var versions = Regex.Matches(text, @"^##\s*Version\s*:\s*(\S+)\s*$", RegexOptions.IgnoreCase | RegexOptions.Multiline);
        var interfaces = Regex.Matches(text, @"^##\s*Interface\s*:\s*(\d+)\s*$", RegexOptions.IgnoreCase | RegexOptions.Multiline);
        if (versions.Count != 1 || interfaces.Count != 1 || !int.TryParse(interfaces[0].Groups[1].Value, out var client))
        {
            throw new InvalidDataException("插件 TOC 缺少唯一有效的版本或客户端标记。");
        }
        var version = versions[0].Groups[1].Value;
        _ = Versions.Parse(version);
        return (version, client);
    }

    private void RequireGameClosed()
    {
        if (isGameRunning())
        {
            throw new IOException("游戏正在运行，已暂缓安装。请完整退出魔兽世界，管理器会在下次检查时重试。");
        }
    }

    /// <summary>
    /// All update state lives under &lt;game&gt;/Interface/.MiteTec, with one folder per add-on id
    /// and its pending folder inside.
    /// </summary>
    private static string RootStatePath(string game) => Path.Combine(game, "Interface", ".MiteTec");
    private static string StatePath(string game, AddonDefinition addon) => Path.Combine(RootStatePath(game), addon.Id);
    private static string PendingPath(string game, AddonDefinition addon) => Path.Combine(StatePath(game, addon), "pending");
    private static string TargetPath(string game, AddonDefinition addon) => Path.Combine(GamePaths.AddonsDirectory(game), addon.Id);

    /// <summary>
    /// One lock per game directory covers all add-ons. FileShare.None keeps the file exclusive
    /// until the returned stream is disposed, and a failed open becomes a clearer IOException.
    /// </summary>
    private static FileStream AcquireLock(string game)
    {
        var root = RootStatePath(game);
        PathSafety.AssertNoLinks(root);
        Directory.CreateDirectory(root);
        var path = Path.Combine(root, "update.lock");
        PathSafety.AssertNoLinks(path);
        try
        {
            return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException error)
        {
            throw new IOException("另一个管理器正在更新这个游戏目录，请稍后重试。", error);
        }
    }

    /// <summary>
    /// Backup ids begin with a UTC timestamp in fixed-width digits, so a descending ordinal sort
    /// puts the newest first. Folders without the add-on's TOC are skipped.
    /// </summary>
    private static string? FindBackup(string game, AddonDefinition addon)
    {
        var root = BackupDirectory(game, addon);
        PathSafety.AssertNoLinks(root);
        if (!Directory.Exists(root))
        {
            return null;
        }
        foreach (var directory in Directory.EnumerateDirectories(root).OrderDescending(StringComparer.Ordinal))
        {
            PathSafety.AssertTreeSafe(directory);
            if (File.Exists(Path.Combine(directory, $"{addon.Id}.toc")))
            {
                return directory;
            }
        }
        return null;
    }

    /// <summary>
    /// The journal is written to a temporary file, flushed to disk, then renamed over the final
    /// name, so Recover reads either the previous or the new journal whole.
    /// </summary>
    private static void WriteJournal(string pending, Journal journal)
    {
        var temporary = Path.Combine(pending, "journal.tmp");
        var final = Path.Combine(pending, "journal.json");
        PathSafety.AssertNoLinks(temporary);
        using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(stream, journal, JsonOptions);
            stream.Flush(true);
        }
        File.Move(temporary, final, true);
    }

    /// <summary>
    /// Order: write the journal with HadOriginal, move the current folder to original, move the
    /// staged folder into place, mark the journal committed, then FinishCommit. Recover can resume
    /// from each gap between these steps.
    /// </summary>
    private void Commit(string game, AddonDefinition addon, IProgress<string>? progress)
    {
        RequireGameClosed();
        var pending = PendingPath(game, addon);
        var target = TargetPath(game, addon);
        var stage = Path.Combine(pending, "payload", addon.Id);
        var original = Path.Combine(pending, "original");
        PathSafety.AssertTreeSafe(pending);
        PathSafety.AssertTreeSafe(target);
        Directory.CreateDirectory(GamePaths.AddonsDirectory(game));
        // The id has 8 date digits, "T", 13 time digits, "Z", a dash and 32 hex digits, which is
        // the pattern Recover checks before using it as a folder name.
        var journal = new Journal { HadOriginal = Directory.Exists(target), BackupId = DateTime.UtcNow.ToString("yyyyMMddTHHmmssfffffffZ") + "-" + Guid.NewGuid().ToString("N") };
        WriteJournal(pending, journal);
        RequireGameClosed();
        progress?.Report("保存旧版并安装新文件…");
        if (journal.HadOriginal)
        {
            Directory.Move(target, original);
        }
        try
        {
            RequireGameClosed();
            Directory.Move(stage, target);
            journal.Committed = true;
            WriteJournal(pending, journal);
        }
        catch
        {
            if (Directory.Exists(original) && !Directory.Exists(target))
            {
                Directory.Move(original, target);
            }
            throw;
        }
        FinishCommit(game, addon, journal);
        progress?.Report($"{addon.DisplayName}已安装。重新启动游戏后生效。");
    }

    /// <summary>
    /// Decides from the pending folder and its journal whether to delete, complete or undo an
    /// interrupted swap. It returns quietly when there is no pending folder.
    /// </summary>
    private void Recover(string game, AddonDefinition addon, IProgress<string>? progress)
    {
        var pending = PendingPath(game, addon);
        PathSafety.AssertNoLinks(pending);
        if (!Directory.Exists(pending))
        {
            return;
        }
        RequireGameClosed();
        PathSafety.AssertTreeSafe(pending);
        var journalPath = Path.Combine(pending, "journal.json");
        // No journal means the stop came before Commit's first move, so pending holds only staged
        // files and the add-on folder is untouched.
        if (!File.Exists(journalPath))
        {
            Directory.Delete(pending, true);
            return;
        }
        Journal journal;
        try
        {
            journal = JsonSerializer.Deserialize<Journal>(File.ReadAllText(journalPath)) ?? throw new InvalidDataException("恢复记录为空。");
        }
        catch (JsonException error)
        {
            throw new InvalidDataException($"更新恢复记录损坏，已保留所有文件：{pending}", error);
        }
        // The id is checked because it becomes part of folder names under backups and recovered.
        if (!Regex.IsMatch(journal.BackupId, "^\\d{8}T\\d{13}Z-[a-f0-9]{32}$", RegexOptions.CultureInvariant))
        {
            throw new InvalidDataException($"更新恢复记录无效，已保留所有文件：{pending}");
        }
        if (journal.Committed)
        {
            FinishCommit(game, addon, journal);
            return;
        }
        var target = TargetPath(game, addon);
        var original = Path.Combine(pending, "original");
        var stage = Path.Combine(pending, "payload", addon.Id);
        PathSafety.AssertTreeSafe(target);
        // An uncommitted swap with the old folder set aside. Whatever now sits at the target,
        // possibly the new files, is moved to recovered, then the old folder is put back.
        if (Directory.Exists(original))
        {
            PreserveUncommittedTarget(game, addon, target, journal.BackupId);
            Directory.Move(original, target);
        }
        else if (!journal.HadOriginal && !Directory.Exists(stage) && Directory.Exists(target))
        {
            PreserveUncommittedTarget(game, addon, target, journal.BackupId);
        }
        // In the remaining cases the staged files were never moved and the target is as it was, so
        // only pending is removed.
        Directory.Delete(pending, true);
        progress?.Report("已恢复上次中断的更新，旧文件保持可用。");
    }

    /// <summary>
    /// Files are moved to recovered/&lt;journal id&gt;-&lt;new guid&gt; and are not deleted here.
    /// </summary>
    private static void PreserveUncommittedTarget(string game, AddonDefinition addon, string target, string id)
    {
        if (!Directory.Exists(target))
        {
            return;
        }
        var destination = Path.Combine(StatePath(game, addon), "recovered", $"{id}-{Guid.NewGuid():N}");
        PathSafety.AssertNoLinks(destination);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        Directory.Move(target, destination);
    }

    /// <summary>
    /// Safe to run twice: once original has been moved into backups, a repeat only deletes pending.
    /// Commit and Recover both end here.
    /// </summary>
    private static void FinishCommit(string game, AddonDefinition addon, Journal journal)
    {
        var pending = PendingPath(game, addon);
        var original = Path.Combine(pending, "original");
        if (Directory.Exists(original))
        {
            var target = Path.Combine(BackupDirectory(game, addon), journal.BackupId);
            PathSafety.AssertNoLinks(target);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            Directory.Move(original, target);
        }
        Directory.Delete(pending, true);
    }

    /// <summary>
    /// TaskCanceledException derives from OperationCanceledException, so both get the timeout
    /// message. The HTTP status code is appended when the exception carries one.
    /// </summary>
    private static string FriendlyError(Exception error) => error switch
    {
        TaskCanceledException or OperationCanceledException => "官网请求超时，请检查网络后重试。",
        UnauthorizedAccessException => "没有写入游戏目录的权限。请将游戏放在当前用户可写的位置，或用具有目录权限的账户运行管理器。",
        HttpRequestException http => $"暂时无法连接官网，请检查网络后重试。{(http.StatusCode is { } status ? $"（HTTP {(int)status}）" : "")}",
        _ => error.Message
    };

    /// <summary>
    /// Serialized as journal.json in the pending folder; the property names are the JSON keys
    /// Recover reads back.
    /// </summary>
    private sealed class Journal
    {
        public bool HadOriginal { get; set; }
        public string BackupId { get; set; } = "";
        public bool Committed { get; set; }
    }

    public void Dispose()
    {
        if (ownsClient)
        {
            http.Dispose();
        }
    }
}

/// <summary>
/// Sent in the User-Agent header of every request.
/// </summary>
public static class ManagerVersion {
    public const string Current = "0.4.0";
}
