/*
 * Turns per-day gameplay records into period totals, derived rates, per-spell and per-zone
 * breakdowns, and a short ranked list of advice items. Analyze is the entry point. It summarizes
 * the current days, and the previous days when there are any. Each rule helper then reads those
 * summaries and appends zero or more insights to one shared list, which Analyze finally sorts by
 * tone and trims. Each derived rate stays null until its own sample threshold is met, and the
 * rules treat null as "not enough data". The formatting helpers at the end render numbers with the
 * invariant culture.
 */
namespace MiteTec.Core;

using System.Globalization;

public static class BehaviorInsights
{
    /// <summary>
    /// Below this much collected time (30 minutes), the analysis adds a low-sample notice and flags
    /// the level-pace insight as low-sample.
    /// </summary>
    public const double MinimumSeconds = 1800;
    /// <summary>
    /// At least 10 minutes of collected time, or of classified combat plus non-combat time, is
    /// needed before the hourly and combat-share rates are filled in.
    /// </summary>
    const double MetricSeconds = 600;
    /// <summary>
    /// Serves both as the seconds-per-hour divisor and as the one-hour minimum that the
    /// combat-rhythm and period-comparison rules require.
    /// </summary>
    const double ComparisonSeconds = 3600;
    /// <summary>
    /// A zone needs 15 minutes of detailed time before it gets an XP-per-hour figure.
    /// </summary>
    const double ZoneSeconds = 900;
    /// <summary>
    /// Caps how many insights survive the final tone-ordered sort.
    /// </summary>
    const int MaxInsights = 8;

    /// <summary>
    /// Adds up every day's counters into one period record, then derives rates from the totals, not
    /// by averaging daily rates.
    /// </summary>
    public static BehaviorPeriodStats Summarize(IEnumerable<BehaviorDay> source)
    {
        var days = source.ToList();
        // Counts distinct date strings, so two records for the same date count as one active day.
        var result = new BehaviorPeriodStats { ActiveDays = days.Select(d => d.Date).Distinct(StringComparer.Ordinal).Count() };
        foreach (var day in days)
        {
            var c = day.Counts;
            result.CollectedSeconds += c.CollectedSeconds;
            result.CombatSeconds += c.CombatSeconds;
            result.NonCombatSeconds += c.NonCombatSeconds;
            result.UnknownCombatSeconds += c.UnknownCombatSeconds;
            result.CombatEntries += c.CombatEntries;
            result.CombatsCompleted += c.CombatsCompleted;
            result.Deaths += c.Deaths;
            result.CastSuccesses += c.CastSuccesses;
            result.CastFailures += c.CastFailures;
            result.CastInterruptions += c.CastInterruptions;
            result.QuestsAccepted += c.QuestsAccepted;
            result.QuestsTurnedIn += c.QuestsTurnedIn;
            result.XpGained += c.XpGained;
            result.LevelsGained += c.LevelsGained;
            // Either flag becomes true for the whole period if any single day has it set.
            result.HasLegacyData |= day.HasLegacyData;
            result.IsPartial |= day.IsPartial;
        }

        // Example: 7200 collected seconds is 2 hours, so 30000 XP gives XpPerHour 15000.
        var collectedHours = result.CollectedSeconds / ComparisonSeconds;
        if (result.CollectedSeconds >= MetricSeconds)
        {
            // XpPerHour stays null when no XP was gained, while QuestsPerHour may be 0.
            if (result.XpGained > 0) result.XpPerHour = result.XpGained / collectedHours;
            result.QuestsPerHour = result.QuestsTurnedIn / collectedHours;
        }

        // Unknown-combat seconds are left out, so CombatShare is the combat share of classified
        // time only.
        var activity = result.CombatSeconds + result.NonCombatSeconds;
        if (activity >= MetricSeconds) result.CombatShare = result.CombatSeconds / activity;
        // With fewer than 3 completed combats, or fewer than 10 entries for the death rate, the
        // value stays null, and the rules read that as a small sample.
        if (result.CombatsCompleted >= 3) result.AverageCombatSeconds = result.CombatSeconds / result.CombatsCompleted;
        if (result.CombatEntries >= 10) result.DeathsPer100Combats = result.Deaths * 100d / result.CombatEntries;
        var casts = result.CastSuccesses + result.CastFailures;
        if (casts >= 20) result.CastFailureRate = (double)result.CastFailures / casts;
        // Failures are not part of this denominator: the interrupt rate is interruptions over
        // successes plus interruptions, with at least 20 of those needed.
        var interruptionEligible = result.CastSuccesses + result.CastInterruptions;
        if (interruptionEligible >= 20) result.CastInterruptRate = (double)result.CastInterruptions / interruptionEligible;
        if (result.LevelsGained > 0 && result.CollectedSeconds > 0) result.HoursPerLevel = collectedHours / result.LevelsGained;
        return result;
    }

