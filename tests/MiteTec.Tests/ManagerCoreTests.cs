/*
 * Tests the manager's core pieces, each against files under a temporary root that Dispose removes.
 * It covers resolving a chosen folder to the game folder, saving and loading settings, normalizing
 * and masking keys, parsing and comparing versions, and when a catalog status offers an install.
 * MakeGame takes the executable's name, so the same helper can also build a folder the resolver
 * must refuse.
 */
using MiteTec.Core;

namespace MiteTec.Tests;

public sealed class ManagerCoreTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("mitetec-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    private string MakeGame(string executable = "Wow.exe")
    {
        var game = Path.Combine(root, "World of Warcraft", "_forever_");
        Directory.CreateDirectory(Path.Combine(game, "Interface", "AddOns"));
        File.WriteAllText(Path.Combine(game, executable), "");
        return game;
    }

    [Fact]
    public void GamePathsAcceptTheGameFolderAndEachFolderInsideIt()
    {
        var game = MakeGame();
        // The parent of _forever_, the folder itself with or without a trailing separator, its
        // Interface and AddOns subfolders, and a quoted path must all resolve to the same game
        // folder.
        foreach (var selection in new[] { Path.GetDirectoryName(game)!, game, game + Path.DirectorySeparatorChar, Path.Combine(game, "Interface"), Path.Combine(game, "Interface", "AddOns"), "\"" + game + "\"" })
        {
            Assert.Equal(game, GamePaths.Resolve(selection));
        }
    }

    [Fact]
    public void GamePathsExplainEachUnusableFolder()
    {
        Assert.Contains("请先选择", Assert.Throws<InvalidDataException>(() => GamePaths.Resolve(" ")).Message);
        Assert.Throws<DirectoryNotFoundException>(() => GamePaths.Resolve(Path.Combine(root, "missing")));
        // A folder with no _forever_ inside gets a message naming the folder it expected.
        Assert.Contains("_forever_", Assert.Throws<InvalidDataException>(() => GamePaths.Resolve(root)).Message);
        var game = MakeGame("Notes.txt");
        Assert.Contains("没有找到魔兽世界程序", Assert.Throws<InvalidDataException>(() => GamePaths.Resolve(game)).Message);
        Directory.CreateDirectory(Path.Combine(root, "real"));
        File.WriteAllText(Path.Combine(root, "real", "Wow.exe"), "");
        Directory.CreateDirectory(Path.Combine(root, "linked"));
        // The link's target holds a valid executable, yet a _forever_ that is a symbolic link is
        // still refused.
        Directory.CreateSymbolicLink(Path.Combine(root, "linked", "_forever_"), Path.Combine(root, "real"));
        Assert.Throws<InvalidDataException>(() => GamePaths.Resolve(Path.Combine(root, "linked")));
    }

    [Fact]
    public void SettingsSurviveASaveAndAMissingFileGivesDefaults()
    {
        var store = new SettingsStore(Path.Combine(root, "state"));
        var fresh = store.Load();
        Assert.True(fresh.AutoUpdateManager);
        Assert.Empty(fresh.ManagedAddons);

        var settings = new ManagerSettings { GameDirectory = MakeGame(), ManagedAddons = ["MyForeverCoach"], AutoUpdate = true, AutoUpdateManager = false };
        // A second call must return the same id, and the id must survive a save and reload.
        var device = settings.EnsureDeviceId();
        Assert.Equal(device, settings.EnsureDeviceId());
        settings.AddonKeys["MyForeverPaladin"] = "OK-AAAA-BBBB-CCCC";
        store.Save(settings);

        var loaded = new SettingsStore(Path.Combine(root, "state")).Load();
        Assert.Equal(settings.GameDirectory, loaded.GameDirectory);
        Assert.Equal(["MyForeverCoach"], loaded.ManagedAddons);
        Assert.True(loaded.AutoUpdate);
        Assert.False(loaded.AutoUpdateManager);
        Assert.Equal(device, loaded.EnsureDeviceId());
        Assert.Equal("OK-AAAA-BBBB-CCCC", loaded.GetAddonKey("MyForeverPaladin"));
        Assert.Null(loaded.GetAddonKey("MyForeverCoach"));
        // Only settings.json is written, so saving leaves no temporary or extra files, and keys
        // live in the same file.
        Assert.Equal(["settings.json"], Directory.GetFiles(store.DirectoryPath).Select(Path.GetFileName));

        File.WriteAllText(Path.Combine(store.DirectoryPath, "settings.json"), "{ broken");
        // Unlike the AI settings store, a corrupt manager settings file throws rather than falling
        // back to defaults.
        Assert.Throws<InvalidDataException>(() => store.Load());
    }

    [Fact]
    public void KeysAreNormalizedAndMasked()
    {
        // Surrounding whitespace is trimmed and letters are upper-cased; a blank key becomes null.
        Assert.Equal("OK-ABCD-EFGH-IJKL", ManagerSettings.NormalizeKey("  ok-abcd-efgh-ijkl \n"));
        Assert.Null(ManagerSettings.NormalizeKey("   "));
        Assert.Equal("OK-****-****-IJKL", ManagerSettings.MaskKey("OK-ABCD-EFGH-IJKL"));
        // A key without dashes is still masked, so its leading characters do not appear.
        Assert.DoesNotContain("ABCD", ManagerSettings.MaskKey("ABCDEFGHIJ"));
    }

    [Theory]
    [InlineData("0.2.1", "0.2.0", 1)]
    [InlineData("0.10.0", "0.9.9", 1)]
    [InlineData("1.2", "1.2.0", 0)]
    [InlineData("1.0.0", "1.0.0.1", -1)]
    public void VersionsCompareNumerically(string a, string b, int expected)
    {
        Assert.Equal(expected, Math.Sign(Versions.Compare(a, b)));
    }

    /// <summary>
    /// Rejected: empty text, a letter prefix, a suffix, an empty part, and five parts.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("v1.0")]
    [InlineData("1.0-beta")]
    [InlineData("1..0")]
    [InlineData("1.2.3.4.5")]
    public void VersionsRefuseWhatIsNotDottedNumbers(string text)
    {
        Assert.Throws<InvalidDataException>(() => Versions.Parse(text));
    }

    [Fact]
    public void ACatalogStatusOnlyOffersAnInstallWhenItMovesForward()
    {
        var release = AddonSite.Manifest(AddonSite.Coach, "0.3.0", [1]);
        // Install is offered for the newer release but not for the same version, not when an error
        // text is set, and not when a key is needed.
        Assert.True(new AddonStatus(AddonSite.Coach, "0.2.1", release, null).CanInstall);
        Assert.False(new AddonStatus(AddonSite.Coach, "0.3.0", release, null).CanInstall);
        Assert.False(new AddonStatus(AddonSite.Coach, null, release, "错误").CanInstall);
        Assert.False(new AddonStatus(AddonSite.Keyed, null, release, null) { NeedsKey = true }.CanInstall);
        // A definition copied with a changed Id no longer matches the catalog, so Require throws.
        Assert.Throws<ArgumentException>(() => AddonCatalog.Require(AddonSite.Coach with { Id = "Other" }));
    }
}
