/*
 * Fakes an add-on download site for UpdateService tests. The class is itself the
 * HttpMessageHandler behind the service's HttpClient, so every request goes through SendAsync: it
 * is logged in Requests and answered from Routes, or with 404 when no route matches. Publish
 * builds a package and its manifest and registers both URLs. The constructor lays out a temporary
 * game folder, and Dispose disposes the service and then deletes that whole tree.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MiteTec.Core;

namespace MiteTec.Tests;

/// <summary>
/// Serves manifests, packages and key API replies to UpdateService through its HttpClient, and
/// makes a temporary game folder.
/// </summary>
internal sealed class AddonSite : HttpMessageHandler
{
    /// <summary>
    /// Single throws unless the catalog has exactly one add-on without a key, and the next line
    /// needs exactly one with a key, so the fixture fails early if the catalog changes shape.
    /// </summary>
    public static readonly AddonDefinition Coach = AddonCatalog.All.Single(a => !a.RequiresKey);
    public static readonly AddonDefinition Keyed = AddonCatalog.All.Single(a => a.RequiresKey);
    /// <summary>
    /// Keys are the full absolute URL as Uri.ToString gives it; any URL not present here gets 404.
    /// </summary>
    public readonly Dictionary<string, Func<HttpRequestMessage, HttpResponseMessage>> Routes = new();
    /// <summary>
    /// One entry per request, in send order: method, URL and body joined by spaces, with an empty
    /// body when the request has no content.
    /// </summary>
    public readonly List<string> Requests = new();
    /// <summary>
    /// Read through the lambda handed to UpdateService, so a test can flip it at any time without
    /// rebuilding the service.
    /// </summary>
    public bool GameRunning;
    public string Root { get; } = Directory.CreateTempSubdirectory("mitetec-").FullName;
    public string Game { get; }
    public UpdateService Service { get; }

    public AddonSite()
    {
        Game = Path.Combine(Root, "World of Warcraft", "_forever_");
        Directory.CreateDirectory(Game);
        File.WriteAllText(Path.Combine(Game, "Wow.exe"), "");
        // The HttpClient wraps this handler, so no request leaves the process; service state lives
        // under Root and is removed with it.
        Service = new UpdateService(Path.Combine(Root, "state"), new HttpClient(this), () => GameRunning);
    }

    public string AddonPath => Path.Combine(Game, "Interface", "AddOns", Coach.Id);

    public static byte[] Zip(params (string Name, string Text)[] entries)
    {
        using var stream = new MemoryStream();
        // leaveOpen is true so the MemoryStream outlives the archive; the archive must be disposed
        // before ToArray, because that writes the zip's central directory.
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
        {
            foreach (var (name, text) in entries)
            {
                // UTF-8 without a byte order mark, so each entry holds only the text's bytes.
                using var writer = new StreamWriter(archive.CreateEntry(name).Open(), new UTF8Encoding(false));
                writer.Write(text);
            }
        }
        return stream.ToArray();
    }

    public static string Toc(string version) => $"## Interface: 16001\n## Title: Coach\n## Version: {version}\n";

    /// <summary>Serves a release of the free add-on with a package and returns its manifest.</summary>
    public ReleaseManifest Publish(string version, byte[]? package = null)
    {
        package ??= Zip(($"{Coach.Id}/{Coach.Id}.toc", Toc(version)), ($"{Coach.Id}/Core.lua", "-- " + version));
        // The manifest's size and SHA-256 come from this exact package, so a custom package passed
        // in still matches its own manifest.
        var release = Manifest(Coach, version, package);
        // Publishing again replaces the manifest route; the older download route stays, because
        // each version has its own download URL.
        Routes[Coach.ManifestUrl] = _ => Json(HttpStatusCode.OK, release);
        Routes[release.Download.Url] = _ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(package) };
        return release;
    }

    public static ReleaseManifest Manifest(AddonDefinition addon, string version, byte[] package) => new()
    {
        SchemaVersion = 1, Name = addon.Id, Version = version, Channel = "stable",
        Compatibility = new ReleaseCompatibility { Interface = 16001, Product = "国服魔兽世界：无限", Client = "16001" },
        Changes = ["修复"], Validation = ["测试"],
        Download = new ReleaseDownload { Filename = $"{addon.Id}-{version}.zip", Url = $"https://addons.example/downloads/{addon.Id}-{version}.zip", SizeBytes = package.Length, Sha256 = Convert.ToHexString(SHA256.HashData(package)) }
    };

    public static HttpResponseMessage Json(HttpStatusCode status, object body) => new(status) { Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json") };

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var url = request.RequestUri!.ToString();
        Requests.Add(request.Method + " " + url + " " + (request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken)));
        var response = Routes.TryGetValue(url, out var route) ? route(request) : new HttpResponseMessage(HttpStatusCode.NotFound);
        // Responses built by routes carry no request, so it is attached here for any caller that
        // reads response.RequestMessage.
        response.RequestMessage = request;
        return response;
    }

    protected override void Dispose(bool disposing)
    {
        Service.Dispose();
        Directory.Delete(Root, true);
    }
}