    /// <summary>
    /// Merges each spell's per-day counts by SpellId across all days. The thresholds here are lower
    /// than the period-wide cast thresholds: 10 outcomes for the failure rate and 8
    /// success-or-interrupt records for the interrupt rate. The result is ordered by successes,
    /// then failures, both descending, then by SpellId.
    /// </summary>
    public static List<BehaviorSpellStat> SummarizeSpells(IEnumerable<BehaviorDay> days) => days
        .SelectMany(d => d.Spells)
        .GroupBy(s => s.SpellId)
        .Select(g =>
        {
            // The name taken is the last non-blank one in day order, or an empty string if every
            // record is blank.
            var stat = new BehaviorSpellStat
            {
                SpellId = g.Key,
                Name = g.Select(s => s.Name).LastOrDefault(n => !string.IsNullOrWhiteSpace(n)) ?? "",
                Successes = g.Sum(s => s.Successes),
                Failures = g.Sum(s => s.Failures),
                Interrupted = g.Sum(s => s.Interrupted)
            };
            var outcomes = stat.Successes + stat.Failures;
            if (outcomes >= 10) stat.FailureRate = (double)stat.Failures / outcomes;
            var interruptible = stat.Successes + stat.Interrupted;
            if (interruptible >= 8) stat.InterruptRate = (double)stat.Interrupted / interruptible;
            return stat;
        })
        .OrderByDescending(s => s.Successes).ThenByDescending(s => s.Failures).ThenBy(s => s.SpellId)
        .ToList();

    /// <summary>
    /// Merges zone records by MapId. Time and visits come from every day. Detailed time, XP, deaths
    /// and combat entries come only from days marked with zone detail, so a zone's rate covers only
    /// the periods where those counters were recorded.
    /// </summary>
    public static List<BehaviorZoneStat> SummarizeZones(IEnumerable<BehaviorDay> source)
    {
        var days = source.ToList();
        var byMap = new Dictionary<long, BehaviorZoneStat>();
        foreach (var day in days)
        {
            foreach (var zone in day.Zones)
            {
                if (!byMap.TryGetValue(zone.MapId, out var stat)) byMap[zone.MapId] = stat = new BehaviorZoneStat { MapId = zone.MapId };
                // A later non-empty name replaces an earlier one, so the latest non-empty name
                // wins.
                if (zone.Name.Length > 0) stat.Name = zone.Name;
                stat.Seconds += zone.Seconds;
                stat.Visits += zone.Visits;
                if (day.HasZoneDetail)
                {
                    stat.DetailSeconds += zone.Seconds;
                    stat.XpGained += zone.XpGained;
                    stat.Deaths += zone.Deaths;
                    stat.CombatEntries += zone.CombatEntries;
                }
            }
        }
        // Example: 1800 detailed seconds and 6000 XP give 6000 / 0.5 = 12000 XP per hour. A zone
        // under 900 detailed seconds, or with no XP, keeps a null rate.
        foreach (var stat in byMap.Values)
            if (stat.DetailSeconds >= ZoneSeconds && stat.XpGained > 0) stat.XpPerHour = stat.XpGained / (stat.DetailSeconds / ComparisonSeconds);
        // Most time first; MapId breaks ties so the order is deterministic.
        return byMap.Values.OrderByDescending(z => z.Seconds).ThenBy(z => z.MapId).ToList();
    }

