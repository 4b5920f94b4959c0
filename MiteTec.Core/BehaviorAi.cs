/*
 * Configures, stores and runs the AI review of behaviour statistics. BehaviorAiSettingsStore keeps
 * the chosen preset, endpoint, model and optional key in the state folder, starting from the first
 * preset when nothing usable is saved. BuildSummary turns a BehaviorAnalysis and the characters
 * into an anonymous JSON text. AskAsync sends that text as the user message, with Rules as the
 * system message, to an OpenAI-compatible chat endpoint. Any error AskAsync reports reaches the
 * caller as a BehaviorAiException whose message can be shown as it is.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MiteTec.Core;

/// <summary>
/// The AI review's settings. ApiKey is written to disk only when RememberKey is set.
/// </summary>
public sealed class BehaviorAiSettings
{
    public bool Enabled { get; set; }
    /// <summary>
    /// Holds a preset Id; Load fills it with the first preset's Id when no usable file exists.
    /// </summary>
    public string Provider { get; set; } = "";
    /// <summary>
    /// The base address, ending in /v1 for the presets; AskAsync trims spaces and trailing slashes
    /// and appends /chat/completions.
    /// </summary>
    public string Endpoint { get; set; } = "";
    public string Model { get; set; } = "";
    /// <summary>
    /// When blank or white space, AskAsync sends no Authorization header, as the local preset's
    /// note allows.
    /// </summary>
    public string ApiKey { get; set; } = "";
    public bool RememberKey { get; set; }
}

/// <summary>One OpenAI-compatible chat service the page offers.</summary>
public sealed record BehaviorAiPreset(string Id, string Label, string Endpoint, string Model, string Note);

public static class BehaviorAiPresets
{
    /// <summary>
    /// Order matters: All[0] is the fallback for Find and the default that Load returns.
    /// </summary>
    public static IReadOnlyList<BehaviorAiPreset> All { get; } =
    [
        new("deepseek", "DeepSeek", "https://api.deepseek.com/v1", "deepseek-chat", "需要在 DeepSeek 开放平台创建 API Key，按用量计费。"),
        new("qwen", "通义千问", "https://dashscope.aliyuncs.com/compatible-mode/v1", "qwen-plus", "需要在阿里云百炼开通服务并创建 API Key，按用量计费。"),
        new("ollama", "本机模型（Ollama）", "http://localhost:11434/v1", "qwen2.5:7b", "在本机运行 Ollama 并下载模型后使用，数据不出本机，API Key 可留空。"),
        new("custom", "自定义（OpenAI 兼容）", "", "", "填写任意 OpenAI 兼容接口的地址（以 /v1 结尾）和模型名称。")
    ];

    /// <summary>An unknown id gives the first preset.</summary>
    public static BehaviorAiPreset Find(string? id) => All.FirstOrDefault(p => p.Id == id) ?? All[0];
}

/// <summary>A failure of the AI review; its Message is shown to the user as it is.</summary>
public sealed class BehaviorAiException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>
/// Keeps behavior-ai.json in the state folder, like BehaviorDataService's history.
/// </summary>
public sealed class BehaviorAiSettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string path;

    public BehaviorAiSettingsStore(string stateDirectory)
    {
        // The path is fixed and made absolute here, so a relative state folder resolves against
        // the current directory at construction time.
        path = Path.Combine(PathSafety.Normalize(stateDirectory), "behavior-ai.json");
    }

    /// <summary>
    /// Never throws: a missing or unreadable file gives the defaults, off with the first preset.
    /// </summary>
    public BehaviorAiSettings Load()
    {
        try
        {
            PathSafety.AssertNoLinks(path);
            // A file holding the JSON literal null deserializes to null and falls through to the
            // defaults, as a missing file does.
            if (File.Exists(path) && JsonSerializer.Deserialize<BehaviorAiSettings>(File.ReadAllText(path)) is { } saved)
            {
                return saved;
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
        }
        // Defaults: Enabled false, an empty ApiKey and RememberKey false, with the first preset's
        // endpoint and model.
        var preset = BehaviorAiPresets.All[0];
        return new BehaviorAiSettings { Provider = preset.Id, Endpoint = preset.Endpoint, Model = preset.Model };
    }

    /// <summary>
    /// Written to a temporary file and moved over the old one. The key is left out unless
    /// RememberKey is set.
    /// </summary>
    public void Save(BehaviorAiSettings settings)
    {
        PathSafety.AssertNoLinks(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A copy is serialized, so the caller's object keeps its key while the file gets an empty
        // ApiKey whenever RememberKey is false.
        var stored = new BehaviorAiSettings { Enabled = settings.Enabled, Provider = settings.Provider, Endpoint = settings.Endpoint, Model = settings.Model, ApiKey = settings.RememberKey ? settings.ApiKey : "", RememberKey = settings.RememberKey };
        var temporary = path + ".tmp";
        // Create truncates a .tmp left by an earlier failed save; FileShare.None keeps other
        // openers out while it is written.
        var options = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write, Share = FileShare.None };
        // On Unix the file, which may hold a key, is readable and writable by the owner only.
        if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        using (var stream = new FileStream(temporary, options))
        {
            JsonSerializer.Serialize(stream, stored, JsonOptions);
            // Flushing to disk before the move means settings.json is only replaced by a fully
            // written file.
            stream.Flush(true);
        }
        File.Move(temporary, path, true);
    }
}

public static class BehaviorAiCoach
{
    /// <summary>
    /// The system message: the same rules text the page's preview shows under 【固定规则说明】.
    /// </summary>
    public const string Rules = "你是国服《魔兽世界：无限》客户端玩家的游戏复盘教练。玩家会给你一份由本机插件统计出的匿名行为摘要（JSON）。请据此帮玩家找到最值得改进的地方。\n\n规则：\n1. 只依据摘要里的数字推理，不编造击杀数、输出量、装备、天赋或摘要里没有的事件。引用数字时与摘要保持一致。\n2. 口径：施法“失败”事件也包含冷却中重复按键等情况，不等于操作失误；“非战斗时间”包括跑路、在城里、休息和离开键盘，不等于挂机；“中断”包括读条时移动。\n3. lowSample 为 true、采集时长不足 30 分钟或 hasLegacyData/isPartial 为 true 时，要明确说明结论参考性有限。\n4. 该客户端的版本和机制可能与其他魔兽版本不同。不确定是否存在的技能、天赋或物品不要点名，给通用、稳妥、可操作的建议。\n5. 区域效率只对 zones 中有 xpPerHour 的区域比较；没有的不要推算。\n6. 若玩家提出了关注的问题，优先回答它。\n\n输出中文纯文本，不用 Markdown 符号或表格，严格按以下结构，总共不超过 600 字：\n【一句话总结】\n【做得好的】1～2 条\n【最值得改进】最多 3 条，每条写：现象（引用数据）→ 可能原因（标明是推测）→ 下次具体怎么做\n【下次可以试试】1 个可以用这些统计衡量的小目标\n【数据看不出的】一句话说明这份数据的局限";
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// The anonymous summary sent as the user message: figures, class and level, spell and zone
    /// names, insights and the question. No character name, id or path goes in, and the same input
    /// always gives the same text.
    /// </summary>
    public static string BuildSummary(BehaviorAnalysis analysis, IEnumerable<BehaviorCharacter> characters, string? question)
    {
        var now = analysis.Current;
        // Keys are serialized in insertion order, which keeps the text stable for the same input.
        // Only the first ten zones and spells, in the order the analysis gives, are sent. A zone's
        // deaths stay null when it has no detail seconds, and previousPeriod and previous are null
        // when there is no earlier period.
        var summary = new JsonObject
        {
            ["lowSample"] = now.CollectedSeconds < BehaviorInsights.MinimumSeconds,
            ["hasLegacyData"] = now.HasLegacyData,
            ["isPartial"] = now.IsPartial,
            ["period"] = analysis.PeriodLabel,
            ["previousPeriod"] = analysis.Previous is null ? null : analysis.PreviousLabel,
            ["characters"] = new JsonArray(characters.Select(c => (JsonNode)new JsonObject { ["class"] = BehaviorDataService.ClassNames.GetValueOrDefault(c.Class, "未知职业"), ["level"] = c.Level }).ToArray()),
            ["current"] = Figures(now),
            ["previous"] = analysis.Previous is { } old ? Figures(old) : null,
            ["zoneDetailDays"] = analysis.ZoneDetailDays,
            ["zones"] = new JsonArray(analysis.Zones.Take(10).Select(z => (JsonNode)new JsonObject { ["name"] = z.DisplayName, ["minutes"] = Round(z.Seconds / 60), ["visits"] = z.Visits, ["xpPerHour"] = Round(z.XpPerHour, 0), ["deaths"] = z.DetailSeconds > 0 ? z.Deaths : null }).ToArray()),
            ["topSpells"] = new JsonArray(analysis.Spells.Take(10).Select(s => (JsonNode)new JsonObject { ["name"] = s.DisplayName, ["successes"] = s.Successes, ["failures"] = s.Failures, ["interrupted"] = s.Interrupted, ["failureRate"] = Round(s.FailureRate, 3), ["interruptRate"] = Round(s.InterruptRate, 3) }).ToArray()),
            ["insights"] = new JsonArray(analysis.Insights.Select(i => (JsonNode)new JsonObject { ["tone"] = i.Tone.ToString(), ["title"] = i.Title, ["evidence"] = i.Evidence, ["lowSample"] = i.LowSample }).ToArray())
        };
        // The question key is left out entirely when the question is blank, so rule 6 of Rules has
        // nothing to answer.
        if (!string.IsNullOrWhiteSpace(question)) summary["question"] = question.Trim();
        return summary.ToJsonString(JsonOptions);
    }

    /// <summary>
    /// Seconds are divided by 60 into minutes and rounded to one decimal; rates keep three
    /// decimals, hours per level two, and per-hour figures none; null figures stay JSON null.
    /// </summary>
    private static JsonObject Figures(BehaviorPeriodStats s) => new()
    {
        ["activeDays"] = s.ActiveDays,
        ["collectedMinutes"] = Round(s.CollectedSeconds / 60),
        ["combatMinutes"] = Round(s.CombatSeconds / 60),
        ["nonCombatMinutes"] = Round(s.NonCombatSeconds / 60),
        ["unknownCombatMinutes"] = Round(s.UnknownCombatSeconds / 60),
        ["combatEntries"] = s.CombatEntries,
        ["combatsCompleted"] = s.CombatsCompleted,
        ["deaths"] = s.Deaths,
        ["castSuccesses"] = s.CastSuccesses,
        ["castFailures"] = s.CastFailures,
        ["castInterruptions"] = s.CastInterruptions,
        ["questsAccepted"] = s.QuestsAccepted,
        ["questsTurnedIn"] = s.QuestsTurnedIn,
        ["xpGained"] = s.XpGained,
        ["levelsGained"] = s.LevelsGained,
        ["xpPerHour"] = Round(s.XpPerHour, 0),
        ["questsPerHour"] = Round(s.QuestsPerHour),
        ["combatShare"] = Round(s.CombatShare, 3),
        ["averageCombatSeconds"] = Round(s.AverageCombatSeconds),
        ["deathsPer100Combats"] = Round(s.DeathsPer100Combats),
        ["castFailureRate"] = Round(s.CastFailureRate, 3),
        ["castInterruptRate"] = Round(s.CastInterruptRate, 3),
        ["hoursPerLevel"] = Round(s.HoursPerLevel, 2)
    };

    /// <summary>
    /// Null passes through unchanged; Math.Round's default midpoint rounding goes to even, so 2.25
    /// with one digit gives 2.2 and 0.12345 with three gives 0.123.
    /// </summary>
    private static double? Round(double? value, int digits = 1) => value is { } v ? Math.Round(v, digits) : null;

    /// <summary>
    /// Posts one chat completion to Endpoint + /chat/completions and returns the reply's text.
    /// Every failure but the caller's own cancellation becomes a BehaviorAiException.
    /// </summary>
    public static async Task<string> AskAsync(BehaviorAiSettings settings, string summary, HttpClient? client, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(settings.Endpoint) || !Uri.TryCreate(settings.Endpoint.Trim().TrimEnd('/') + "/chat/completions", UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
        {
            throw new BehaviorAiException("请填写以 http:// 或 https:// 开头的接口地址。");
        }
        if (string.IsNullOrWhiteSpace(settings.Model))
        {
            throw new BehaviorAiException("请填写模型名称。");
        }
        // stream false asks for a single JSON reply, the shape read at the end of this method.
        var body = new JsonObject
        {
            ["model"] = settings.Model.Trim(),
            ["messages"] = new JsonArray(new JsonObject { ["role"] = "system", ["content"] = Rules }, new JsonObject { ["role"] = "user", ["content"] = summary }),
            ["stream"] = false
        };
        using var request = new HttpRequestMessage(HttpMethod.Post, uri) { Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json") };
        if (!string.IsNullOrWhiteSpace(settings.ApiKey)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", settings.ApiKey.Trim());
        // A client is created only when none is passed and is disposed on return; its infinite
        // Timeout leaves the 120-second token as the only limit, while a passed client keeps its
        // own timeout.
        using var owned = client is null ? new HttpClient { Timeout = Timeout.InfiniteTimeSpan } : null;
        // The linked token fires on the caller's cancellation or after 120 seconds, whichever
        // comes first.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(120));
        string text;
        try
        {
            using var response = await (client ?? owned!).SendAsync(request, timeout.Token);
            // The BehaviorAiException thrown here is not caught by the handlers below, so it
            // reaches the caller unchanged.
            if (!response.IsSuccessStatusCode)
            {
                var status = (int)response.StatusCode;
                // For example 401 or 403 gives the key message, 429 the rate message, 503 the
                // unavailable message and 404 the address and model message.
                throw new BehaviorAiException(response.StatusCode switch
                {
                    HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => "API Key 无效或没有权限，请检查密钥。",
                    HttpStatusCode.TooManyRequests => "请求过于频繁或额度不足，请稍后重试。",
                    _ when status >= 500 => $"模型服务暂时不可用（HTTP {status}），请稍后重试。",
                    _ => $"模型服务拒绝了请求（HTTP {status}），请检查接口地址和模型名称。"
                });
            }
            // The body is read under the same token, so a slow body also counts against the 120
            // seconds.
            text = await response.Content.ReadAsStringAsync(timeout.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new BehaviorAiException("模型响应超时，请稍后重试或换用更快的模型。");
        }
        catch (HttpRequestException error)
        {
            throw new BehaviorAiException("无法连接模型服务，请检查接口地址和网络。", error);
        }
        try
        {
            // Missing parts of choices[0].message.content give null through the ?. chain;
            // malformed JSON, an empty choices array or non-string content throws one of the
            // exceptions caught below.
            var reply = JsonNode.Parse(text)?["choices"]?[0]?["message"]?["content"]?.GetValue<string>();
            if (!string.IsNullOrWhiteSpace(reply)) return reply.Trim();
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException or FormatException or ArgumentOutOfRangeException)
        {
        }
        // Reached by a blank reply, a missing content field or an unparsable body alike.
        throw new BehaviorAiException("模型没有返回内容，请稍后重试。");
    }
}
