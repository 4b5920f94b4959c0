// Stand-in for the official add-on site https://addons.example, which can't be had here. It serves
// what MiteTec.Core asks of the site: each catalog add-on's manifest, the packages under
// /downloads/, and the key API. Manifests and packages are computed on every request from a folder
// of add-on sources (<folder>/<Id>/<any name>/ holding the add-on's files and its <Id>.toc), so a
// version dropped in while it runs is offered at the next check. The key API is a licence server:
// this stand-in always refuses.
//
// Usage: dotnet AddonsSite.dll <sources folder> <work folder>
// It listens for HTTPS on a loopback port with a self-signed certificate for addons.example, writes
// that certificate to <work>/addons.example.pem, and writes <work>/proxy-port: the port of a
// CONNECT forwarder on 127.0.0.1 that passes addons.example:443 (and nothing else) to the HTTPS port.
// With HTTPS_PROXY=http://127.0.0.1:<port> and SSL_CERT_FILE=<pem>, .NET's HttpClient reaches it.
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using MiteTec.Core;

if (args.Length != 2)
{
    Console.Error.WriteLine("usage: AddonsSite <sources folder> <work folder>");
    return 2;
}
var sources = Path.GetFullPath(args[0]);
var work = Path.GetFullPath(args[1]);
Directory.CreateDirectory(work);

using var rsa = RSA.Create(2048);
var request = new CertificateRequest("CN=addons.example", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var names = new SubjectAlternativeNameBuilder();
names.AddDnsName("addons.example");
request.CertificateExtensions.Add(names.Build());
request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
var certificate = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pkcs12), null);
File.WriteAllText(Path.Combine(work, "addons.example.pem"), certificate.ExportCertificatePem());

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 0, listen => listen.UseHttps(certificate)));
var app = builder.Build();

app.MapGet("/addons/{id}/latest.json", (string id) => Latest(id) is { } release ? Results.Json(release.Manifest) : Results.NotFound());
app.MapGet("/downloads/{name}", (string name) =>
{
    // A key-only add-on's package is never handed out: no key is ever accepted here.
    var release = AddonCatalog.All.Where(a => !a.RequiresKey).Select(a => Latest(a.Id)).FirstOrDefault(r => r?.Manifest.Download.Filename == name);
    return release is null ? Results.NotFound() : Results.Bytes(release.Package, "application/zip");
});
app.MapPost("/api/keys/latest", async (HttpRequest http) =>
{
    var addon = await AddonOf(http);
    return addon is null ? Refusal(StatusCodes.Status400BadRequest, "unknown_addon", "未知插件。")
        : Results.Json(new KeyLatestEnvelope { RequiresKey = true, Release = Latest(addon.Id)?.Manifest });
});
app.MapPost("/api/keys/verify", async (HttpRequest http) => await AddonOf(http) is null
    ? Refusal(StatusCodes.Status400BadRequest, "unknown_addon", "未知插件。")
    : Refusal(StatusCodes.Status403Forbidden, "invalid_key", "激活 Key 无效或已失效，请检查后重试。"));

await app.StartAsync();
var httpsPort = new Uri(app.Urls.First()).Port;
var proxy = new TcpListener(IPAddress.Loopback, 0);
proxy.Start();
_ = Task.Run(async () =>
{
    while (true) _ = Forward(await proxy.AcceptTcpClientAsync());
});
File.WriteAllText(Path.Combine(work, "proxy-port"), ((IPEndPoint)proxy.LocalEndpoint).Port.ToString());
Console.WriteLine($"addons.example stand-in: HTTPS 127.0.0.1:{httpsPort}, proxy 127.0.0.1:{((IPEndPoint)proxy.LocalEndpoint).Port}, sources {sources}");
await app.WaitForShutdownAsync();
return 0;

