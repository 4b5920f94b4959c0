/*
 * Plain data classes for the behavior dashboard: characters hold days, and each day holds totals,
 * per-spell rows and per-map rows. The archive types group character metadata with per-day
 * contributions keyed by Key and CharacterId. Collection properties default to empty, so callers
 * can add without null checks.
 */
namespace MiteTec.Core;
public sealed class BehaviorDashboard {
  public DateTimeOffset RefreshedAt { get; set; }
  public DateTimeOffset? LatestSavedAt { get; set; }
  public bool IsGameRunning { get; set; }
  public bool CollectorInstalled { get; set; }
  public string? CollectorVersion { get; set; }
  public List<BehaviorCharacter> Characters { get; set; } = [];
  public List<string> Notices { get; set; } = [];
}
public sealed class BehaviorCharacter {
  public string Id { get; set; } = "";
  public string DisplayName { get; set; } = "";
  public string Class { get; set; } = "";
  public int Level { get; set; }
  public List<BehaviorDay> Days { get; set; } = [];
}
public sealed class BehaviorDay {
  public string Date { get; set; } = "";
  /// <summary>
  /// The legacy reader sets both this and HasLegacyData to true on every day it creates.
  /// </summary>
  public bool IsPartial { get; set; }
  public bool HasLegacyData { get; set; }
  /// <summary>
  /// True when every map row carries XP, deaths and combat entries (collector 0.2.1 and later).
  /// </summary>
  public bool HasZoneDetail { get; set; }
  /// <summary>
  /// The legacy reader copies the session's "dropped" count here for only one day per session.
  /// </summary>
  public long DetailDropped { get; set; }
  public BehaviorCounts Counts { get; set; } = new();
  public List<BehaviorSpell> Spells { get; set; } = [];
  public List<BehaviorZone> Zones { get; set; } = [];
}
public sealed class BehaviorCounts {
  /// <summary>
  /// The seconds totals are doubles because record timestamps are fractional seconds.
  /// </summary>
  public double CollectedSeconds { get; set; }
  public double CombatSeconds { get; set; }
  public double NonCombatSeconds { get; set; }
  /// <summary>
  /// Time spent while combat state was unknown, for example right after a pause.
  /// </summary>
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
}
public sealed class BehaviorSpell {
  public long SpellId { get; set; }
  /// <summary>
  /// The legacy reader sets only the ID and counters, leaving Name empty.
  /// </summary>
  public string Name { get; set; } = "";
  public long Successes { get; set; }
  public long Failures { get; set; }
  public long Interrupted { get; set; }
}
public sealed class BehaviorZone {
  public long MapId { get; set; }
  public string Name { get; set; } = "";
  public double Seconds { get; set; }
  public long Visits { get; set; }
  /// <summary>
  /// The legacy reader leaves this and the next two counters at zero.
  /// </summary>
  public long XpGained { get; set; }
  public long Deaths { get; set; }
  public long CombatEntries { get; set; }
}
internal sealed class BehaviorArchive {
  public int Schema { get; set; } = 1;
  public List<BehaviorCharacterMetadata> Characters { get; set; } = [];
  public List<BehaviorContribution> Contributions { get; set; } = [];
}
internal sealed class BehaviorCharacterMetadata {
  public string Id { get; set; } = "";
  public int Number { get; set; }
  public string Class { get; set; } = "";
  public int Level { get; set; }
  public DateTimeOffset? LastSavedAt { get; set; }
}
internal sealed class BehaviorContribution {
  public string Key { get; set; } = "";
  public string CharacterId { get; set; } = "";
  public BehaviorDay Day { get; set; } = new();
}