    /// <summary>
    /// Builds the summaries first, because every rule helper below reads them from the analysis
    /// object.
    /// </summary>
    public static BehaviorAnalysis Analyze(
        IReadOnlyCollection<BehaviorDay> current,
        IReadOnlyCollection<BehaviorDay>? previous,
        string periodLabel = "当前范围",
        string previousLabel = "上一周期")
    {
        var analysis = new BehaviorAnalysis
        {
            PeriodLabel = periodLabel,
            PreviousLabel = previousLabel,
            Current = Summarize(current),
            Previous = previous is { Count: > 0 } ? Summarize(previous) : null,
            Spells = SummarizeSpells(current),
            Zones = SummarizeZones(current),
            ZoneDetailDays = current.Where(d => d.HasZoneDetail).Select(d => d.Date).Distinct(StringComparer.Ordinal).Count()
        };

        var insights = new List<BehaviorInsight>();
        var now = analysis.Current;
        if (now.CollectedSeconds < MinimumSeconds)
        {
            insights.Add(new BehaviorInsight
            {
                Tone = InsightTone.Info,
                LowSample = true,
                Title = "记录还比较少",
                Evidence = "当前范围只有 " + Duration(now.CollectedSeconds) + " 的采集时长，下面的判断可能不稳定。",
                Suggestion = "正常游戏 30 分钟以上，脱战后 /reload 或登出写盘，再刷新即可得到更可靠的分析。"
            });
        }

        // The call order fixes the relative order of insights that share a tone in the final list.
        Deaths(analysis, insights);
        Spells(analysis, insights);
        CombatRhythm(now, insights);
        Zones(analysis, insights);
        Quests(now, insights);
        Compare(analysis, insights);
        if (now.LevelsGained > 0 && now.HoursPerLevel is { } hoursPerLevel)
            insights.Add(new BehaviorInsight
            {
                Tone = InsightTone.Info,
                LowSample = now.CollectedSeconds < MinimumSeconds,
                Title = "升级节奏",
                Evidence = $"升级 {Number(now.LevelsGained)} 次，平均每级约 {Hours(hoursPerLevel)} 采集时长" + (now.XpPerHour is { } xp ? $"，每小时约 {Number(xp)} 经验。" : "。"),
                Suggestion = "可以把这个数字作为下一次的参照：换区域或改变打法后，看看每级用时有没有缩短。"
            });

        // Insights are ordered Attention first, then Positive, then everything else (Info). Within
        // a tone they keep the order in which they were added, and only the first eight are kept.
        // Because the low-sample notice is Info, it can be dropped when enough higher-tone items
        // exist.
        analysis.Insights = insights
            .Select((insight, index) => (insight, index))
            .OrderBy(x => x.insight.Tone switch { InsightTone.Attention => 0, InsightTone.Positive => 1, _ => 2 })
            .ThenBy(x => x.index)
            .Select(x => x.insight)
            .Take(MaxInsights)
            .ToList();
        return analysis;
    }

    /// <summary>
    /// Adds a warning for at least 3 deaths when the rate per 100 combats is either unknown (under
    /// 10 entries) or at least 8. Otherwise, with 0 deaths over at least 30 combats, it adds a
    /// positive note instead.
    /// </summary>
    static void Deaths(BehaviorAnalysis analysis, List<BehaviorInsight> list)
    {
        var now = analysis.Current;
        var small = now.DeathsPer100Combats is null;
        if (now.Deaths >= 3 && (small || now.DeathsPer100Combats >= 8))
        {
            var evidence = $"采集期间记录 {Number(now.CombatEntries)} 场战斗、{Number(now.Deaths)} 次死亡" +
                (now.DeathsPer100Combats is { } rate ? $"，约每 100 场 {OneDecimal(rate)} 次。" : "。");
            var deathZones = analysis.Zones.Sum(z => z.Deaths);
            var worst = analysis.Zones.Where(z => z.Deaths > 0).OrderByDescending(z => z.Deaths).FirstOrDefault();
            // A zone is named only if it holds at least 2 deaths and at least half of all
            // zone-detailed deaths. Example: zone deaths of 4, 2 and 1 total 7; since 4 × 2 = 8 ≥
            // 7, the zone with 4 is mentioned.
            if (worst is not null && worst.Deaths >= 2 && deathZones > 0 && worst.Deaths * 2 >= deathZones)
                evidence += $"有区域明细的死亡中，{Number(worst.Deaths)} 次发生在{worst.DisplayName}。";
            list.Add(new BehaviorInsight
            {
                Tone = InsightTone.Attention,
                Title = "死亡偏多",
                Evidence = evidence,
                LowSample = small,
                Suggestion = "开怪前把生命和法力恢复到七成以上，一次只拉能稳定处理的数量；如果死亡集中在同一区域，先确认那里的怪物等级是否明显高于角色，必要时换到等级更合适的区域。"
            });
            return;
        }
        if (now.Deaths == 0 && now.CombatEntries >= 30)
            list.Add(new BehaviorInsight
            {
                Tone = InsightTone.Positive,
                Title = "零死亡",
                Evidence = Number(now.CombatEntries) + " 场战斗没有死亡记录。",
                Suggestion = "节奏很稳。如果想再快一些，可以在血量充足时尝试多处理一只怪，再根据结果调整。"
            });
    }

