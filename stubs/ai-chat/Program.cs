// Stand-in for an OpenAI-compatible chat service (a cloud model or a local one), used by the AI
// review of the behaviour statistics page. It answers POST /v1/chat/completions in the OpenAI
// response shape. The reply is written from the statistics summary it receives (the last user
// message, a JSON object): it quotes the summary's own numbers in the five sections the rules ask
// for. It is no model and makes no judgement beyond those numbers.
//
// Usage: dotnet AiChat.dll [port]   (default 11500; it listens on 127.0.0.1 only)
// In the page choose 自定义（OpenAI 兼容）, address http://127.0.0.1:<port>/v1, any model name.
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

var port = args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture) : 11500;
var builder = WebApplication.CreateSlimBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
var app = builder.Build();

app.MapPost("/v1/chat/completions", async (HttpRequest request) =>
{
    var body = await JsonNode.ParseAsync(request.Body);
    var model = body?["model"]?.GetValue<string>() ?? "";
    var user = body?["messages"]?.AsArray().LastOrDefault(m => m?["role"]?.GetValue<string>() == "user")?["content"]?.GetValue<string>();
    JsonNode? summary = null;
    try { summary = user is null ? null : JsonNode.Parse(user); } catch (System.Text.Json.JsonException) { }
    if (summary is null)
        return Results.Json(new JsonObject { ["error"] = new JsonObject { ["message"] = "the user message is not a statistics summary" } }, statusCode: 400);
    return Results.Json(new JsonObject
    {
        ["id"] = "chatcmpl-" + Guid.NewGuid().ToString("N"),
        ["object"] = "chat.completion",
        ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        ["model"] = model,
        ["choices"] = new JsonArray(new JsonObject
        {
            ["index"] = 0,
            ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = Review(summary) },
            ["finish_reason"] = "stop"
        })
    });
});

Console.WriteLine($"AI chat stand-in on http://127.0.0.1:{port}/v1");
app.Run();

static string Review(JsonNode summary)
{
    var now = summary["current"];
    string Figure(JsonNode? stats, string name) => stats?[name] is JsonValue value ? value.ToJsonString() : "—";
    var text = new StringBuilder();
    if (summary["question"]?.GetValue<string>() is { Length: > 0 } question)
        text.AppendLine($"关于你的问题「{question}」：下面的要点都按摘要里的数字回答。\n");
    text.AppendLine("【一句话总结】");
    text.AppendLine($"{summary["period"]}共采集 {Figure(now, "collectedMinutes")} 分钟，进入战斗 {Figure(now, "combatEntries")} 场、死亡 {Figure(now, "deaths")} 次，获得经验 {Figure(now, "xpGained")}（每小时约 {Figure(now, "xpPerHour")}）。");
    var insights = summary["insights"]?.AsArray().Where(i => i is not null).ToList() ?? [];
    text.AppendLine("\n【做得好的】");
    var good = insights.Where(i => i!["tone"]?.GetValue<string>() == "Positive").Take(2).ToList();
    if (good.Count == 0) text.AppendLine($"• 完成任务 {Figure(now, "questsTurnedIn")} 个，施法成功 {Figure(now, "castSuccesses")} 次。");
    foreach (var insight in good) text.AppendLine($"• {insight!["title"]}：{insight["evidence"]}");
    text.AppendLine("\n【最值得改进】");
    var attention = insights.Where(i => i!["tone"]?.GetValue<string>() == "Attention").Take(3).ToList();
    if (attention.Count == 0) text.AppendLine($"• 现象：施法失败事件率 {Figure(now, "castFailureRate")}，中断事件率 {Figure(now, "castInterruptRate")} → 可能原因（推测）：冷却中重复按键或读条时移动 → 下次：读条前先停步，按键前看一眼冷却。");
    foreach (var insight in attention) text.AppendLine($"• 现象：{insight!["evidence"]} → 可能原因（推测）：见「{insight["title"]}」 → 下次：先针对这一条调整，再对比同一指标。");
    text.AppendLine("\n【下次可以试试】");
    text.AppendLine(now?["xpPerHour"] is JsonValue xp && xp.TryGetValue(out double perHour)
        ? $"把每小时经验从 {perHour.ToString("0", CultureInfo.InvariantCulture)} 提高到 {(perHour * 1.1).ToString("0", CultureInfo.InvariantCulture)}，下次刷新后对比。"
        : $"把每 100 场战斗的死亡从 {Figure(now, "deathsPer100Combats")} 降下来，下次刷新后对比。");
    text.AppendLine("\n【数据看不出的】");
    var limited = summary["lowSample"]?.GetValue<bool>() == true || summary["hasLegacyData"]?.GetValue<bool>() == true || summary["isPartial"]?.GetValue<bool>() == true;
    text.Append(limited
        ? "这份记录样本较少或含旧版片段、不完整记录，结论参考性有限；也看不出装备、天赋和具体的按键原因。"
        : "统计只记录事件次数和时长，看不出装备、天赋和每次失败的具体原因。");
    return text.ToString();
}
