/*
 * Folds a parsed session's "records" list into per-day BehaviorDay summaries. Records are walked
 * in order while running state is carried between them: whether collection is on, death and combat
 * state, the last timestamp, the current map, the last level/XP snapshot and the last known level.
 * A gap of at most 15 seconds between consecutive records, while collecting, is credited as
 * collected time by AddInterval, which splits it at day boundaries. DayFor creates days lazily,
 * keyed by the date BehaviorDataService.DayAt gives for epoch plus elapsed seconds. The days come
 * back sorted by date.
 */
using System.Globalization;
namespace MiteTec.Core;
internal static class BehaviorLegacyAnalysis {
  internal static List<BehaviorDay> Read(Dictionary<string, object?> session, CancellationToken token) {
    var records = BehaviorDataService.Table(session, "records");
    if (records.Count > 20000) throw new InvalidDataException();
    // An empty record list returns here. Otherwise every record reaches DayFor, so at least one
    // day exists when Last() is called after the loop.
    var items = BehaviorDataService.Items(records).ToList(); if (items.Count == 0) return [];
    var epoch = BehaviorDataService.Number(session, "startedAt", 0);
    _ = BehaviorDataService.DayAt(epoch);
    var days = new Dictionary<string, BehaviorDay>(StringComparer.Ordinal);
    var collecting = true; var dead = false; bool? combat = null; double? last = null;
    long? mapId = null; long? level = null; long? xp = null; long? max = null; long? peakLevel = null;
    foreach (var record in items) {
      token.ThrowIfCancellationRequested();
      var time = BehaviorDataService.Number(record, "t", 0);
      // Times are elapsed seconds from startedAt and must never decrease. Anything past 2592000
      // rejects the whole session.
      if (time > 2592000 || last.HasValue && time < last.Value) throw new InvalidDataException();
      // This runs before the record updates combat or mapId, so the gap is credited to the state
      // the previous record left. Records at t=10 and t=22 add 12 seconds; a 16-second gap adds
      // nothing.
      if (last.HasValue && collecting && time - last.Value <= 15) AddInterval(last.Value, time);
      var day = DayFor(time);
      var counts = day.Counts;
      var data = BehaviorDataService.Table(record, "data");
      var kind = BehaviorDataService.Text(record, "kind");
      last = time;
      // A pause record clears the XP baseline, level, map and combat state. XP, levels and zone
      // time therefore never bridge a pause. The dead flag is kept.
      if (kind == "pause") { collecting = data.GetValueOrDefault("enabled") is true; level = xp = max = peakLevel = null; mapId = null; combat = null; continue; }
      if (!collecting) continue;
      if (kind == "combat") {
        // Repeated enters or leaves are not counted twice. An enter while combat is still unknown
        // (null) counts as an entry.
        var phase = BehaviorDataService.Text(data, "phase"); if (phase == "enter" && combat is not true) counts.CombatEntries++;
        if (phase == "leave" && combat is true) counts.CombatsCompleted++;
        if (phase == "enter") combat = true; if (phase == "leave") combat = false;
      }
      // This applies to every kind, including combat records. An explicit boolean "combat" field
      // overrides the phase just handled.
      if (data.GetValueOrDefault("combat") is bool inCombat) combat = inCombat;
      else if (BehaviorDataService.Text(record, "context") == "combat") combat = true;
      if (kind == "player_cast") {
        var evt = BehaviorDataService.Text(data, "event"); var id = BehaviorDataService.Integer(data, "spellID");
        if (id is > 0 and <= int.MaxValue && evt is "UNIT_SPELLCAST_SUCCEEDED" or "UNIT_SPELLCAST_FAILED" or "UNIT_SPELLCAST_INTERRUPTED") {
          // Spell rows are kept per day, so the same spell ID gets a separate row on each day it
          // is cast.
          var spell = day.Spells.Find(s => s.SpellId == id);
          if (spell is null) day.Spells.Add(spell = new BehaviorSpell { SpellId = id });
          if (evt == "UNIT_SPELLCAST_SUCCEEDED") { counts.CastSuccesses++; spell.Successes++; }
          if (evt == "UNIT_SPELLCAST_FAILED") { counts.CastFailures++; spell.Failures++; }
          if (evt == "UNIT_SPELLCAST_INTERRUPTED") { counts.CastInterruptions++; spell.Interrupted++; }
        }
      }
      else if (kind == "death") {
        // A death is counted once until PLAYER_ALIVE or PLAYER_UNGHOST clears the flag.
        var evt = BehaviorDataService.Text(data, "event"); if (evt == "PLAYER_DEAD" && !dead) { counts.Deaths++; dead = true; }
        if (evt is "PLAYER_ALIVE" or "PLAYER_UNGHOST") dead = false;
      }
      else if (kind == "quest") {
        if (BehaviorDataService.Text(data, "event") == "QUEST_ACCEPTED") counts.QuestsAccepted++;
        if (BehaviorDataService.Text(data, "event") == "QUEST_TURNED_IN") counts.QuestsTurnedIn++;
      }
      else if (kind == "level") {
        var current = BehaviorDataService.Integer(data, "level");
        // A level event with no known prior level counts as one level gained. Otherwise only the
        // rise is added, for example 10 then 12 adds 2. The stored value always becomes the latest
        // level, even if it is lower.
        if (current is > 0 and <= 1000) { if (peakLevel is { } p && current > p) counts.LevelsGained += current - p; else if (peakLevel is null) counts.LevelsGained++; peakLevel = current; }
      }
      else if (kind == "snapshot") {
        var map = BehaviorDataService.Integer(data, "mapID");
        // A visit is counted whenever the map differs from the previous one, including from
        // unknown. An invalid map clears mapId, so the next valid map counts again.
        if (map is > 0 and <= int.MaxValue) { if (mapId != map) VisitZone(day, map).Visits++; mapId = map; } else mapId = null;
        // A snapshot missing any of level, xp or xpMax, or failing the range checks, clears the XP
        // baseline.
        if (data.ContainsKey("level") && data.ContainsKey("xp") && data.ContainsKey("xpMax")) {
          var current = BehaviorDataService.Integer(data, "level");
          var gained = BehaviorDataService.Integer(data, "xp");
          var maximum = BehaviorDataService.Integer(data, "xpMax");
          if (current is > 0 and <= 1000 && gained <= maximum && maximum > 0) {
            if (level is { } previous) {
              if (max is { } previousMax) {
                // At the same level, the XP increase is added. One level up adds what was left of
                // the old level plus the new XP: level 10 at 800/1000, then level 11 at 150, adds
                // 200+150=350. A bigger jump or an XP drop adds nothing.
                if (current == previous && gained >= xp) counts.XpGained += gained - xp!.Value;
                else if (current == previous + 1) counts.XpGained += previousMax - xp!.Value + gained;
              }
            }
            // Unlike level events, a snapshot with no known prior level adds no level.
            if (peakLevel is { } knownPeak && current > knownPeak) counts.LevelsGained += current - knownPeak;
            peakLevel = current;
            level = current; xp = gained; max = maximum;
          } else level = xp = max = null;
        } else level = xp = max = null;
      }
      // Splits [start, end) at midnight in UTC+08:00 and converts each boundary back to seconds
      // relative to epoch. For example, 23:59:50 to 00:00:10 gives 10 seconds to each day. Day
      // dates must be in yyyy-MM-dd form for ParseExact. A step that would not advance throws, so
      // the loop cannot spin.
      void AddInterval(double start, double end) {
        while (start < end) {
          var currentDay = DayFor(start); var boundary = DateTimeOffset.ParseExact($"{currentDay.Date}T00:00:00+08:00", "yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture).AddDays(1).ToUnixTimeSeconds() - epoch;
          var next = Math.Min(end, boundary); var delta = next - start; if (delta <= 0) throw new InvalidDataException();
          currentDay.Counts.CollectedSeconds += delta;
          if (combat is true) currentDay.Counts.CombatSeconds += delta; else if (combat is false) currentDay.Counts.NonCombatSeconds += delta; else currentDay.Counts.UnknownCombatSeconds += delta;
          if (mapId is { } id) VisitZone(currentDay, id).Seconds += delta;
          start = next;
        }
      }
      // New days are marked as legacy and partial.
      BehaviorDay DayFor(double elapsed) {
        var result = BehaviorDataService.DayAt(epoch + elapsed);
        if (!days.TryGetValue(result, out var value)) days[result] = value = new BehaviorDay { Date = result, HasLegacyData = true, IsPartial = true };
        return value;
      }
    }
    // The session-level "dropped" count goes onto the final day in the dictionary's enumeration
    // order, before the list is sorted.
    days.Values.Last().DetailDropped = BehaviorDataService.Integer(session, "dropped");
    return days.Values.OrderBy(d => d.Date, StringComparer.Ordinal).ToList();
  }

  /// <summary>
  /// Finds or creates the zone row for a map on the given day by linear search.
  /// </summary>
  internal static BehaviorZone VisitZone(BehaviorDay day, long id) {
    var zone = day.Zones.Find(z => z.MapId == id);
    if (zone is null) day.Zones.Add(zone = new BehaviorZone { MapId = id });
    return zone;
  }
}