    static void Spells(BehaviorAnalysis analysis, List<BehaviorInsight> list)
    {
        // A lifted comparison with a null FailureRate is false, so only spells that have a rate
        // are picked, and the later .Value always has one. This takes up to three spells with at
        // least a 20% failure rate and at least 3 failures, most failures first.
        var failing = analysis.Spells.Where(s => s.FailureRate >= 0.20 && s.Failures >= 3).OrderByDescending(s => s.Failures).Take(3).ToList();
        if (failing.Count > 0)
            list.Add(new BehaviorInsight
            {
                Tone = InsightTone.Attention,
                Title = "部分技能失败事件较多",
                Evidence = string.Join("；", failing.Select(s => $"{s.DisplayName} 失败 {Number(s.Failures)}/{Number(s.Successes + s.Failures)}（{Percent(s.FailureRate!.Value)}）")) + "。",
                Suggestion = "失败事件可能来自冷却或公共冷却未好时重复按键、距离太远、法力不足、未面对目标或移动中施法，插件目前不能区分具体原因。若只是习惯连按可以忽略；若游戏常提示距离或法力不足，可调整站位或战前回蓝。"
            });
        // Same selection for interruptions: at least a 15% interrupt rate and at least 3
        // interruptions, up to three spells.
        var interrupted = analysis.Spells.Where(s => s.InterruptRate >= 0.15 && s.Interrupted >= 3).OrderByDescending(s => s.Interrupted).Take(3).ToList();
        if (interrupted.Count > 0)
            list.Add(new BehaviorInsight
            {
                Tone = InsightTone.Attention,
                Title = "读条技能经常中断",
                Evidence = string.Join("；", interrupted.Select(s => $"{s.DisplayName} 中断 {Number(s.Interrupted)} 次（占成功与中断记录的 {Percent(s.InterruptRate!.Value)}）")) + "。",
                Suggestion = "读条时移动、被怪物打断或主动按了别的技能都会记为中断。读条前先停步；怪物贴身时先用瞬发技能或控制，再开始读条。"
            });
    }

    static void CombatRhythm(BehaviorPeriodStats now, List<BehaviorInsight> list)
    {
        // Requires a combat share and at least one hour of collected time. A share from 0.25 up to
        // but not including 0.7 adds nothing.
        if (now.CombatShare is not { } share || now.CollectedSeconds < ComparisonSeconds) return;
        if (share < 0.25)
            list.Add(new BehaviorInsight
            {
                Tone = InsightTone.Info,
                Title = "大部分时间不在战斗中",
                Evidence = $"战斗约占已分类时间的 {Percent(share)}，非战斗 {Duration(now.NonCombatSeconds)}。",
                Suggestion = "非战斗时间包括跑路、在城里整理、休息回蓝和离开键盘，并不等于浪费。如果目标是练级，可以把顺路的任务一起接、减少往返；世界向导插件可以帮你规划去处。"
            });
        else if (share >= 0.7) list.Add(new BehaviorInsight { Tone = InsightTone.Positive, Title = "战斗密度很高", Evidence = "战斗约占已分类时间的 " + Percent(share) + "。", Suggestion = "这种节奏推进很快，注意补给与背包空间，长时间连续战斗时适当休息。" });
    }

