/*
 * Parses Lua saved-variable text of the form MyForeverCoachDB = { ... } into nested ordinal
 * dictionaries. Parse limits input to 8 MiB of UTF-8 and strips a leading BOM. It then requires
 * that assignment, a table value, an optional semicolon, and nothing but whitespace or comments
 * after. Value dispatches to Table, String, the literals or numbers, all advancing the shared
 * position. Every failure throws the same InvalidDataException from Bad.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
namespace MiteTec.Core;
internal sealed class BehaviorLuaReader {
  /// <summary>
  /// Throws on invalid bytes, so escaped byte sequences that do not form valid UTF-8 are rejected
  /// when String decodes them.
  /// </summary>
  private static readonly UTF8Encoding Utf8 = new(false, true);
  /// <summary>
  /// \G anchors the match at the given position instead of searching ahead.
  /// </summary>
  private static readonly Regex NumberPattern = new(@"\G[+-]?(?:\d+\.?\d*|\.\d+)(?:[eE][+-]?\d+)?", RegexOptions.CultureInvariant);
  private static readonly Regex IdentifierPattern = new(@"\G[A-Za-z_][A-Za-z_0-9]*", RegexOptions.CultureInvariant);
  private readonly string source;
  private int position;
  /// <summary>
  /// Counts every value parsed, including bracketed keys, across the whole input; the total is
  /// capped at one million.
  /// </summary>
  private int items;

  public static Dictionary<string, object?> Parse(string text) {
    if (Encoding.UTF8.GetByteCount(text) > 8 * 1024 * 1024) throw Bad();
    var reader = new BehaviorLuaReader(text.TrimStart('\uFEFF'));
    reader.Take("MyForeverCoachDB"); reader.Take("="); if (reader.Value(0) is not Dictionary<string, object?> result) throw Bad();
    reader.Skip(); if (reader.At(';')) reader.position++; reader.Skip();
    if (reader.position != reader.source.Length) throw Bad();
    return result;
  }

  public BehaviorLuaReader(string input) => source = input;
  private static InvalidDataException Bad() => new("采集存档不是受支持的数据格式，原文件未修改。");

  private bool At(char c) => position < source.Length && source[position] == c;

  /// <summary>
  /// Comments are only "--" to end of line; a comment on the last line runs to the end of the text.
  /// </summary>
  private void Skip() {
    while (position < source.Length) {
      if (char.IsWhiteSpace(source[position])) position++;
      else if (source.AsSpan(position).StartsWith("--")) { var newline = source.IndexOf('\n', position); position = newline < 0 ? source.Length : newline + 1; }
      else break;
    }
  }

  private void Take(string token) {
    Skip(); if (!source.AsSpan(position).StartsWith(token, StringComparison.Ordinal)) throw Bad(); position += token.Length;
  }

  private object? Value(int depth) {
    // Table passes depth+1, so values nested more than 32 tables deep are rejected.
    if (depth > 32 || ++items > 1000000) throw Bad(); Skip(); if (position >= source.Length) throw Bad();
    if (At('{')) return Table(depth + 1); if (At('"') || At('\'')) return String();
    foreach (var pair in new (string Text, object? Value)[] { ("true", true), ("false", false), ("nil", null) })
      if (source.AsSpan(position).StartsWith(pair.Text, StringComparison.Ordinal)) { position += pair.Text.Length; return pair.Value; }
    // Numbers must be finite, so 1e400, which parses to infinity, is rejected.
    var match = NumberPattern.Match(source, position); if (!match.Success || !double.TryParse(match.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) || !double.IsFinite(number)) throw Bad();
    position += match.Length; return number;
  }

  private Dictionary<string, object?> Table(int depth) {
    Take("{"); var result = new Dictionary<string, object?>(StringComparer.Ordinal); var next = 1;
    while (true) {
      Skip(); if (At('}')) { position++; return result; }
      string key; object? value;
      if (At('[')) {
        position++; var keyValue = Value(depth); Take("]"); Take("=");
        // Bracketed numeric keys must be whole numbers from 0 to 2^53−1 and are stored as digit
        // strings. They therefore share a key space with positional entries: { "a", [1] = "b" }
        // fails the TryAdd below.
        key = keyValue is string keyString ? keyString : keyValue is double d && d is >= 0 and <= 9007199254740991 && d == Math.Truncate(d) ? d.ToString("0", CultureInfo.InvariantCulture) : throw Bad();
        value = Value(depth);
      } else {
        // A bare identifier not followed by "=" rewinds and is read as a positional value. This is
        // how { true } yields key "1" holding true.
        var start = position; var identifier = IdentifierPattern.Match(source, position); if (identifier.Success) { position += identifier.Length; Skip(); }
        if (identifier.Success && At('=')) { position++; key = identifier.Value; value = Value(depth); }
        else { position = start; key = next++.ToString(CultureInfo.InvariantCulture); value = Value(depth); }
      }
      if (!result.TryAdd(key, value)) throw Bad(); Skip();
      // A trailing separator before "}" is allowed, because the next pass sees the closing brace.
      if (At(',') || At(';')) { position++; continue; }
      if (!At('}')) break;
    }
    throw Bad();
  }

  private string String() {
    // Output is collected as bytes, so decimal escapes such as \195\169 combine into one
    // multi-byte UTF-8 character when decoded at the closing quote.
    var quote = source[position++]; using var output = new MemoryStream();
    while (position < source.Length) {
      if (output.Length > 128 * 1024) throw Bad();
      if (At(quote)) { position++; try { return Utf8.GetString(output.ToArray()); } catch (DecoderFallbackException) { throw Bad(); } }
      if (!At('\\')) {
        var start = position;
        while (position < source.Length && !At(quote) && !At('\\')) {
          // Raw line breaks end nothing and are rejected. Only a backslash-escaped newline may
          // continue a string.
          if (At('\n') || At('\r')) throw Bad();
          position++;
        }
        output.Write(Utf8.GetBytes(source[start..position]));
      } else {
        position++; if (position >= source.Length) throw Bad(); var code = source[position++];
        // Up to three decimal digits form one byte. \65 gives 'A', and values above 255 are
        // rejected.
        if (code is >= '0' and <= '9') { var value = code - '0'; var count = 1; while (count < 3 && position < source.Length && source[position] is >= '0' and <= '9') { value = value * 10 + source[position++] - '0'; count++; } if (value > 255) throw Bad(); output.WriteByte((byte)value); }
        else output.WriteByte(code switch { 'a' => 7, 'b' => 8, 'f' => 12, 'n' => 10, 'r' => 13, 't' => 9, 'v' => 11, '\\' => (byte)'\\', '\'' => (byte)'\'', '"' => (byte)'"', '\n' => (byte)'\n', _ => throw Bad() });
      }
    }
    // Reached when the closing quote is missing.
    throw Bad();
  }
}
