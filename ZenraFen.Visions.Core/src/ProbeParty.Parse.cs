/*
 * Parse keeps the newest PARTY line of the probe that belongs to the given snapshot and session,
 * and the actor records it carries.
 */
using System.Text.Json;

namespace ZenraFen;

/// <summary>One figure found in a party array, with its class label and bounded references.</summary>
public sealed record ObservedPartyActor(string Array, int Index, string Class, bool Valid,
  bool ActivePawn, bool SameWorld, IReadOnlyDictionary<string, string> References);

public sealed partial record ProbeParty
{
  /// <summary>
  /// A line counts when its JSON has no repeated key, schema 1, the snapshot's sequence, a time at
  /// or after the session start, only the two known arrays with visited within count, and actors
  /// that name one of those arrays inside its count. Any other line is skipped, and previous is
  /// returned when no line counts.
  /// </summary>
  public static ProbeParty? Parse(string text, ProbeSnapshot snapshot, DateTime sessionStartUtc,
    ProbeParty? previous)
  {
    var latest = previous;
    foreach (var line in text.Split('\n'))
    {
      var start = line.IndexOf(Prefix + "PARTY ", StringComparison.Ordinal);
      if (start < 0 || line.Length > 16384) continue;
      try
      {
        using var document = JsonDocument.Parse(line[(start + Prefix.Length + "PARTY ".Length)..].Trim());
        var root = document.RootElement;
        UniqueKeys(root);
        if (Integer(root, "schema") != 1 || Integer(root, "sequence") != snapshot.Sequence ||
          root.GetProperty("time").GetInt64() < new DateTimeOffset(sessionStartUtc).ToUnixTimeSeconds()) continue;
        var arrays = root.GetProperty("arrays").EnumerateArray().Select(a =>
          new ObservedPartyArray(Text(a, "name"), Integer(a, "count"), Integer(a, "visited"))).ToArray();
        if (arrays.Any(a => !ArrayName(a.Name) || a.Count is < 0 or > 64 || a.Visited < 0 || a.Visited > a.Count) ||
          arrays.DistinctBy(a => a.Name).Count() != arrays.Length) continue;
        var actors = root.GetProperty("actors").EnumerateArray().Select(a => new ObservedPartyActor(
          Text(a, "array"), Integer(a, "index"), ClassName(a, "class"), Boolean(a, "valid"),
          Boolean(a, "activePawn"), Boolean(a, "sameWorld"),
          a.GetProperty("references").EnumerateObject().ToDictionary(r => r.Name, r => ClassName(a.GetProperty("references"), r.Name)))).ToArray();
        if (actors.Any(a => !arrays.Any(array => array.Name == a.Array && a.Index >= 0 && a.Index < array.Count))) continue;
        latest = new(snapshot.Sequence, arrays, actors, Boolean(root, "truncated"));
      }
      catch (Exception ex) when (ex is JsonException or InvalidOperationException or KeyNotFoundException or
        FormatException or InvalidDataException) { }
    }
    return latest;
  }
}