    static void Zones(BehaviorAnalysis analysis, List<BehaviorInsight> list)
    {
        // Only zones with a detailed XP rate are compared, and at least two are needed.
        var ranked = analysis.Zones.Where(z => z.XpPerHour is not null).OrderByDescending(z => z.XpPerHour).ToList();
        if (ranked.Count < 2) return;
        var best = ranked[0];
        var worst = ranked[^1];
        // The best zone must reach 1.5 times the worst. Example: 15000 against 9000 passes because
        // 15000 ≥ 13500; 12000 against 9000 does not.
        if (best.XpPerHour is not { } bestXp || worst.XpPerHour is not { } worstXp || worstXp <= 0 || bestXp < worstXp * 1.5) return;
        list.Add(new BehaviorInsight
        {
            Tone = InsightTone.Info,
            Title = "不同区域的练级效率差别明显",
            Evidence = $"{best.DisplayName} 每小时约 {Number(bestXp)} 经验（停留 {Duration(best.DetailSeconds)}）；{worst.DisplayName} 约 {Number(worstXp)}（停留 {Duration(worst.DetailSeconds)}）。",
            Suggestion = "差异可能来自任务密度、怪物等级和跑路距离。等级合适的话，可以多安排时间在效率更高的区域；跑路较多的区域可以先集中接任务再出发。"
        });
    }

    static void Quests(BehaviorPeriodStats now, List<BehaviorInsight> list)
    {
        // Fires when accepted quests exceed turned-in quests by 10 or more.
        if (now.QuestsAccepted - now.QuestsTurnedIn < 10) return;
        list.Add(new BehaviorInsight
        {
            Tone = InsightTone.Info,
            Title = "接的任务比交的多",
            Evidence = $"接受 {Number(now.QuestsAccepted)} 个任务，交付 {Number(now.QuestsTurnedIn)} 个。范围边界前后接交的任务也会造成差额。",
            Suggestion = "任务日志容量有限。可以放弃已经明显低于等级的任务，并按地点把同一区域的任务集中完成、一起交付。"
        });
    }

    static void Compare(BehaviorAnalysis analysis, List<BehaviorInsight> list)
    {
        var now = analysis.Current;
        var old = analysis.Previous;
        // Both periods need at least one hour of collected time before any comparison is made.
        if (old is null || now.CollectedSeconds < ComparisonSeconds || old.CollectedSeconds < ComparisonSeconds) return;
        var label = analysis.PreviousLabel;
        if (now.XpPerHour is { } xp && old.XpPerHour is { } prevXp && prevXp > 0)
        {
            // A relative change. Example: 10000 → 12500 XP per hour gives 0.25, shown as +25%. The
            // change must be at least ±20% to add anything.
            var change = xp / prevXp - 1;
            if (change >= 0.2)
                list.Add(new BehaviorInsight { Tone = InsightTone.Positive, Title = "练级效率提升", Evidence = $"每小时经验 {Number(prevXp)} → {Number(xp)}（较{label} {Signed(change)}）。", Suggestion = "可以回看这段时间常去的区域和打法，把有效的做法保留下来。" });
            else if (change <= -0.2)
                list.Add(new BehaviorInsight { Tone = InsightTone.Attention, Title = "练级效率下降", Evidence = $"每小时经验 {Number(prevXp)} → {Number(xp)}（较{label} {Signed(change)}）。", Suggestion = "对照区域分布看看时间花在了哪里。等级提升后原区域的怪物和任务经验会变少，可能需要换到更高等级的区域。" });
        }
        if (now.DeathsPer100Combats is { } deaths && old.DeathsPer100Combats is { } oldDeaths)
        {
            // The death comparison uses an absolute gap of 5 per 100 combats. The period with more
            // deaths must itself have at least 3 deaths.
            if (deaths - oldDeaths >= 5 && now.Deaths >= 3)
                list.Add(new BehaviorInsight { Tone = InsightTone.Attention, Title = "死亡比之前多", Evidence = $"每 100 场战斗死亡 {OneDecimal(oldDeaths)} → {OneDecimal(deaths)} 次（与{label}相比）。", Suggestion = "如果最近换了区域或开始组队/挑战精英，这是正常的；否则留意怪物等级和开怪前的状态。" });
            else if (oldDeaths - deaths >= 5 && old.Deaths >= 3)
                list.Add(new BehaviorInsight { Tone = InsightTone.Positive, Title = "死亡明显减少", Evidence = $"每 100 场战斗死亡 {OneDecimal(oldDeaths)} → {OneDecimal(deaths)} 次（与{label}相比）。", Suggestion = "生存改善了，保持现在的开怪节奏。" });
        }
        // Both periods need at least 10 completed combats. Longer fights are flagged from +30%,
        // shorter fights from −25%.
        if (now.AverageCombatSeconds is { } avg && old.AverageCombatSeconds is { } oldAvg && oldAvg > 0 && now.CombatsCompleted >= 10 && old.CombatsCompleted >= 10)
        {
            var change = avg / oldAvg - 1;
            if (change >= 0.3)
                list.Add(new BehaviorInsight { Tone = InsightTone.Info, Title = "单场战斗变长", Evidence = $"平均每场 {Seconds(oldAvg)} → {Seconds(avg)}（较{label} {Signed(change)}）。", Suggestion = "可能是怪物等级变高、一次拉得更多，或技能与装备没有跟上等级。可以到训练师处检查是否有新技能等级。" });
            else if (change <= -0.25)
                list.Add(new BehaviorInsight { Tone = InsightTone.Positive, Title = "单场战斗更快", Evidence = $"平均每场 {Seconds(oldAvg)} → {Seconds(avg)}（较{label} {Signed(change)}）。", Suggestion = "记录到的平均战斗用时缩短了，可以继续按相同区域和战斗方式观察。" });
        }
    }

