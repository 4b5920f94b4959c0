/*
 * Tests UpdateService's add-on check, install, update backup, restore, key verification and crash
 * recovery. The AddonSite fixture serves manifests, packages and key endpoints through stubbed
 * routes and gives each test its own temporary game folder. A test publishes a version, drives the
 * service, then inspects the AddOns folder, the backup directory and the pending area under
 * Interface/.MiteTec. The crafted journals show that a later check rolls back an uncommitted
 * install, finishes a committed one and refuses a journal whose backup id has parent segments.
 * Hostile or mismatched archives, wrong sizes or hashes, foreign hosts, redirects and a running
 * game must all fail with nothing left in place.
 */
using System.IO.Compression;
using System.Net;
using System.Text.Json;
using MiteTec.Core;

namespace MiteTec.Tests;

public sealed class UpdateServiceTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new class instance for each test, so every test gets its own fixture, routes
    /// and folders, and Dispose removes them.
    /// </summary>
    private readonly AddonSite site = new();
    private UpdateService Service => site.Service;
    private static AddonDefinition Coach => AddonSite.Coach;

    public void Dispose() => site.Dispose();

    /// <summary>
    /// Tests tell which version is in place by finding the "## Version:" line in this toc.
    /// </summary>
    private string InstalledToc() => File.ReadAllText(Path.Combine(site.AddonPath, Coach.Id + ".toc"));

    /// <summary>
    /// Sets up a prior state in three steps: publish, check (failing with the status error if the
    /// version can't be installed), then install the exact manifest that the check returned.
    /// </summary>
    private async Task InstallAsync(string version)
    {
        site.Publish(version);
        var status = await Service.CheckAsync(Coach, site.Game, null, "device", default);
        Assert.True(status.CanInstall, status.Error);
        await Service.InstallAsync(Coach, status.Latest!, site.Game, null, default, null, "device");
    }

    [Fact]
    public async Task CheckReportsTheServedReleaseAndNothingInstalled()
    {
        site.Publish("0.2.1");
        // The check gets the game folder's parent rather than the game folder itself and still
        // reports the served release with nothing installed.
        var status = await Service.CheckAsync(Coach, Path.GetDirectoryName(site.Game)!, null, "device", default);
        Assert.Null(status.Error);
        Assert.Null(status.InstalledVersion);
        Assert.Equal("0.2.1", status.Latest!.Version);
        Assert.True(status.CanInstall);
        Assert.False(status.NeedsKey);
    }

    [Fact]
    public async Task InstallPutsTheAddonInPlaceAndACheckThenFindsItCurrent()
    {
        await InstallAsync("0.2.1");
        Assert.Contains("## Version: 0.2.1", InstalledToc());
        var status = await Service.CheckAsync(Coach, site.Game, null, "device", default);
        Assert.Equal("0.2.1", status.InstalledVersion);
        Assert.False(status.CanInstall);
        // A first install replaces nothing, so it leaves no backup.
        Assert.False(Service.HasBackup(Coach, site.Game));
    }

    [Fact]
    public async Task UpdateKeepsTheOldVersionAsABackupAndRestoreBringsItBack()
    {
        await InstallAsync("0.2.1");
        await InstallAsync("0.3.0");
        Assert.Contains("## Version: 0.3.0", InstalledToc());
        Assert.True(Service.HasBackup(Coach, site.Game));
        // Updating from 0.2.1 to 0.3.0 leaves exactly one backup directory.
        Assert.Single(Directory.GetDirectories(UpdateService.BackupDirectory(site.Game, Coach)));

        await Service.RestoreAsync(Coach, site.Game);
        Assert.Contains("## Version: 0.2.1", InstalledToc());
        // The newer version is now the backup, so restoring again goes forward.
        Assert.Equal(2, Directory.GetDirectories(UpdateService.BackupDirectory(site.Game, Coach)).Length);
        // The restore leaves no pending folder behind.
        Assert.False(Directory.Exists(Path.Combine(site.Game, "Interface", ".MiteTec", Coach.Id, "pending")));
    }

    [Fact]
    public async Task InstallRefusesTheSameOrAnOlderVersion()
    {
        await InstallAsync("0.3.0");
        var older = site.Publish("0.2.1");
        // 0.2.1 is older than the installed 0.3.0, so the install throws and the 0.3.0 toc stays.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Service.InstallAsync(Coach, older, site.Game));
        Assert.Contains("## Version: 0.3.0", InstalledToc());
    }

    [Fact]
    public async Task RestoreWithoutABackupIsRefused()
    {
        await InstallAsync("0.2.1");
        // A single install leaves no backup, so there is nothing to restore.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Service.RestoreAsync(Coach, site.Game));
    }

    [Fact]
    public async Task TheKeyApiRefusesAndNothingIsInstalledOrUnlocked()
    {
        var keyed = AddonSite.Keyed;
        site.Routes["https://addons.example/api/keys/latest"] = _ => AddonSite.Json(HttpStatusCode.OK, new { requires_key = true });
        // The verify endpoint answers 403 with a JSON error body whose message the service is
        // expected to pass on.
        site.Routes["https://addons.example/api/keys/verify"] = _ => AddonSite.Json(HttpStatusCode.Forbidden, new { error = new { code = "invalid_key", message = "激活 Key 无效。" } });

        var status = await Service.CheckAsync(keyed, site.Game, "OK-AAAA-BBBB-CCCC", "device-1", default);
        Assert.True(status.NeedsKey);
        Assert.False(status.CanInstall);
        Assert.Null(status.Error);
        // The check must POST the key, the device id and the add-on id in its JSON body to the
        // latest endpoint.
        Assert.Contains(site.Requests, r => r.StartsWith("POST https://addons.example/api/keys/latest") && r.Contains("\"key\":\"OK-AAAA-BBBB-CCCC\"") && r.Contains("\"device_id\":\"device-1\"") && r.Contains(keyed.Id));

        var refusal = await Assert.ThrowsAsync<InvalidOperationException>(() => Service.VerifyKeyAsync(keyed, "OK-AAAA-BBBB-CCCC", "device-1"));
        // The exception message is the body's error.message, unchanged.
        Assert.Equal("激活 Key 无效。", refusal.Message);

        var package = AddonSite.Zip(($"{keyed.Id}/{keyed.Id}.toc", AddonSite.Toc("1.0.0")));
        await Assert.ThrowsAsync<InvalidOperationException>(() => Service.InstallAsync(keyed, AddonSite.Manifest(keyed, "1.0.0", package), site.Game, null, default, "OK-AAAA-BBBB-CCCC", "device-1"));
        Assert.False(Directory.Exists(Path.Combine(site.Game, "Interface", "AddOns", keyed.Id)));
        // No request reached a downloads path, so the refusal stopped the install before any
        // package was fetched.
        Assert.DoesNotContain(site.Requests, r => r.Contains("/downloads/"));
    }

    [Fact]
    public async Task AKeyRefusalWithoutAnErrorBodyIsAnHttpError()
    {
        // A 502 with an HTML body carries no JSON error, so the failure surfaces as
        // HttpRequestException rather than InvalidOperationException.
        site.Routes["https://addons.example/api/keys/verify"] = _ => new HttpResponseMessage(HttpStatusCode.BadGateway) { Content = new StringContent("<html>") };
        await Assert.ThrowsAsync<HttpRequestException>(() => Service.VerifyKeyAsync(AddonSite.Keyed, "OK-AAAA-BBBB-CCCC", "device-1"));
    }

    /// <summary>
    /// Each row pairs a label with a zip. Most rows include the valid toc, so that only the named
    /// defect can cause the refusal.
    /// </summary>
    public static TheoryData<string, byte[]> BadArchives()
    {
        var id = Coach.Id;
        var toc = ($"{id}/{id}.toc", AddonSite.Toc("1.0.0"));
        var link = new MemoryStream();
        using (var archive = new ZipArchive(link, ZipArchiveMode.Create, true))
        {
            var entry = archive.CreateEntry($"{id}/{id}.toc");
            using (var writer = new StreamWriter(entry.Open())) writer.Write(AddonSite.Toc("1.0.0"));
            // The high 16 bits of a zip entry's ExternalAttributes hold a Unix file mode, and this
            // value gives the symbolic-link row.
            archive.CreateEntry($"{id}/link.lua").ExternalAttributes = 0xA1FF << 16;
        }
        return new()
        {
            { "parent path", AddonSite.Zip(toc, ($"{id}/../evil.lua", "x")) },
            { "absolute path", AddonSite.Zip(toc, ("/etc/evil", "x")) },
            { "backslash", AddonSite.Zip(toc, ($"{id}\\evil.lua", "x")) },
            { "another add-on", AddonSite.Zip(toc, ("Other/Other.toc", "x")) },
            { "saved variables", AddonSite.Zip(toc, ($"{id}/SavedVariables/x.lua", "x")) },
            { "device name", AddonSite.Zip(toc, ($"{id}/CON.lua", "x")) },
            { "case clash", AddonSite.Zip(toc, ($"{id}/Media/a.tga", "x"), ($"{id}/media/b.tga", "x")) },
            { "duplicate", AddonSite.Zip(toc, ($"{id}/A.lua", "x"), ($"{id}/a.lua", "x")) },
            { "file and folder", AddonSite.Zip(toc, ($"{id}/A", "x"), ($"{id}/A/b.lua", "x")) },
            { "no toc", AddonSite.Zip(($"{id}/Core.lua", "x")) },
            { "toc of another version", AddonSite.Zip(($"{id}/{id}.toc", AddonSite.Toc("0.9.0"))) },
            { "symbolic link", link.ToArray() }
        };
    }

    [Theory]
    [MemberData(nameof(BadArchives))]
    public async Task UnsafeOrMismatchedArchivesAreRefusedAndLeaveNoTrace(string reason, byte[] package)
    {
        var release = site.Publish("1.0.0", package);
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => Service.InstallAsync(Coach, release, site.Game));
        // The label is passed as the assertion message, so a failure names the offending row.
        Assert.False(string.IsNullOrEmpty(error.Message), reason);
        // Neither the add-on folder nor the pending area may survive a refused archive.
        Assert.False(Directory.Exists(site.AddonPath), reason);
        Assert.False(Directory.Exists(Path.Combine(site.Game, "Interface", ".MiteTec", Coach.Id, "pending")), reason);
    }

    [Fact]
    public async Task AllowedTopLevelNotesAreNotExtracted()
    {
        var id = Coach.Id;
        // A top-level LICENSE.txt outside the add-on folder is accepted but never copied into
        // AddOns.
        var release = site.Publish("1.0.0", AddonSite.Zip(($"{id}/{id}.toc", AddonSite.Toc("1.0.0")), ("LICENSE.txt", "MIT")));
        await Service.InstallAsync(Coach, release, site.Game);
        Assert.False(File.Exists(Path.Combine(site.Game, "Interface", "AddOns", "LICENSE.txt")));
        Assert.True(File.Exists(Path.Combine(site.AddonPath, id + ".toc")));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task APackageWhoseSizeOrHashDiffersIsRefused(bool size)
    {
        var release = site.Publish("1.0.0");
        // The size grows by one or the hash is replaced by a 64-character string that won't match.
        // Both cases produce a message mentioning SHA-256.
        if (size) release.Download.SizeBytes += 1;
        else release.Download.Sha256 = new string('0', 64);
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => Service.InstallAsync(Coach, release, site.Game));
        Assert.Contains("SHA-256", error.Message);
        Assert.False(Directory.Exists(site.AddonPath));
    }

    [Fact]
    public async Task AManifestForAnotherClientOrHostIsAnErrorStatus()
    {
        var release = site.Publish("1.0.0");
        // With interface 11500 the status error names 16001, the value restored below to make the
        // manifest compatible again.
        release.Compatibility.Interface = 11500;
        site.Routes[Coach.ManifestUrl] = _ => AddonSite.Json(HttpStatusCode.OK, release);
        Assert.Contains("16001", (await Service.CheckAsync(Coach, site.Game)).Error);

        release.Compatibility.Interface = 16001;
        // A download URL on another host also makes the check an error.
        release.Download.Url = "https://elsewhere.example/downloads/" + release.Download.Filename;
        Assert.NotNull((await Service.CheckAsync(Coach, site.Game)).Error);

        // A 302 on the manifest URL is reported as an error, not followed.
        site.Routes[Coach.ManifestUrl] = _ => new HttpResponseMessage(HttpStatusCode.Found) { Headers = { Location = new Uri("https://elsewhere.example/") } };
        Assert.Contains("重定向", (await Service.CheckAsync(Coach, site.Game)).Error);
    }

    [Fact]
    public async Task NothingIsInstalledWhileTheGameRuns()
    {
        var release = site.Publish("1.0.0");
        site.GameRunning = true;
        // While the game runs, both install and restore throw IOException before writing anything.
        // After the game stops, the same release installs.
        await Assert.ThrowsAsync<IOException>(() => Service.InstallAsync(Coach, release, site.Game));
        await Assert.ThrowsAsync<IOException>(() => Service.RestoreAsync(Coach, site.Game));
        Assert.False(Directory.Exists(site.AddonPath));
        site.GameRunning = false;
        await Service.InstallAsync(Coach, release, site.Game);
        Assert.Contains("## Version: 1.0.0", InstalledToc());
    }

    [Fact]
    public async Task AnInterruptedInstallIsRolledBackBeforeTheNextCheck()
    {
        await InstallAsync("0.2.1");
        // As if the manager stopped after moving the old copy aside and half-placing the new one.
        var pending = Path.Combine(site.Game, "Interface", ".MiteTec", Coach.Id, "pending");
        Directory.CreateDirectory(pending);
        Directory.Move(site.AddonPath, Path.Combine(pending, "original"));
        Directory.CreateDirectory(site.AddonPath);
        File.WriteAllText(Path.Combine(site.AddonPath, "half.lua"), "");
        // The journal records that an original existed and names a backup, but Committed is false,
        // so recovery must roll back.
        File.WriteAllText(Path.Combine(pending, "journal.json"), JsonSerializer.Serialize(new { HadOriginal = true, BackupId = "20260801T0000000000000Z-" + new string('a', 32), Committed = false }));

        site.GameRunning = true;
        // Recovery also waits for the game: while it runs, the check returns an error instead.
        Assert.NotNull((await Service.CheckAsync(Coach, site.Game)).Error);
        site.GameRunning = false;
        // The rollback restores 0.2.1, removes pending and leaves exactly one directory under
        // recovered.
        var status = await Service.CheckAsync(Coach, site.Game);
        Assert.Equal("0.2.1", status.InstalledVersion);
        Assert.False(Directory.Exists(pending));
        Assert.Single(Directory.GetDirectories(Path.Combine(site.Game, "Interface", ".MiteTec", Coach.Id, "recovered")));
    }

    [Fact]
    public async Task ACommittedInstallIsFinishedAndABadJournalKeepsEveryFile()
    {
        await InstallAsync("0.2.1");
        var pending = Path.Combine(site.Game, "Interface", ".MiteTec", Coach.Id, "pending");
        Directory.CreateDirectory(Path.Combine(pending, "original"));
        File.WriteAllText(Path.Combine(pending, "original", Coach.Id + ".toc"), AddonSite.Toc("0.1.0"));
        // A BackupId with parent segments makes the check an error, and every pending file is
        // kept.
        File.WriteAllText(Path.Combine(pending, "journal.json"), JsonSerializer.Serialize(new { HadOriginal = true, BackupId = "../../escape", Committed = true }));
        Assert.NotNull((await Service.CheckAsync(Coach, site.Game)).Error);
        Assert.True(Directory.Exists(pending));

        // With a well-formed id and Committed true, the install is finished instead: 0.2.1 stays,
        // pending is removed and a backup now exists.
        File.WriteAllText(Path.Combine(pending, "journal.json"), JsonSerializer.Serialize(new { HadOriginal = true, BackupId = "20260801T0000000000000Z-" + new string('b', 32), Committed = true }));
        Assert.Equal("0.2.1", (await Service.CheckAsync(Coach, site.Game)).InstalledVersion);
        Assert.False(Directory.Exists(pending));
        Assert.True(Service.HasBackup(Coach, site.Game));
    }
}
