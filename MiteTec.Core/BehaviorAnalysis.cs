/*
 * Holds the results of a behaviour analysis as plain data: one BehaviorAnalysis gathers period
 * totals, per-spell cast counts and per-zone time and XP figures. Nothing here computes values.
 * The rate properties are nullable, so a stats object can hold its raw counts while any rate stays
 * without a value.
 */
namespace MiteTec.Core;

public sealed class BehaviorPeriodStats
{
    public int ActiveDays { get; set; }
    public double CollectedSeconds { get; set; }
    public double CombatSeconds { get; set; }
    public double NonCombatSeconds { get; set; }
    public double UnknownCombatSeconds { get; set; }
    public long CombatEntries { get; set; }
    public long CombatsCompleted { get; set; }
    public long Deaths { get; set; }
    public long CastSuccesses { get; set; }
    public long CastFailures { get; set; }
    public long CastInterruptions { get; set; }
    public long QuestsAccepted { get; set; }
    public long QuestsTurnedIn { get; set; }
    public long XpGained { get; set; }
    public long LevelsGained { get; set; }
    public bool HasLegacyData { get; set; }
    public bool IsPartial { get; set; }
    /// <summary>
    /// These derived rates are nullable, so a period can report its raw counts while a rate stays
    /// null.
    /// </summary>
    public double? XpPerHour { get; set; }
    public double? QuestsPerHour { get; set; }
    public double? CombatShare { get; set; }
    public double? AverageCombatSeconds { get; set; }
    public double? DeathsPer100Combats { get; set; }
    public double? CastFailureRate { get; set; }
    public double? CastInterruptRate { get; set; }
    public double? HoursPerLevel { get; set; }
}

public sealed class BehaviorSpellStat
{
    public long SpellId { get; set; }
    public string Name { get; set; } = "";
    public long Successes { get; set; }
    public long Failures { get; set; }
    public long Interrupted { get; set; }
    public double? FailureRate { get; set; }
    public double? InterruptRate { get; set; }
    /// <summary>
    /// When Name is empty, the display name falls back to a label built from the id. For example,
    /// SpellId 133 with Name "" gives "技能 #133". Name starts as "", but setting it to null makes
    /// Length throw here.
    /// </summary>
    public string DisplayName => Name.Length > 0 ? Name : $"技能 #{SpellId}";
}

public sealed class BehaviorZoneStat
{
    public long MapId { get; set; }
    public string Name { get; set; } = "";
    public double Seconds { get; set; }
    public long Visits { get; set; }
    public double DetailSeconds { get; set; }
    public long XpGained { get; set; }
    public long Deaths { get; set; }
    public long CombatEntries { get; set; }
    public double? XpPerHour { get; set; }
    /// <summary>
    /// Same fallback as for spells, keyed on MapId. For example, MapId 12 with Name "" gives "区域
    /// #12".
    /// </summary>
    public string DisplayName => Name.Length > 0 ? Name : $"区域 #{MapId}";
}

public sealed class BehaviorAnalysis
{
    public string PeriodLabel { get; set; } = "";
    public string PreviousLabel { get; set; } = "";
    public BehaviorPeriodStats Current { get; set; } = new();
    /// <summary>
    /// Previous is nullable, so an analysis may carry no comparison period. Current always starts
    /// as an empty instance.
    /// </summary>
    public BehaviorPeriodStats? Previous { get; set; }
    public int ZoneDetailDays { get; set; }
    public List<BehaviorSpellStat> Spells { get; set; } = new();
    public List<BehaviorZoneStat> Zones { get; set; } = new();
    public List<BehaviorInsight> Insights { get; set; } = new();
}
