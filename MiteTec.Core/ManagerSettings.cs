using System.Text.Json;
using System.Text.RegularExpressions;

namespace MiteTec.Core;

public sealed class ManagerSettings
{
    public string GameDirectory { get; set; } = "";
    public List<string> ManagedAddons { get; set; } = [];
    public bool AutoUpdate { get; set; }
    public bool AutoUpdateManager { get; set; } = true;
    public string DeviceId { get; set; } = "";
    /// <summary>Activation keys by add-on id.</summary>
    public Dictionary<string, string> AddonKeys { get; set; } = new(StringComparer.Ordinal);

    /// <summary>
    /// The id is made once and then kept, so the key API sees the same device on every call.
    /// </summary>
    public string EnsureDeviceId()
    {
        if (string.IsNullOrWhiteSpace(DeviceId))
        {
            DeviceId = Guid.NewGuid().ToString("N");
        }
        return DeviceId;
    }

    public string? GetAddonKey(string id) => AddonKeys.TryGetValue(id, out var key) && !string.IsNullOrWhiteSpace(key) ? key : null;

    /// <summary>
    /// Keeps the first and last groups of a key shaped like OK-XXXX-XXXX-XXXX: OK-****-****-WXYZ.
    /// A key without groups keeps only its last four characters.
    /// </summary>
    public static string MaskKey(string key)
    {
        var parts = key.Split('-');
        if (parts.Length < 3)
        {
            return key.Length <= 4 ? new string('*', key.Length) : new string('*', key.Length - 4) + key[^4..];
        }
        return string.Join('-', parts.Select((part, index) => index == 0 || index == parts.Length - 1 ? part : new string('*', part.Length)));
    }

    /// <summary>
    /// Drops white space and upper-cases the key; null when nothing is left.
    /// </summary>
    public static string? NormalizeKey(string text)
    {
        var key = Regex.Replace(text, @"\s+", "").ToUpperInvariant();
        return key.Length == 0 ? null : key;
    }
}

/// <summary>
/// Keeps settings.json in one folder, by default the user's application data folder.
/// </summary>
public sealed class SettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public SettingsStore(string? directory = null)
    {
        DirectoryPath = PathSafety.Normalize(directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "MiteTec"));
    }

    public string DirectoryPath { get; }
    private string FilePath => Path.Combine(DirectoryPath, "settings.json");

    /// <summary>
    /// A missing file gives the defaults; an unreadable one throws.
    /// </summary>
    public ManagerSettings Load()
    {
        PathSafety.AssertNoLinks(FilePath);
        if (!File.Exists(FilePath))
        {
            return new ManagerSettings();
        }
        try
        {
            return JsonSerializer.Deserialize<ManagerSettings>(File.ReadAllText(FilePath)) ?? throw new InvalidDataException("设置文件为空。");
        }
        catch (JsonException error)
        {
            throw new InvalidDataException("设置文件已损坏。", error);
        }
    }

    /// <summary>
    /// Written to a temporary file, flushed, then moved over settings.json, so a crash leaves the
    /// old file or the new one.
    /// </summary>
    public void Save(ManagerSettings settings)
    {
        PathSafety.AssertNoLinks(FilePath);
        Directory.CreateDirectory(DirectoryPath);
        var temporary = Path.Combine(DirectoryPath, "settings.tmp");
        using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(stream, settings, JsonOptions);
            stream.Flush(true);
        }
        File.Move(temporary, FilePath, true);
    }
}
