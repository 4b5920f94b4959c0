/*
 * Tests the behaviour statistics path from saved files to AI reply. Saved-variable Lua files in a
 * temporary game tree are read, aggregate days are merged with per-record sessions, and the result
 * is archived. Insights are computed from day lists, a privacy-stripped summary is built, and the
 * chat call and its error messages are checked. The tests also cover AI settings storage, the Lua
 * reader's accepted grammar, and splitting per-record sessions into days. The helpers Day,
 * WriteSave, MakeGame, Detail and Session build inputs, and Chat captures the one request it
 * receives.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using MiteTec.Core;

namespace MiteTec.Tests;

public sealed class BehaviorTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder, removed
    /// recursively in Dispose.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("mitetec-").FullName;
    // 2026-12-10 23:59:00 at UTC+08:00.
    private const long LateEvening = 1796918340;

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// combatSeconds is fixed at 1200, so nonCombatSeconds is observed minus 1200; for example 3600
    /// gives 2400. Apart from interruptions and maps, every count is fixed: 20 combats entered, 1
    /// death and 5000 XP.
    /// </summary>
    private static string Day(string date, int observed, int interrupted, string maps) =>
        $"[\"{date}\"] = {{ time = {{ observedSeconds = {observed}, combatSeconds = 1200, nonCombatSeconds = {observed - 1200}, pausedSeconds = 0, unknownCombatSeconds = 0 }}, " +
        $"counts = {{ combatsEntered = 20, combatsCompleted = 19, deaths = 1, castsStarted = 70, castsSucceeded = 60, castsFailed = 4, castsInterrupted = {interrupted}, questsAccepted = 3, questsTurnedIn = 2, levelsGained = 1, xpGained = 5000 }}, " +
        $"quality = {{ xpGaps = 0, unknownMapSeconds = 0, detailDropped = 0 }}, spells = {{ [635] = {{ name = \"圣光术\", succeeded = 60, failed = 4, interrupted = {interrupted} }} }}, maps = {{ {maps} }} }},";

    /// <summary>
    /// The save body is wrapped in a comment line and a global table assignment, the form the
    /// reader accepts; the folder path carries the character name the service reads.
    /// </summary>
    private string WriteSave(string character, string body)
    {
        var folder = Path.Combine(root, "World of Warcraft", "_forever_", "WTF", "Account", "ACCOUNT", "Realm", character, "SavedVariables");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "MyForeverCoach.lua"), "-- saved\nMyForeverCoachDB = {\n" + body + "\n}\n");
        return folder;
    }

    private string MakeGame()
    {
        var game = Path.Combine(root, "World of Warcraft", "_forever_");
        Directory.CreateDirectory(game);
        File.WriteAllText(Path.Combine(game, "Wow.exe"), "");
        // A day of the 0.2.1 collector with zone detail, one without, and on the second day a
        // session of the older collector whose records are counted beside the aggregate.
        WriteSave("Hero",
            "schema = 1, sessions = { { id = \"old\", startedAt = " + (LateEvening - 600) + ", character = { level = 24, class = \"PALADIN\" }, dropped = 2, records = {" +
            " { t = 0, kind = \"snapshot\", data = { mapID = 1429, level = 24, xp = 100, xpMax = 1000 } }, { t = 10, kind = \"combat\", data = { phase = \"enter\" } }," +
            " { t = 20, kind = \"player_cast\", data = { event = \"UNIT_SPELLCAST_INTERRUPTED\", spellID = 635 } }, { t = 30, kind = \"death\", data = { event = \"PLAYER_DEAD\" } }," +
            " { t = 40, kind = \"snapshot\", data = { mapID = 1429, level = 24, xp = 400, xpMax = 1000 } } } } },\n" +
            "behavior = { schema = 1, dayBasis = \"UTC+08:00\", generation = 7, days = {\n" +
            Day("2026-12-09", 3600, 5, "[1429] = { name = \"艾尔文森林\", seconds = 3000, visits = 2, xpGained = 4000, deaths = 1, combatsEntered = 15 }") + "\n" +
            Day("2026-12-10", 2400, 2, "[1429] = { name = \"|cffff0000艾尔文森林|r\", seconds = 2000, visits = 1 }") + "\n} },");
        // This save holds only a schema field, so the refresh test expects a notice for it rather
        // than a second character.
        WriteSave("Nobody", "schema = 2");
        return game;
    }

    [Fact]
    public async Task RefreshReadsBothKindsOfSaveIntoOneArchiveAndRereadsIt()
    {
        var game = MakeGame();
        var service = new BehaviorDataService(Path.Combine(root, "state"));
        // Passes the folder that holds _forever_, not the game folder itself; the second refresh
        // uses the game folder, so both forms are exercised.
        var dashboard = await service.RefreshAsync(Path.GetDirectoryName(game));

        var hero = Assert.Single(dashboard.Characters);
        Assert.Equal("PALADIN", hero.Class);
        Assert.Equal("角色 1 · 24级圣骑士", hero.DisplayName);
        Assert.Contains(dashboard.Notices, n => n.Contains("暂时无法安全读取"));
        // Days come newest first, so Days[1] below is the aggregate-only day with zone detail and
        // Days[0] is the merged day.
        Assert.Equal(["2026-12-10", "2026-12-09"], hero.Days.Select(d => d.Date));

        var detailed = hero.Days[1];
        Assert.True(detailed.HasZoneDetail);
        Assert.False(detailed.HasLegacyData);
        Assert.Equal(5, detailed.Counts.CastInterruptions);
        Assert.Equal((4000L, 1L, 15L), (detailed.Zones[0].XpGained, detailed.Zones[0].Deaths, detailed.Zones[0].CombatEntries));

        var merged = hero.Days[0];
        Assert.True(merged.HasLegacyData);
        Assert.False(merged.HasZoneDetail);
        // 3 = 2 interruptions from the aggregate + 1 interrupted cast in the session records; the
        // counts below follow the same sum.
        Assert.Equal(3, merged.Counts.CastInterruptions);
        Assert.Equal(2, merged.Counts.Deaths);
        // 21 = 20 aggregate entries + 1 combat enter record; deaths likewise become 1 + 1 = 2.
        Assert.Equal(21, merged.Counts.CombatEntries);
        // 5300 = 5000 aggregate XP + 300 from the session's snapshots, where XP rose from 100 to
        // 400 at the same level.
        Assert.Equal(5300, merged.Counts.XpGained);
        // 2440 = 2400 observed seconds + 40 seconds spanned by records from t = 0 to t = 40.
        Assert.Equal(2440, merged.Counts.CollectedSeconds);
        Assert.Equal(2, merged.DetailDropped);
        var zone = Assert.Single(merged.Zones);
        // The colour codes around the zone name are stripped, and the 2000 aggregate seconds gain
        // the session's 40 s on the same map.
        Assert.Equal(("艾尔文森林", 2040d), (zone.Name, zone.Seconds));
        Assert.Equal(3, merged.Spells.Single().Interrupted);

        var archive = Assert.Single(Directory.GetFiles(Path.Combine(root, "state", "behavior")));
        var first = File.ReadAllText(archive);
        // Rereading the same saves must leave the archive byte for byte unchanged, and zone detail
        // must survive the round trip through it.
        var again = await service.RefreshAsync(game);
        Assert.Equal(first, File.ReadAllText(archive));
        Assert.Equal(4000, again.Characters[0].Days[1].Zones[0].XpGained);
        Assert.True(again.Characters[0].Days[1].HasZoneDetail);

        // A folder that is not a game folder yields a single notice rather than an exception.
        Assert.Contains("有效的无限客户端目录", Assert.Single((await service.RefreshAsync(root)).Notices));
    }

    /// <summary>
    /// Combat and non-combat time are each half of the collected time, casts are fixed at 40
    /// successes and 10 interruptions, and a day has zone detail only when zones are given.
    /// </summary>
    private static BehaviorDay Detail(string date, double seconds, long combats, long deaths, long xp, params (long Map, string Name, double Seconds, long Xp, long Deaths)[] zones) => new()
    {
        Date = date,
        HasZoneDetail = zones.Length > 0,
        Counts = new BehaviorCounts { CollectedSeconds = seconds, CombatSeconds = seconds / 2, NonCombatSeconds = seconds / 2, CombatEntries = combats, CombatsCompleted = combats, Deaths = deaths, XpGained = xp, CastSuccesses = 40, CastInterruptions = 10 },
        Zones = zones.Select(z => new BehaviorZone { MapId = z.Map, Name = z.Name, Seconds = z.Seconds, XpGained = z.Xp, Deaths = z.Deaths }).ToList()
    };

    [Fact]
    public void AnalyzeFindsTheRulesItRestsOn()
    {
        // Two hours with 30000 XP (15000 per hour) and 5 deaths, 4 of them in the first zone,
        // compared with two hours of 20000 XP (10000 per hour) and no deaths.
        var current = new[] { Detail("2026-12-10", 7200, 40, 5, 30000, (1, "艾尔文森林", 3600, 20000, 4), (2, "西部荒野", 3600, 10000, 1)) };
        var previous = new[] { Detail("2026-12-03", 7200, 40, 0, 20000) };
        var analysis = BehaviorInsights.Analyze(current, previous, "最近 7 天", "前 7 天");
        var titles = analysis.Insights.Select(i => i.Title).ToList();

        // Attention insights come before positive ones, so the first insight is a warning here.
        Assert.Equal(InsightTone.Attention, analysis.Insights[0].Tone);
        Assert.Contains("4 次发生在艾尔文森林", analysis.Insights.Single(i => i.Title == "死亡偏多").Evidence);
        // The two zones earn 20000 and 10000 XP per hour over equal time, a gap this rule reports.
        Assert.Contains("不同区域的练级效率差别明显", titles);
        Assert.Contains("练级效率提升", titles);
        Assert.Contains("死亡比之前多", titles);
        Assert.DoesNotContain("记录还比较少", titles);
        // 0.2 matches 10 interruptions out of 50 cast outcomes (40 successes + 10 interruptions),
        // the only cast figures Detail sets.
        Assert.Equal(0.2, analysis.Current.CastInterruptRate!.Value, 3);
        Assert.Equal(1, analysis.ZoneDetailDays);
        Assert.Equal(20000, analysis.Zones.Single(z => z.MapId == 1).XpPerHour);

        // A day without zone detail adds time but no zone rate.
        var mixed = BehaviorInsights.SummarizeZones([current[0], new BehaviorDay { Date = "2026-12-11", Zones = [new BehaviorZone { MapId = 1, Seconds = 3600, XpGained = 99999 }] }]);
        // The second day has no zone detail, so its 3600 s add to Seconds but not to
        // DetailSeconds, and its 99999 XP is left out of the zone's 20000.
        Assert.Equal((7200d, 3600d, 20000L), (mixed[0].Seconds, mixed[0].DetailSeconds, mixed[0].XpGained));

        // 500 s with 2 combats and 3 deaths is a small sample; the death insight still appears,
        // but flagged LowSample.
        var small = BehaviorInsights.Analyze([Detail("2026-12-10", 500, 2, 3, 100)], null);
        Assert.True(small.Insights.Single(i => i.Title == "记录还比较少").LowSample);
        Assert.True(small.Insights.Single(i => i.Title == "死亡偏多").LowSample);
        // The day has 100 XP, yet no hourly rate is reported for so short a sample.
        Assert.Null(small.Current.XpPerHour);
    }

    private static (BehaviorAnalysis, List<BehaviorCharacter>) Sample()
    {
        // The Id and display name here must not reach the summary; the test checks both are
        // absent.
        var characters = new List<BehaviorCharacter> { new() { Id = "c0ffee", DisplayName = "角色 1 · 24级圣骑士", Class = "PALADIN", Level = 24 } };
        var analysis = BehaviorInsights.Analyze([Detail("2026-12-10", 7200, 40, 5, 30000, (1, "艾尔文森林", 3600, 20000, 4))], null);
        return (analysis, characters);
    }

    [Fact]
    public void TheSummaryHoldsTheFiguresAndQuestionButNoIdentity()
    {
        var (analysis, characters) = Sample();
        var summary = BehaviorAiCoach.BuildSummary(analysis, characters, "  为什么死得多？ ");
        var json = JsonNode.Parse(summary)!;
        Assert.Equal(30000, json["current"]!["xpGained"]!.GetValue<long>());
        // 30000 XP over 7200 s gives 15000 per hour.
        Assert.Equal(15000, json["current"]!["xpPerHour"]!.GetValue<double>());
        // The class code is written as its localized name, not as the raw code.
        Assert.Equal("圣骑士", json["characters"]![0]!["class"]!.GetValue<string>());
        Assert.Equal(20000, json["zones"]![0]!["xpPerHour"]!.GetValue<double>());
        Assert.Equal("为什么死得多？", json["question"]!.GetValue<string>());
        Assert.False(json["lowSample"]!.GetValue<bool>());
        Assert.Contains("死亡偏多", summary);
        Assert.DoesNotContain("c0ffee", summary);
        Assert.DoesNotContain("角色 1", summary);
        Assert.DoesNotContain(Path.GetTempPath(), summary);
        // The question is trimmed, so padded and unpadded questions give the identical summary
        // text.
        Assert.Equal(summary, BehaviorAiCoach.BuildSummary(analysis, characters, "为什么死得多？"));
        // A question that is only whitespace leaves the question field out entirely.
        Assert.Null(JsonNode.Parse(BehaviorAiCoach.BuildSummary(analysis, characters, " "))!["question"]);
    }

    /// <summary>
    /// Keeps the last request and its body, read inside SendAsync; every call gets the same status
    /// and body.
    /// </summary>
    private sealed class Chat(HttpStatusCode status, string body) : HttpMessageHandler
    {
        public HttpRequestMessage? Request;
        public string Sent = "";

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Request = request;
            Sent = await request.Content!.ReadAsStringAsync(cancellationToken);
            return new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        }
    }

    /// <summary>
    /// Port 9 is never contacted because Chat answers in-process; the endpoint's trailing slash
    /// checks that the URL is joined without a double slash.
    /// </summary>
    private static readonly BehaviorAiSettings Local = new() { Enabled = true, Provider = "custom", Endpoint = "http://127.0.0.1:9/v1/", Model = "coach", ApiKey = "sk-1" };

    [Fact]
    public async Task AskPostsAChatCompletionAndReturnsTheReply()
    {
        var chat = new Chat(HttpStatusCode.OK, """{"choices":[{"message":{"role":"assistant","content":" 【一句话总结】很好 "}}]}""");
        var reply = await BehaviorAiCoach.AskAsync(Local, "{\"x\":1}", new HttpClient(chat), default);
        // The reply content is trimmed of the surrounding spaces.
        Assert.Equal("【一句话总结】很好", reply);
        Assert.Equal("http://127.0.0.1:9/v1/chat/completions", chat.Request!.RequestUri!.ToString());
        Assert.Equal("Bearer sk-1", chat.Request.Headers.Authorization!.ToString());
        var sent = JsonNode.Parse(chat.Sent)!;
        Assert.Equal("coach", sent["model"]!.GetValue<string>());
        Assert.Equal(BehaviorAiCoach.Rules, sent["messages"]![0]!["content"]!.GetValue<string>());
        // The system message carries the Rules text and the user message carries the summary
        // unchanged.
        Assert.Equal(("system", "user"), (sent["messages"]![0]!["role"]!.GetValue<string>(), sent["messages"]![1]!["role"]!.GetValue<string>()));
        Assert.Equal("{\"x\":1}", sent["messages"]![1]!["content"]!.GetValue<string>());

        var keyless = new Chat(HttpStatusCode.OK, """{"choices":[{"message":{"content":"好"}}]}""");
        await BehaviorAiCoach.AskAsync(new BehaviorAiSettings { Endpoint = "http://localhost:9/v1", Model = "m" }, "{}", new HttpClient(keyless), default);
        // Settings without an API key send no Authorization header at all.
        Assert.Null(keyless.Request!.Headers.Authorization);
    }

    /// <summary>
    /// 401 names the API key, 429 says requests are too frequent, other failure statuses show the
    /// HTTP code, and an empty choices list or a non-JSON body both report that nothing came back.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.Unauthorized, "{}", "API Key")]
    [InlineData(HttpStatusCode.TooManyRequests, "{}", "频繁")]
    [InlineData(HttpStatusCode.BadGateway, "{}", "HTTP 502")]
    [InlineData(HttpStatusCode.OK, """{"choices":[]}""", "没有返回内容")]
    [InlineData(HttpStatusCode.OK, "not json", "没有返回内容")]
    public async Task AskTurnsEachFailureIntoAShortMessage(HttpStatusCode status, string body, string message)
    {
        var error = await Assert.ThrowsAsync<BehaviorAiException>(() => BehaviorAiCoach.AskAsync(Local, "{}", new HttpClient(new Chat(status, body)), default));
        Assert.Contains(message, error.Message);
    }

    [Fact]
    public async Task AskNeedsAnEndpointAndAModel()
    {
        var chat = new Chat(HttpStatusCode.OK, "{}");
        // A missing model name and an endpoint without a scheme are both rejected, and the check
        // on the next line shows neither reached the handler.
        Assert.Contains("模型名称", (await Assert.ThrowsAsync<BehaviorAiException>(() => BehaviorAiCoach.AskAsync(new BehaviorAiSettings { Endpoint = "http://localhost/v1" }, "{}", new HttpClient(chat), default))).Message);
        Assert.Contains("接口地址", (await Assert.ThrowsAsync<BehaviorAiException>(() => BehaviorAiCoach.AskAsync(new BehaviorAiSettings { Endpoint = "api.example/v1", Model = "m" }, "{}", new HttpClient(chat), default))).Message);
        Assert.Null(chat.Request);
    }

    [Fact]
    public void AiSettingsKeepTheKeyOnlyWhenAskedTo()
    {
        var store = new BehaviorAiSettingsStore(root);
        // With no settings file, Load gives disabled settings that use the first preset's id and
        // endpoint.
        var defaults = store.Load();
        Assert.False(defaults.Enabled);
        Assert.Equal(BehaviorAiPresets.All[0].Id, defaults.Provider);
        Assert.Equal(BehaviorAiPresets.All[0].Endpoint, defaults.Endpoint);

        store.Save(new BehaviorAiSettings { Enabled = true, Provider = "custom", Endpoint = "http://localhost/v1", Model = "m", ApiKey = "sk-secret" });
        // Without RememberKey the key is not written, so a reload gives an empty key.
        Assert.DoesNotContain("sk-secret", File.ReadAllText(Path.Combine(root, "behavior-ai.json")));
        Assert.Equal(("custom", ""), (store.Load().Provider, store.Load().ApiKey));

        store.Save(new BehaviorAiSettings { Provider = "custom", ApiKey = "sk-secret", RememberKey = true });
        Assert.Equal("sk-secret", new BehaviorAiSettingsStore(root).Load().ApiKey);

        // A broken file falls back to defaults instead of throwing, unlike SettingsStore in the
        // manager tests.
        File.WriteAllText(Path.Combine(root, "behavior-ai.json"), "{");
        Assert.False(store.Load().Enabled);
        Assert.Equal("custom", BehaviorAiPresets.Find("custom").Id);
        // An unknown provider id falls back to the first preset.
        Assert.Equal(BehaviorAiPresets.All[0], BehaviorAiPresets.Find("gone"));
    }

    [Fact]
    public void TheReaderTakesOnlyTheSavedVariablesForm()
    {
        // Covers a byte order mark, a comment, an exponent number, a single-quoted string with
        // decimal escapes, integer keys turned into strings, and positional items keyed 1, 2 with
        // nil kept as null and trailing commas accepted.
        var parsed = BehaviorLuaReader.Parse("\uFEFFMyForeverCoachDB = { -- note\n a = 1.5e1, [\"b c\"] = '\\65\\066\\n', [3] = true, nested = { \"x\", nil, }, };");
        Assert.Equal(15d, parsed["a"]);
        Assert.Equal("AB\n", parsed["b c"]);
        Assert.Equal(true, parsed["3"]);
        var nested = Assert.IsType<Dictionary<string, object?>>(parsed["nested"]);
        Assert.Equal(("x", null), (nested["1"], nested["2"]));

        // Each input is rejected: a different global name, a duplicate key, a positional item
        // clashing with [1], a raw newline in a string, a number beyond double range, text after
        // the table, an escape above 255, and 40 levels of nesting.
        foreach (var bad in new[] { "Other = {}", "MyForeverCoachDB = { a = 1, a = 2 }", "MyForeverCoachDB = { [1] = 1, 2 }", "MyForeverCoachDB = { a = \"line\nbreak\" }", "MyForeverCoachDB = { a = 1e400 }", "MyForeverCoachDB = {} x", "MyForeverCoachDB = { a = \"\\999\" }", "MyForeverCoachDB = " + new string('{', 40) + new string('}', 40) })
        {
            Assert.Throws<InvalidDataException>(() => BehaviorLuaReader.Parse(bad));
        }
    }

    /// <summary>
    /// A minimal session table with no dropped records; startedAt sets where the record times fall
    /// in the day.
    /// </summary>
    private static Dictionary<string, object?> Session(double startedAt, params string[] records) =>
        BehaviorLuaReader.Parse($"MyForeverCoachDB = {{ startedAt = {startedAt}, dropped = 0, records = {{ {string.Join(", ", records)} }} }}");

    [Fact]
    public void LegacyRecordsSplitAtMidnightAndSkipGapsAndPauses()
    {
        // Starts at 23:59:00, crosses midnight at t = 60, then has a 60 s gap and a pause.
        var days = BehaviorLegacyAnalysis.Read(Session(LateEvening,
            "{ t = 0, kind = \"snapshot\", data = { mapID = 1, level = 9, xp = 900, xpMax = 1000 } }",
            "{ t = 10, kind = \"combat\", data = { phase = \"enter\" } }",
            "{ t = 20, kind = \"combat\", data = { phase = \"enter\" } }",
            "{ t = 30, kind = \"snapshot\", data = { mapID = 1, level = 9, xp = 950, xpMax = 1000 } }",
            "{ t = 45, kind = \"player_cast\", data = { event = \"UNIT_SPELLCAST_INTERRUPTED\", spellID = 116 } }",
            "{ t = 55, kind = \"quest\", data = { event = \"QUEST_ACCEPTED\" } }",
            "{ t = 65, kind = \"snapshot\", data = { mapID = 1, level = 10, xp = 150, xpMax = 1200 } }",
            "{ t = 125, kind = \"combat\", data = { phase = \"leave\" } }",
            "{ t = 130, kind = \"pause\", data = { enabled = false } }",
            "{ t = 140, kind = \"death\", data = { event = \"PLAYER_DEAD\" } }",
            "{ t = 150, kind = \"pause\", data = { enabled = true } }",
            "{ t = 160, kind = \"snapshot\", data = { mapID = 2, level = 10, xp = 600, xpMax = 1200 } }",
            "{ t = 165, kind = \"snapshot\", data = { mapID = 2, level = 10, xp = 700, xpMax = 1200 } }"), default);

        Assert.Equal(["2026-12-10", "2026-12-11"], days.Select(d => d.Date));
        Assert.All(days, d => Assert.True(d.HasLegacyData && d.IsPartial));
        // Day one ends at t = 60: 10 s before the first combat record are of unknown combat state
        // and 50 s are in combat; the second enter at t = 20 is not counted again, and XP rose
        // from 900 to 950.
        Assert.Equal((60d, 10d, 50d), (days[0].Counts.CollectedSeconds, days[0].Counts.UnknownCombatSeconds, days[0].Counts.CombatSeconds));
        Assert.Equal((1L, 50L, 1L), (days[0].Counts.CombatEntries, days[0].Counts.XpGained, days[0].Counts.QuestsAccepted));
        // An interruption counts both for its spell and for the day.
        Assert.Equal((1L, 1L), (days[0].Spells.Single().Interrupted, days[0].Counts.CastInterruptions));
        // 5 s before the gap, 5 s before the pause, 15 s after it.
        Assert.Equal(25, days[1].Counts.CollectedSeconds);
        // The leave at t = 125 completes the combat, and the death at t = 140 falls inside the
        // pause, so it is not counted.
        Assert.Equal((0L, 1L, 0L), (days[1].Counts.CombatEntries, days[1].Counts.CombatsCompleted, days[1].Counts.Deaths));
        // 300 = 200 for the level-up (50 to finish level 9 + 150 into level 10) + 100 from 600 to
        // 700; the rise from 150 to 600 spans the pause and adds nothing.
        Assert.Equal((300L, 1L), (days[1].Counts.XpGained, days[1].Counts.LevelsGained));
        // The pause clears the map, so the 10 s after it belong to no zone.
        Assert.Equal([(1L, 10d), (2L, 5d)], days[1].Zones.Select(z => (z.MapId, z.Seconds)));

        // Record times that go backwards make the whole session invalid.
        Assert.Throws<InvalidDataException>(() => BehaviorLegacyAnalysis.Read(Session(LateEvening, "{ t = 10, kind = \"quest\" }", "{ t = 5, kind = \"quest\" }"), default));
        // A session with no records gives no days rather than an empty day.
        Assert.Empty(BehaviorLegacyAnalysis.Read(Session(LateEvening), default));
    }
}
