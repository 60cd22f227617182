/*
 * Reads the end of a probe log written during the current session and hands the decoded text, the
 * snapshot and the session start to Parse, which yields an observed-party record or null. Small
 * helpers read required JSON string, integer and boolean properties, check class labels against a
 * bounded identifier pattern, and reject repeated keys at any depth. The derived properties count
 * valid figures and world-linked figures. The summary sets valid figures against the total slots
 * across all arrays and always says no humans joined.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace ZenraFen;

/// <summary>One validated observed-party array descriptor.</summary>
public sealed record ObservedPartyArray(string Name, int Count, int Visited);

/// <summary>Bounded, read-only party identity observation from the probe trace.</summary>
public sealed partial record ProbeParty(int Sequence,
  ObservedPartyArray[] Arrays, ObservedPartyActor[] Actors, bool Truncated)
{
  private const string Prefix = "[VisionsProbe] ";
  /// <summary>
  /// Only these two names, compared exactly, return true; any other spelling or casing returns
  /// false.
  /// </summary>
  private static bool ArrayName(string value) =>
    value is "CachedTeamPlayers" or "CachedPartnerPlayers";
  /// <summary>
  /// A JSON null makes GetString return null, which is turned into InvalidDataException; an absent
  /// key or a non-string value throws from GetProperty or GetString instead.
  /// </summary>
  private static string Text(JsonElement value, string key) =>
    value.GetProperty(key).GetString() ?? throw new InvalidDataException("Missing text");
  private static int Integer(JsonElement value, string key) => value.GetProperty(key).GetInt32();
  private static bool Boolean(JsonElement value, string key) => value.GetProperty(key).GetBoolean();

  private static string ClassName(JsonElement value, string key)
  {
    var result = Text(value, key);
    // Accepts the literal "unavailable" or an identifier of 1 to 96 ASCII characters starting with
    // a letter or underscore, so "Hero_01" passes while "1Hero", "a-b" or a 97-character name
    // throw.
    if (result != "unavailable" &&
      !System.Text.RegularExpressions.Regex.IsMatch(result, "^[A-Za-z_][A-Za-z0-9_]{0,95}$",
      System.Text.RegularExpressions.RegexOptions.CultureInvariant))
    {
      throw new InvalidDataException("Invalid class label");
    }

    return result;
  }

  /// <summary>
  /// Recursive walk: a key repeated inside one object, as in {"a":1,"a":2}, throws, while the same
  /// key in sibling or nested objects is allowed.
  /// </summary>
  private static void UniqueKeys(JsonElement value)
  {
    if (value.ValueKind == JsonValueKind.Object)
    {
      var names = new HashSet<string>(StringComparer.Ordinal);
      foreach (var property in value.EnumerateObject())
      {
        if (!names.Add(property.Name)) throw new InvalidDataException("Duplicate JSON key");
        UniqueKeys(property.Value);
      }
    }
    else if (value.ValueKind == JsonValueKind.Array)
    {
      foreach (var item in value.EnumerateArray()) UniqueKeys(item);
    }
  }

  /// <summary>Read only lines from the current test session.</summary>
  public static ProbeParty? ReadLog(string path, DateTime sessionStartUtc,
    ProbeSnapshot snapshot)
  {
    // Returns null on a null snapshot, an absent file, or a file last written before the session
    // began, so a log from an earlier launch is ignored.
    if (snapshot is null || !File.Exists(path) ||
      File.GetLastWriteTimeUtc(path) < sessionStartUtc) return null;
    // Read, write and delete sharing lets the log be opened while the game still holds it open for
    // writing.
    using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
      FileShare.ReadWrite | FileShare.Delete);
    var length = stream.Length;
    // Keeps at most the last 65536 bytes, so a 100000-byte log is read from offset 34464 and a
    // 1000-byte log from offset 0.
    var start = Math.Max(0, length - 65536);
    stream.Seek(start, SeekOrigin.Begin);
    var bytes = new byte[(int)(length - start)];
    var read = 0;
    // Read may return fewer bytes than requested, so it loops; a zero return ends early and only
    // the bytes actually read are decoded.
    while (read < bytes.Length)
    {
      var count = stream.Read(bytes, read, bytes.Length - read);
      if (count == 0) break;
      read += count;
    }
    return Parse(Encoding.UTF8.GetString(bytes, 0, read), snapshot, sessionStartUtc, null);
  }

  /// <summary>Number of valid observed figures.</summary>
  public int ValidFigures => Actors.Count(a => a.Valid);
  /// <summary>Number of valid figures linked to the live UE world.</summary>
  public int WorldLinks => Actors.Count(a => a.Valid && a.SameWorld);
  /// <summary>Stop-line: observation never accepts a remote player.</summary>
  public bool CoOpAccepted => false;
  /// <summary>Human-readable, non-overclaiming summary.</summary>
  public string Summary =>
    $"Observed party: {ValidFigures} valid figures / {Arrays.Sum(a => a.Count)} slots. " +
    "Human roles: none joined.";
}