    /// <summary>
    /// Rounds first, then groups thousands with commas; Math.Round defaults to round-half-to-even.
    /// </summary>
    public static string Number(double value) => Math.Round(value).ToString("N0", CultureInfo.InvariantCulture);
    public static string Number(long value) => value.ToString("N0", CultureInfo.InvariantCulture);
    /// <summary>
    /// At most one decimal, and trailing zeros are dropped: 3.0 → "3", 12.34 → "12.3".
    /// </summary>
    public static string OneDecimal(double value) => value.ToString("0.#", CultureInfo.InvariantCulture);
    /// <summary>
    /// Takes a fraction and returns a whole percent: 0.256 → "26%".
    /// </summary>
    public static string Percent(double value) => Math.Round(value * 100).ToString("0", CultureInfo.InvariantCulture) + "%";
    /// <summary>
    /// Negative values use the Unicode minus sign rather than a hyphen; zero renders as "+0%".
    /// </summary>
    public static string Signed(double value) => (value >= 0 ? "+" : "−") + Math.Round(Math.Abs(value) * 100).ToString("0", CultureInfo.InvariantCulture) + "%";
    public static string Seconds(double value)
    {
        // From 60 up, shows minutes with one decimal (90 → "1.5 分钟"); below that, rounded seconds
        // (45.6 → "46 秒").
        if (value >= 60) return (value / 60).ToString("0.#", CultureInfo.InvariantCulture) + " 分钟";
        return Math.Round(value).ToString("0", CultureInfo.InvariantCulture) + " 秒";
    }
    public static string Hours(double value)
    {
        // Under one hour, shows minutes rounded with a floor of 1, so 0.005 hours still shows as 1
        // minute.
        if (value >= 1) return value.ToString("0.#", CultureInfo.InvariantCulture) + " 小时";
        return Math.Max(1, Math.Round(value * 60)).ToString("0", CultureInfo.InvariantCulture) + " 分钟";
    }
    public static string Duration(double seconds)
    {
        // Non-finite, zero or negative input all render as zero minutes.
        if (!double.IsFinite(seconds) || seconds <= 0) return "0 分钟";
        if (seconds < 60) return $"{(int)seconds} 秒";
        var minutes = (long)(seconds / 60);
        // Seconds and minutes are truncated, not rounded. Example: 3725 s → 62 min → "1 小时 2 分",
        // while 7200 s → "2 小时" with no minutes part.
        if (minutes >= 60) return minutes % 60 != 0 ? $"{minutes / 60} 小时 {minutes % 60} 分" : $"{minutes / 60} 小时";
        return $"{minutes} 分钟";
    }
}
