using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace MiteTec.Core;

/// <summary>
/// One add-on the manager may install. Id is also the folder name under Interface/AddOns and the
/// TOC file name inside it.
/// </summary>
public sealed record AddonDefinition(string Id, string DisplayName, string Description, bool RequiresKey, string ManifestUrl);

public static class AddonCatalog
{
    /// <summary>
    /// The add-ons in display order. A key-only add-on is checked through the key API instead of
    /// its manifest.
    /// </summary>
    public static IReadOnlyList<AddonDefinition> All { get; } =
    [
        new("MyForeverCoach", "玩家行为采集", "记录战斗、施法、任务与区域停留，供本机行为统计分析。", false, "https://addons.example/addons/MyForeverCoach/latest.json"),
        new("MyForeverPaladin", "圣骑士助手", "惩戒骑 / 防骑专版，需激活 Key 解锁。", true, "https://addons.example/addons/MyForeverPaladin/latest.json")
    ];

    /// <summary>
    /// Only the catalog's own definitions pass, so an Id from elsewhere never becomes a path.
    /// </summary>
    public static void Require(AddonDefinition addon)
    {
        if (!All.Contains(addon))
        {
            throw new ArgumentException("未知插件，管理器不会处理。", nameof(addon));
        }
    }
}

/// <summary>
/// The result of one check. Latest is null when the site gave no usable release; Error is the
/// message shown to the user.
/// </summary>
public sealed record AddonStatus(AddonDefinition Addon, string? InstalledVersion, ReleaseManifest? Latest, string? Error)
{
    /// <summary>The key API asks for a key before this add-on can be downloaded.</summary>
    public bool NeedsKey { get; init; }

    public bool CanInstall => Error is null && !NeedsKey && Latest is not null
        && (InstalledVersion is null || Versions.Compare(Latest.Version, InstalledVersion) > 0);
}

public sealed class ReleaseManifest
{
    [JsonPropertyName("schema_version")] public int SchemaVersion { get; set; }
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("channel")] public string Channel { get; set; } = "";
    /// <summary>
    /// Compatibility, Changes, Validation and Download stay null when the reply omits them;
    /// UpdateService.ValidateManifest rejects such a release.
    /// </summary>
    [JsonPropertyName("compatibility")] public ReleaseCompatibility Compatibility { get; set; } = null!;
    [JsonPropertyName("changes")] public List<string> Changes { get; set; } = null!;
    [JsonPropertyName("validation")] public List<string> Validation { get; set; } = null!;
    [JsonPropertyName("download")] public ReleaseDownload Download { get; set; } = null!;
}

public sealed class ReleaseCompatibility
{
    [JsonPropertyName("interface")] public int Interface { get; set; }
    [JsonPropertyName("product")] public string Product { get; set; } = "";
    [JsonPropertyName("client")] public string Client { get; set; } = "";
}

public sealed class ReleaseDownload
{
    [JsonPropertyName("filename")] public string Filename { get; set; } = "";
    [JsonPropertyName("url")] public string Url { get; set; } = "";
    [JsonPropertyName("size_bytes")] public long SizeBytes { get; set; }
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
}

/// <summary>
/// Dotted numeric versions such as 0.2.1: one to four parts of up to nine digits each.
/// </summary>
public static class Versions
{
    public static int[] Parse(string? text)
    {
        if (text is null || !Regex.IsMatch(text, @"^\d{1,9}(\.\d{1,9}){0,3}$", RegexOptions.CultureInvariant))
        {
            throw new InvalidDataException($"版本号格式无效：{text}");
        }
        return text.Split('.').Select(int.Parse).ToArray();
    }

    /// <summary>
    /// Missing parts count as 0, so 1.2 equals 1.2.0.
    /// </summary>
    public static int Compare(string a, string b)
    {
        var left = Parse(a);
        var right = Parse(b);
        for (var i = 0; i < Math.Max(left.Length, right.Length); i++)
        {
            var difference = (i < left.Length ? left[i] : 0).CompareTo(i < right.Length ? right[i] : 0);
            if (difference != 0)
            {
                return difference;
            }
        }
        return 0;
    }
}
