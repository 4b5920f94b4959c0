/*
 * Builds a per-character dashboard of daily play statistics from collector save files inside a
 * game directory, and keeps a local JSON archive of them. RefreshAsync runs one Refresh at a time
 * on the thread pool. Refresh resolves the game folder and checks the collector manifest. It loads
 * the archive for that folder, walks the account tree for save files, parses each into day
 * contributions and upserts them into the archive. It saves the archive only if it was read
 * without error, then groups contributions by character and day. Every parse step throws
 * InvalidDataException on malformed input, which the caller turns into a deduplicated notice.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MiteTec.Core;

public sealed class BehaviorDataService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    /// <summary>
    /// Strict UTF-8: no BOM is written, and invalid bytes raise DecoderFallbackException instead of
    /// becoming replacement characters; Refresh catches that exception as unreadable input.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
    /// <summary>
    /// Days are bucketed in UTC+8; DayAt shifts epochs by this offset, so an event at 16:00 UTC
    /// lands on the next calendar day.
    /// </summary>
    private static readonly TimeSpan DayOffset = TimeSpan.FromHours(8);
    /// <summary>
    /// Ordinal keys are the accepted class tokens. A class is only stored when it is a key here,
    /// ValidateArchive rejects any other non-empty class, and the values are the display names used
    /// in DisplayName.
    /// </summary>
    internal static readonly Dictionary<string, string> ClassNames = new(StringComparer.Ordinal)
    {
        ["WARRIOR"] = "战士", ["PALADIN"] = "圣骑士", ["HUNTER"] = "猎人", ["ROGUE"] = "潜行者",
        ["PRIEST"] = "牧师", ["SHAMAN"] = "萨满祭司", ["MAGE"] = "法师", ["WARLOCK"] = "术士",
        ["DRUID"] = "德鲁伊", ["DEATHKNIGHT"] = "死亡骑士", ["MONK"] = "武僧", ["DEMONHUNTER"] = "恶魔猎手", ["EVOKER"] = "唤魔师"
    };

    /// <summary>
    /// Normalized once in the constructor; archives live under its "behavior" subfolder, one file
    /// per game directory.
    /// </summary>
    private readonly string stateDirectory;
    /// <summary>
    /// Single-permit gate so concurrent refreshes never read and rewrite the same archive file at
    /// once.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Upper bound for one collector save file, checked against the file length before reading.
    /// </summary>
    private const int MaxInputBytes = 8 * 1024 * 1024;
    /// <summary>
    /// Upper bound for the archive, enforced both when loading and before writing.
    /// </summary>
    private const int MaxArchiveBytes = 32 * 1024 * 1024;

    public BehaviorDataService(string stateDirectory)
    {
        this.stateDirectory = PathSafety.Normalize(stateDirectory);
    }

    public async Task<BehaviorDashboard> RefreshAsync(string? gameDirectory, CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The synchronous file work runs on the thread pool while the gate is held; the
            // finally block releases the permit even when Refresh throws or is cancelled.
            return await Task.Run(() => Refresh(gameDirectory, cancellationToken), cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    private BehaviorDashboard Refresh(string? selection, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var result = new BehaviorDashboard { RefreshedAt = DateTimeOffset.UtcNow };
        string game;
        // Resolution failures end the refresh early with only a notice, so nothing below runs
        // against an unknown directory.
        try { game = GamePaths.Resolve(selection); }
        catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException)
        {
            result.Notices.Add("请在插件管理中选择有效的无限客户端目录，再刷新行为统计。");
            return result;
        }
        // An IOException here only adds a notice; IsGameRunning stays false and the refresh
        // continues.
        try { result.IsGameRunning = GameProcesses.IsGameRunning(); }
        catch (IOException) { result.Notices.Add("暂时无法确认游戏是否运行；当前显示最近写盘的数据。"); }
        ReadCollector(game, result);
        // The archive name is the SHA-256 of the resolved game path, so each game directory gets
        // its own history file.
        string historyPath = Path.Combine(stateDirectory, "behavior", Hash(game) + ".json");
        var archive = new BehaviorArchive();
        // Cleared when the archive fails to load or validate; a false value stops the save below,
        // so the unreadable file on disk is not overwritten with a partial archive.
        bool trustedArchive = true;
        try
        {
            PathSafety.AssertNoLinks(historyPath);
            if (File.Exists(historyPath))
            {
                // The size is checked before reading, so an oversized file is never loaded into
                // memory.
                if (new FileInfo(historyPath).Length > MaxArchiveBytes) throw new InvalidDataException();
                archive = JsonSerializer.Deserialize<BehaviorArchive>(File.ReadAllText(historyPath, Utf8))
                    ?? throw new InvalidDataException();
                ValidateArchive(archive);
            }
        }
        catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException or JsonException or DecoderFallbackException)
        {
            archive = new BehaviorArchive();
            trustedArchive = false;
            result.Notices.Add("本机历史摘要无法读取，原文件已保留；本次仅显示仍可读取的游戏存档。");
        }
        var files = FindCollectorFiles(game, result, cancellationToken);
        // A failure in one file is caught per iteration and only adds a notice; the remaining
        // files still import and earlier archive data stays.
        foreach (var file in files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                var before = new FileInfo(file);
                long length = before.Length;
                var changed = before.LastWriteTimeUtc;
                if (length > MaxInputBytes) throw new InvalidDataException();
                PathSafety.AssertNoLinks(file);
                string raw = File.ReadAllText(file, Utf8);
                var after = new FileInfo(file);
                // Length and write time are compared before and after the read; if either changed,
                // the file was being rewritten during the read and the data is discarded as
                // InvalidDataException.
                if (after.Length != length || after.LastWriteTimeUtc != changed) throw new InvalidDataException();
                var root = BehaviorLuaReader.Parse(raw);
                // A missing schema field defaults to 1 and is accepted; any other value rejects
                // the file.
                if (Number(root, "schema", 1) != 1) throw new InvalidDataException();
                // The id is a hash of the save's path relative to the game folder, with separators
                // normalized to '/', so the same save maps to the same character on every refresh.
                string characterId = Hash(Path.GetRelativePath(game, file).Replace('\\', '/'));
                var character = ReadCharacter(root, characterId, cancellationToken);
                // SingleOrDefault relies on ValidateArchive having rejected duplicate ids.
                var metadata = archive.Characters.SingleOrDefault(x => x.Id == characterId);
                if (metadata is null)
                {
                    if (archive.Characters.Count >= 256)
                    {
                        Notice(result, "本机角色摘要已达容量上限，新增角色暂未导入，已有历史仍保留。");
                        continue;
                    }
                    // New characters get one more than the highest existing number, not the count:
                    // with numbers {1, 3} the next is 4.
                    metadata = new BehaviorCharacterMetadata { Id = characterId, Number = archive.Characters.Count == 0 ? 1 : archive.Characters.Max(c => c.Number) + 1 };
                    archive.Characters.Add(metadata);
                }
                // Level and class are only overwritten by valid parsed values, so a save lacking
                // them keeps what the archive already knew.
                if (character.Level > 0) metadata.Level = character.Level;
                if (ClassNames.ContainsKey(character.Class)) metadata.Class = character.Class;
                metadata.LastSavedAt = new DateTimeOffset(changed, TimeSpan.Zero);
                // Drops archived per-session contributions that the save's daily aggregate now
                // covers. The remaining entries are keyed by Key; new contributions with the same
                // key replace old ones and others are added.
                var contributions = archive.Contributions
                    .Where(c => !character.CoveredSessionPrefixes.Any(prefix => c.Key.StartsWith(prefix, StringComparison.Ordinal)))
                    .ToDictionary(c => c.Key, c => c, StringComparer.Ordinal);
                foreach (var contribution in character.Contributions) contributions[contribution.Key] = contribution;
                archive.Contributions = contributions.Values.ToList();
            }
            catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException or DecoderFallbackException or FormatException or OverflowException or ArgumentException)
            {
                Notice(result, "有采集存档暂时无法安全读取，已保留此前成功导入的摘要；可在游戏写盘完成后重试。");
            }
        }
        // Keeps the 50000 contributions with the latest dates; yyyy-MM-dd strings sort
        // chronologically under ordinal comparison.
        if (archive.Contributions.Count > 50000)
        {
            archive.Contributions = archive.Contributions.OrderByDescending(c => c.Day.Date, StringComparer.Ordinal).Take(50000).ToList();
            Notice(result, "本机摘要达到容量上限，现保留最近的统计记录。");
        }
        // Also skips writing when nothing was found and the archive is empty, so no empty history
        // file is created.
        if (trustedArchive && (files.Count > 0 || archive.Characters.Count > 0))
        {
            try { Save(historyPath, archive); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
            {
                Notice(result, "本次分析已完成，但本机历史摘要未能写入；请检查软件状态目录权限。");
            }
        }
        foreach (var metadata in archive.Characters.OrderBy(c => c.Number))
        {
            var contributions = archive.Contributions.Where(c => c.CharacterId == metadata.Id).ToList();
            // Characters whose contributions were all dropped or trimmed are left out of the
            // dashboard.
            if (contributions.Count == 0) continue;
            var character = new BehaviorCharacter
            {
                Id = metadata.Id,
                Class = metadata.Class,
                Level = metadata.Level,
                DisplayName = $"角色 {metadata.Number}" + (metadata.Level > 0 ? $" · {metadata.Level}级{ClassNames.GetValueOrDefault(metadata.Class, "未知职业")}" : "")
            };
            // Several contributions for one date, for example from different aggregate generations
            // or sessions, are merged into one day; days are listed newest first.
            foreach (var group in contributions.GroupBy(c => c.Day.Date).OrderByDescending(g => g.Key, StringComparer.Ordinal))
                character.Days.Add(MergeDay(group.Key, group.Select(c => c.Day)));
            result.Characters.Add(character);
            // Tracks the newest save write time across all shown characters.
            if (metadata.LastSavedAt is { } saved && (result.LatestSavedAt is null || saved > result.LatestSavedAt))
                result.LatestSavedAt = saved;
        }
        // Notices are added after all characters are built so each message appears once however
        // many days carry the flag.
        if (result.Characters.Any(c => c.Days.Any(d => d.HasLegacyData)))
            Notice(result, "包含旧版已保存片段，时长为片段估算、次数可能不完整；不代表全部游戏行为。");
        if (result.Characters.Any(c => c.Days.Any(d => d.IsPartial && !d.HasLegacyData)))
            Notice(result, "部分统计存在采集中断或字段缺口，请结合日期下的不完整提示查看。");
        if (result.IsGameRunning)
            Notice(result, "游戏运行中：这里显示最近写盘的数据。脱战后输入 /reload 或登出，再刷新可更新统计。");
        return result;
    }

    private static void Notice(BehaviorDashboard report, string message)
    {
        // Duplicate messages are ignored, so per-file failures in a loop produce a single notice.
        if (!report.Notices.Contains(message)) report.Notices.Add(message);
    }

    /// <summary>
    /// Lowercase 64-character hex SHA-256 of the UTF-8 input, the exact form ValidateArchive
    /// requires for character ids.
    /// </summary>
    private static string Hash(string input) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();

    private static void ReadCollector(string game, BehaviorDashboard result)
    {
        string manifest = Path.Combine(game, "Interface", "AddOns", "MyForeverCoach", "MyForeverCoach.toc");
        try
        {
            PathSafety.AssertNoLinks(manifest);
            // Installed status reflects whether the manifest exists; the version is read only for
            // manifests up to 64 KiB.
            result.CollectorInstalled = File.Exists(manifest);
            if (result.CollectorInstalled && new FileInfo(manifest).Length <= 64 * 1024)
            {
                string text = File.ReadAllText(manifest);
                // Takes a whole line such as "## Version: 0.2.1" and captures "0.2.1"; any other
                // form leaves CollectorVersion unset.
                var match = Regex.Match(text, "^## Version:\\s*(\\d+\\.\\d+\\.\\d+)\\s*$", RegexOptions.Multiline | RegexOptions.CultureInvariant);
                if (match.Success) result.CollectorVersion = match.Groups[1].Value;
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Notice(result, "暂时无法读取行为采集插件的安装状态。");
        }
    }

    /// <summary>
    /// Breadth-first walk from WTF/Account. It visits at most 4096 directories, collects at most
    /// 256 saves and goes at most four levels below the root. It returns the save paths in ordinal
    /// order so import order is stable.
    /// </summary>
    private static List<string> FindCollectorFiles(string game, BehaviorDashboard result, CancellationToken token)
    {
        var files = new List<string>();
        string root = Path.Combine(game, "WTF", "Account");
        if (!Directory.Exists(root)) return files;
        var queue = new Queue<(string Path, int Depth)>();
        queue.Enqueue((root, 0));
        int visitedDirectories = 0;
        try
        {
            while (queue.Count > 0)
            {
                token.ThrowIfCancellationRequested();
                var (path, depth) = queue.Dequeue();
                // The limit check runs on each dequeue; once either cap is hit the walk stops with
                // a notice and returns what it found so far.
                if (++visitedDirectories > 4096 || files.Count >= 256) { Notice(result, "角色目录超过单次读取上限，部分角色尚未导入。"); break; }
                // Reparse-point directories are skipped and never descended into.
                if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) { Notice(result, "已跳过链接目录，仅读取客户端内的普通采集存档。"); continue; }
                PathSafety.AssertNoLinks(path);
                // A SavedVariables folder is only checked for the collector save and is never
                // descended into.
                if (Path.GetFileName(path).Equals("SavedVariables", StringComparison.OrdinalIgnoreCase))
                {
                    string save = Path.Combine(path, "MyForeverCoach.lua");
                    if (File.Exists(save))
                    {
                        if ((File.GetAttributes(save) & FileAttributes.ReparsePoint) == 0) files.Add(save);
                        else Notice(result, "已跳过链接存档，仅读取客户端内的普通采集存档。");
                    }
                }
                else if (depth < 4)
                {
                    // Children are enqueued in ordinal order, so which directories fall under the
                    // cap is the same on every run.
                    foreach (string child in Directory.EnumerateDirectories(path).OrderBy(x => x, StringComparer.Ordinal))
                    {
                        // Stops enqueueing when pending plus visited directories would reach the
                        // visit cap, which bounds the queue size.
                        if (queue.Count + visitedDirectories >= 4096) { Notice(result, "角色目录超过单次读取上限，部分角色尚未导入。"); break; }
                        queue.Enqueue((child, depth + 1));
                    }
                }
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // An enumeration error stops the whole walk, but saves already collected are still
            // returned.
            Notice(result, "部分角色目录暂时无法读取，其已有摘要仍然保留。");
        }
        return files.OrderBy(x => x, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Parsed result for one save: the latest valid level and class, the contributions to upsert,
    /// and the session key prefixes that the daily aggregate replaces.
    /// </summary>
    private sealed class ParsedCharacter
    {
        public int Level { get; set; }
        public string Class { get; set; } = "";
        public List<BehaviorContribution> Contributions { get; } = new();
        public List<string> CoveredSessionPrefixes { get; } = new();
    }

    private static ParsedCharacter ReadCharacter(Dictionary<string, object?> root, string id, CancellationToken token)
    {
        var result = new ParsedCharacter();
        // Sessions are ordered by startedAt so that the level and class assignments below leave
        // the values from the latest session.
        var sessions = Items(Table(root, "sessions")).OrderBy(x => Number(x, "startedAt"))
            .ToList();
        foreach (var session in sessions)
        {
            var character = Table(session, "character");
            double level = Number(character, "level");
            // Levels outside 1..1000 are ignored rather than rejected.
            if (level is >= 1 and <= 1000) result.Level = (int)level;
            string name = Text(character, "class");
            if (ClassNames.ContainsKey(name)) result.Class = name;
        }
        var aggregate = Table(root, "behavior");
        bool hasAggregate = aggregate.Count != 0;
        if (hasAggregate)
        {
            // The aggregate must declare schema 1 and the UTC+08:00 day basis, matching DayOffset.
            if (Number(aggregate, "schema") != 1 || Text(aggregate, "dayBasis") != "UTC+08:00") throw new InvalidDataException();
            string generation = Text(aggregate, "generation");
            // A numeric generation is formatted round-trip invariant, so 42 becomes "42".
            if (generation.Length == 0 && aggregate.GetValueOrDefault("generation") is double number)
                generation = number.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
            // An empty generation fails here, so an aggregate always needs a usable generation.
            if (generation.Length is < 1 or > 128) throw new InvalidDataException();
            var days = Table(aggregate, "days");
            if (days.Count > 100) throw new InvalidDataException();
            foreach (var item in days)
            {
                string date = item.Key;
                object? raw = item.Value;
                token.ThrowIfCancellationRequested();
                if (!ValidDate(date) || raw is not Dictionary<string, object?> row) throw new InvalidDataException();
                // The key combines character id, the generation hash and the date, so re-reading
                // the same generation replaces its days while a new generation adds separate keys.
                result.Contributions.Add(new BehaviorContribution { Key = id + ":day:" + Hash(generation) + ":" + date, CharacterId = id, Day = ReadDay(date, row) });
            }
        }
        foreach (var session in sessions)
        {
            token.ThrowIfCancellationRequested();
            // A session with its own behavior table is covered by the aggregate: its prefix marks
            // older per-session entries for removal. Otherwise its legacy days are imported, even
            // when the aggregate exists.
            if (Table(session, "behavior").Count > 0 && hasAggregate) result.CoveredSessionPrefixes.Add(id + ":session:" + Hash(Text(session, "id")) + ":");
            else foreach (var legacy in BehaviorLegacyAnalysis.Read(session, token))
            {
                string sessionId = Text(session, "id");
                // Legacy keys embed the session id hash, so the id must be 1..128 characters.
                if (sessionId.Length is < 1 or > 128) throw new InvalidDataException();
                result.Contributions.Add(new BehaviorContribution { Key = id + ":session:" + Hash(sessionId) + ":" + legacy.Date, CharacterId = id, Day = legacy });
            }
        }
        // Legacy days come from another parser, so every contribution is checked against the same
        // bounds before import.
        foreach (var contribution in result.Contributions) ValidateDay(contribution.Day);
        return result;
    }

    internal static BehaviorDay ReadDay(string date, Dictionary<string, object?> raw)
    {
        // Both tables must be present and non-empty, or the day is rejected.
        var time = Table(raw, "time"); var counts = Table(raw, "counts");
        if (time.Count == 0 || counts.Count == 0) throw new InvalidDataException();
        // Each listed key must exist with a non-null value, and the call to Number range-checks it
        // even for keys not copied below.
        foreach (string key in new[] { "observedSeconds", "combatSeconds", "nonCombatSeconds", "pausedSeconds", "unknownCombatSeconds" })
            if (!time.TryGetValue(key, out object? value) || value is null) throw new InvalidDataException();
            else Number(time, key);
        foreach (string key in new[] { "combatsEntered", "combatsCompleted", "deaths", "castsStarted", "castsSucceeded", "castsFailed", "castsInterrupted", "questsAccepted", "questsTurnedIn", "levelsGained", "xpGained" })
            if (!counts.TryGetValue(key, out object? value) || value is null) throw new InvalidDataException();
            else Integer(counts, key);
        var day = new BehaviorDay { Date = date, Counts = new BehaviorCounts {
            CollectedSeconds = Number(time, "observedSeconds"), CombatSeconds = Number(time, "combatSeconds"), NonCombatSeconds = Number(time, "nonCombatSeconds"), UnknownCombatSeconds = Number(time, "unknownCombatSeconds"),
            CombatEntries = Integer(counts, "combatsEntered"), CombatsCompleted = Integer(counts, "combatsCompleted"), Deaths = Integer(counts, "deaths"), CastSuccesses = Integer(counts, "castsSucceeded"),
            CastFailures = Integer(counts, "castsFailed"), CastInterruptions = Integer(counts, "castsInterrupted"), QuestsAccepted = Integer(counts, "questsAccepted"), QuestsTurnedIn = Integer(counts, "questsTurnedIn"), XpGained = Integer(counts, "xpGained"), LevelsGained = Integer(counts, "levelsGained") }};
        // Time components may exceed the collected total by at most 2 seconds: collected 100 with
        // parts summing to 102 passes, 103 fails.
        if (day.Counts.CollectedSeconds > 86401 || day.Counts.CombatSeconds + day.Counts.NonCombatSeconds + day.Counts.UnknownCombatSeconds > day.Counts.CollectedSeconds + 2) throw new InvalidDataException();
        ValidateCounts(day.Counts);
        var quality = Table(raw, "quality");
        foreach (string key in new[] { "xpGaps", "unknownMapSeconds", "detailDropped" })
            if (!quality.TryGetValue(key, out object? value) || value is null) throw new InvalidDataException();
            else Number(quality, key);
        day.DetailDropped = Integer(quality, "detailDropped");
        // Any quality field other than detailDropped with a positive number or true marks the day
        // partial; xpGaps 0 with unknownMapSeconds 12 is partial.
        day.IsPartial = quality.Any(kv => kv.Key != "detailDropped" && (kv.Value is double d && d > 0 || kv.Value is bool b && b));
        // Spell keys must be decimal ids, and at most 128 rows are allowed; names pass through
        // Label.
        foreach (var (key, value) in Limited(Table(raw, "spells"))) { long id = Id(key); if (value is not Dictionary<string, object?> row) throw new InvalidDataException(); day.Spells.Add(new BehaviorSpell { SpellId = id, Name = Label(Text(row, "name")), Successes = Integer(row, "succeeded"), Failures = Integer(row, "failed"), Interrupted = Integer(row, "interrupted") }); }
        foreach (var (key, value) in Limited(Table(raw, "maps"))) { long id = Id(key); if (value is not Dictionary<string, object?> row) throw new InvalidDataException(); day.Zones.Add(new BehaviorZone { MapId = id, Name = Label(Text(row, "name")), Seconds = Number(row, "seconds"), Visits = Integer(row, "visits"), XpGained = Integer(row, "xpGained"), Deaths = Integer(row, "deaths"), CombatEntries = Integer(row, "combatsEntered") }); }
        // Collector 0.2.1 and later writes these three figures on every map row.
        var maps = Table(raw, "maps").Values.OfType<Dictionary<string, object?>>().ToList();
        // Zone detail is claimed only if every map row has all three fields.
        day.HasZoneDetail = maps.Count > 0 && maps.All(row => new[] { "xpGained", "deaths", "combatsEntered" }.All(row.ContainsKey));
        ValidateDay(day);
        return day;
    }

    /// <summary>
    /// Missing or non-table values become an empty ordinal table, so callers can chain lookups
    /// without null checks.
    /// </summary>
    internal static Dictionary<string, object?> Table(Dictionary<string, object?> obj, string key) => obj.GetValueOrDefault(key) as Dictionary<string, object?> ?? new Dictionary<string, object?>(StringComparer.Ordinal);
    internal static string Text(Dictionary<string, object?> obj, string key) => obj.GetValueOrDefault(key) as string ?? "";
    internal static double Number(Dictionary<string, object?> obj, string key, double fallback = 0)
    {
        // Missing or null yields the fallback; anything present must be a finite double within
        // 0..2^53-1.
        if (!obj.TryGetValue(key, out object? value) || value is null) return fallback;
        if (value is not double number || !double.IsFinite(number) || number < 0 || number > 9_007_199_254_740_991) throw new InvalidDataException();
        return number;
    }
    /// <summary>
    /// Rejects fractional values: 3.0 gives 3, 3.5 throws.
    /// </summary>
    internal static long Integer(Dictionary<string, object?> obj, string key) { double value = Number(obj, key); if (value != Math.Truncate(value)) throw new InvalidDataException(); return (long)value; }
    internal static bool Flag(Dictionary<string, object?> obj, string key) => obj.GetValueOrDefault(key) is bool b && b;
    /// <summary>
    /// Lists table values ordered by numeric key, non-numeric keys last; values that are not tables
    /// are dropped.
    /// </summary>
    internal static IEnumerable<Dictionary<string, object?>> Items(Dictionary<string, object?> obj) => obj.OrderBy(kv => long.TryParse(kv.Key, out long i) ? i : long.MaxValue).Select(kv => kv.Value).OfType<Dictionary<string, object?>>();
    /// <summary>
    /// Rejects tables with more than 128 entries instead of truncating them.
    /// </summary>
    private static IEnumerable<KeyValuePair<string, object?>> Limited(Dictionary<string, object?> obj) { if (obj.Count > 128) throw new InvalidDataException(); return obj; }
    /// <summary>
    /// NumberStyles.None rejects signs and whitespace, so "+5" fails; accepted ids lie in
    /// 1..2147483647.
    /// </summary>
    private static long Id(string key) { if (!long.TryParse(key, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out long value) || value <= 0 || value >= 2147483648) throw new InvalidDataException(); return value; }
    internal static bool ValidDate(string value) => DateOnly.TryParseExact(value, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _);
    /// <summary>
    /// Values over 128 characters become empty. Otherwise it strips |c color codes, |r, and |T..|t
    /// and |A..|a escapes, then control and format characters, and trims. ValidateDay requires
    /// stored names to already equal this result.
    /// </summary>
    internal static string Label(string value) => value.Length > 128 ? "" : Regex.Replace(Regex.Replace(value, "\\|c[0-9a-fA-F]{8}|\\|r|\\|T.*?\\|t|\\|A.*?\\|a", ""), "[\\p{Cc}\\p{Cf}]", "").Trim();
    internal static string DayAt(double epoch)
    {
        // Seconds are scaled to milliseconds under checked conversion; timestamps outside the
        // supported range become InvalidDataException.
        try { return DateTimeOffset.FromUnixTimeMilliseconds(checked((long)(epoch * 1000))).ToOffset(DayOffset).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture); }
        catch (ArgumentOutOfRangeException) { throw new InvalidDataException(); }
    }

    internal static BehaviorDay MergeDay(string date, IEnumerable<BehaviorDay> source)
    {
        var merged = new BehaviorDay { Date = date };
        var days = source.ToList();
        // A merged day has zone detail only when every part has it.
        merged.HasZoneDetail = days.Count > 0 && days.All(d => d.HasZoneDetail);
        // Flags combine with OR and counters add up; Add mutates merged.Counts in place.
        foreach (var day in days) { Add(merged.Counts, day.Counts); merged.IsPartial |= day.IsPartial; merged.HasLegacyData |= day.HasLegacyData; merged.DetailDropped += day.DetailDropped; }
        // Spells are merged by id with summed counts; the name is the last non-empty one in source
        // order.
        foreach (var group in days.SelectMany(d => d.Spells).GroupBy(s => s.SpellId)) merged.Spells.Add(new BehaviorSpell { SpellId = group.Key, Name = group.Select(s => s.Name).LastOrDefault(n => n.Length > 0) ?? "", Successes = group.Sum(s => s.Successes), Failures = group.Sum(s => s.Failures), Interrupted = group.Sum(s => s.Interrupted) });
        foreach (var group in days.SelectMany(d => d.Zones).GroupBy(z => z.MapId)) merged.Zones.Add(new BehaviorZone { MapId = group.Key, Name = group.Select(z => z.Name).LastOrDefault(n => n.Length > 0) ?? "", Seconds = group.Sum(z => z.Seconds), Visits = group.Sum(z => z.Visits), XpGained = group.Sum(z => z.XpGained), Deaths = group.Sum(z => z.Deaths), CombatEntries = group.Sum(z => z.CombatEntries) });
        return merged;
    }

    /// <summary>
    /// Adds every field of b into a; b is left unchanged.
    /// </summary>
    internal static void Add(BehaviorCounts a, BehaviorCounts b)
    {
        a.CollectedSeconds += b.CollectedSeconds; a.CombatSeconds += b.CombatSeconds; a.NonCombatSeconds += b.NonCombatSeconds; a.UnknownCombatSeconds += b.UnknownCombatSeconds;
        a.CombatEntries += b.CombatEntries; a.CombatsCompleted += b.CombatsCompleted; a.Deaths += b.Deaths; a.CastSuccesses += b.CastSuccesses; a.CastFailures += b.CastFailures; a.CastInterruptions += b.CastInterruptions; a.QuestsAccepted += b.QuestsAccepted; a.QuestsTurnedIn += b.QuestsTurnedIn; a.XpGained += b.XpGained; a.LevelsGained += b.LevelsGained;
    }

    private static void ValidateArchive(BehaviorArchive archive)
    {
        // The whole archive is rejected on any bad field, so one inconsistency makes Refresh treat
        // it as unreadable rather than partly loading it.
        if (archive.Schema != 1 || archive.Characters is null || archive.Contributions is null || archive.Characters.Count > 256 || archive.Contributions.Count > 50000 ||
            archive.Characters.Any(c => c is null || c.Id is null || !Regex.IsMatch(c.Id, "^[a-f0-9]{64}$") || c.Number is <= 0 or > 10000 || c.Level is < 0 or > 1000 || c.Class is null || c.Class.Length > 0 && !ClassNames.ContainsKey(c.Class)) ||
            archive.Characters.Select(c => c.Id).Distinct().Count() != archive.Characters.Count) throw new InvalidDataException();
        foreach (var c in archive.Contributions)
        {
            // Each key must start with its character id and a colon, and must belong to a known
            // character; that prefix is what the covered-session filter in Refresh relies on.
            if (c is null || c.Key is null || c.CharacterId is null || c.Key.Length > 256 || !c.Key.StartsWith(c.CharacterId + ":", StringComparison.Ordinal) ||
                !archive.Characters.Any(x => x.Id == c.CharacterId) || c.Day is null || c.Day.Date is null || !ValidDate(c.Day.Date) || c.Day.Counts is null || c.Day.Spells is null || c.Day.Zones is null ||
                c.Day.Spells.Count > 1200 || c.Day.Zones.Count > 1200 || c.Day.DetailDropped < 0) throw new InvalidDataException();
            ValidateDay(c.Day);
        }
        // Keys must be unique because Refresh rebuilds the list through a key-indexed dictionary.
        if (archive.Contributions.Select(c => c.Key).Distinct().Count() != archive.Contributions.Count) throw new InvalidDataException();
    }

    private static void ValidateDay(BehaviorDay day)
    {
        ValidateCounts(day.Counts);
        // Names must already be in Label form; ids must lie in 1..int.MaxValue, and zone seconds
        // in 0..86401.
        if (day.DetailDropped is < 0 or > 1_000_000_000_000 || day.Spells.Count > 1200 || day.Zones.Count > 1200 || day.Spells.Any(s => s is null || s.Name is null || s.Name != Label(s.Name) || s.SpellId is <= 0 or > int.MaxValue || s.Successes is < 0 or > 1_000_000_000_000 || s.Failures is < 0 or > 1_000_000_000_000 || s.Interrupted is < 0 or > 1_000_000_000_000) || day.Zones.Any(z => z is null || z.Name is null || z.Name != Label(z.Name) || z.MapId is <= 0 or > int.MaxValue || !double.IsFinite(z.Seconds) || z.Seconds is < 0 or > 86401 || z.Visits is < 0 or > 1_000_000_000_000)) throw new InvalidDataException();
    }

    private static void ValidateCounts(BehaviorCounts counts)
    {
        // Reflection checks every public property of BehaviorCounts, so a newly added counter is
        // bounded to 0..10^12 without touching this method.
        foreach (var property in typeof(BehaviorCounts).GetProperties()) { double value = Convert.ToDouble(property.GetValue(counts), System.Globalization.CultureInfo.InvariantCulture); if (!double.IsFinite(value) || value < 0 || value > 1_000_000_000_000) throw new InvalidDataException(); }
        if (counts.CollectedSeconds > 86401 || counts.CombatSeconds + counts.NonCombatSeconds + counts.UnknownCombatSeconds > counts.CollectedSeconds + 2) throw new InvalidDataException();
    }

    private static void Save(string path, BehaviorArchive archive)
    {
        // The size is measured after serialization, so an archive too large to reload is refused
        // with an IOException, which Refresh reports as a notice.
        PathSafety.AssertNoLinks(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string json = JsonSerializer.Serialize(archive, JsonOptions);
        if (Encoding.UTF8.GetByteCount(json) > MaxArchiveBytes) throw new IOException();
        // The temporary file is in the target directory so the final move stays on the same
        // volume.
        string temporary = Path.Combine(Path.GetDirectoryName(path)!, ".behavior-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            // CreateNew fails instead of reusing an existing file; on non-Windows the file is
            // created readable and writable by the owner only.
            var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, Share = FileShare.None };
            if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            // Flush(true) pushes the bytes to disk before the rename replaces the old archive.
            using (var stream = new FileStream(temporary, options)) { byte[] bytes = Utf8.GetBytes(json); stream.Write(bytes); stream.Flush(true); }
            // Replaces the archive in one move, so readers see either the old file or the complete
            // new one.
            File.Move(temporary, path, overwrite: true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