// The highest version found in <sources>/<id>/*/, packed with the add-on's folder at the top.
Release? Latest(string id)
{
    var addon = AddonCatalog.All.FirstOrDefault(a => a.Id == id);
    var folder = Path.Combine(sources, id);
    if (addon is null || !Directory.Exists(folder)) return null;
    var candidates = Directory.GetDirectories(folder)
        .Select(d => (Folder: d, Toc: Path.Combine(d, id + ".toc")))
        .Where(c => File.Exists(c.Toc))
        .Select(c => (c.Folder, Text: File.ReadAllText(c.Toc)))
        .Select(c => (c.Folder, c.Text, Version: TocField(c.Text, "Version")))
        .Where(c => c.Version is not null)
        .ToList();
    if (candidates.Count == 0) return null;
    var best = candidates.Aggregate((a, b) => Versions.Compare(b.Version!, a.Version!) > 0 ? b : a);
    var package = Pack(best.Folder, id);
    var channel = TocField(best.Text, "X-Channel") ?? "stable";
    var name = $"{id}-{best.Version}{(channel == "trial" ? "-Trial" : "")}.zip";
    return new Release(new ReleaseManifest
    {
        SchemaVersion = 1,
        Name = id,
        Version = best.Version!,
        Channel = channel,
        Compatibility = new ReleaseCompatibility { Interface = int.Parse(TocField(best.Text, "Interface") ?? "0"), Product = "国服魔兽世界：无限", Client = "无限 " + TocField(best.Text, "Interface") },
        Changes = (TocField(best.Text, "Notes") ?? "").Split('；', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList(),
        Validation = ["已在 Interface " + TocField(best.Text, "Interface") + " 客户端中安装并加载"],
        Download = new ReleaseDownload { Filename = name, Url = "https://addons.example/downloads/" + name, SizeBytes = package.Length, Sha256 = Convert.ToHexString(SHA256.HashData(package)) }
    }, package);
}

static string? TocField(string toc, string field) =>
    Regex.Match(toc, $@"^##\s*{field}\s*:\s*(.+?)\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase) is { Success: true } match ? match.Groups[1].Value : null;

// Entries are written in ordinal order with the files' own times, so the same folder always gives
// the same bytes and the manifest's hash matches the download.
static byte[] Pack(string folder, string id)
{
    using var output = new MemoryStream();
    using (var archive = new ZipArchive(output, ZipArchiveMode.Create, true))
    {
        foreach (var file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            var entry = archive.CreateEntry(id + "/" + Path.GetRelativePath(folder, file).Replace('\\', '/'), CompressionLevel.Optimal);
            entry.LastWriteTime = File.GetLastWriteTime(file);
            using var input = File.OpenRead(file);
            using var stream = entry.Open();
            input.CopyTo(stream);
        }
    }
    return output.ToArray();
}

static async Task<AddonDefinition?> AddonOf(HttpRequest http)
{
    var body = await System.Text.Json.JsonSerializer.DeserializeAsync<Dictionary<string, string?>>(http.Body);
    return AddonCatalog.All.FirstOrDefault(a => a.RequiresKey && a.Id == body?.GetValueOrDefault("addon"));
}

static IResult Refusal(int status, string code, string message) =>
    Results.Json(new ApiErrorEnvelope { Error = new ApiErrorDetail { Code = code, Message = message } }, statusCode: status);

// One tunnel: only CONNECT addons.example:443 is answered, and it always goes to this site.
async Task Forward(TcpClient client)
{
    using (client)
    {
        var stream = client.GetStream();
        var head = new StringBuilder();
        var one = new byte[1];
        while (!head.ToString().EndsWith("\r\n\r\n") && head.Length < 8192 && await stream.ReadAsync(one) == 1) head.Append((char)one[0]);
        if (!head.ToString().StartsWith("CONNECT addons.example:443 ", StringComparison.OrdinalIgnoreCase))
        {
            await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\n\r\n"));
            return;
        }
        using var site = new TcpClient();
        await site.ConnectAsync(IPAddress.Loopback, httpsPort);
        await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection Established\r\n\r\n"));
        var upstream = site.GetStream();
        await Task.WhenAny(stream.CopyToAsync(upstream), upstream.CopyToAsync(stream));
    }
}

sealed record Release(ReleaseManifest Manifest, byte[] Package);
