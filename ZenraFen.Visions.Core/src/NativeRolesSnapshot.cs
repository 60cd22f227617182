/*
 * The joined character roles that the co-op adapter reports in its log for the current process.
 * ReadLog reads the last 64 KiB of a log written since the process started and keeps the newest
 * ROLES line of this process and mod version. SessionLog reads that tail for every adapter line.
 */
using System.Text;
using System.Text.Json;

namespace ZenraFen;

/// <summary>One character role: its name and the game controller slot that drives it.</summary>
public sealed record NativeRole(string Name, int ControllerId);

public sealed record NativeRolesSnapshot(string Phase, NativeRole[] Players)
{
    private const string Marker = "[VisionsAdapter] ROLES ";

    public string Message => "Joined character roles · " + Phase + (Players.Length == 0 ? "" : "\n" +
        string.Join("\n", Players.Select((p, i) => $"Player {i + 1}: {p.Name} · game slot {p.ControllerId}")));

    public static NativeRolesSnapshot? ReadLog(string path, int pid, DateTime startedUtc, string version)
        => SessionLog.Tail(path, startedUtc) is { } text ? Parse(text, pid, startedUtc, version) : null;

    /// <summary>
    /// A line counts with schema 1, this pid and version, a time at or after the start, a phase of
    /// 1 to 32 lowercase letters or dashes and one to four players, each with a name of 1 to 64
    /// printable characters and a game slot 0 to 3. Other lines are skipped.
    /// </summary>
    public static NativeRolesSnapshot? Parse(string text, int pid, DateTime startedUtc, string version)
    {
        NativeRolesSnapshot? latest = null;
        foreach (var line in text.Split('\n'))
        {
            var start = line.IndexOf(Marker, StringComparison.Ordinal);
            if (start < 0 || line.Length > 8192) continue;
            try
            {
                using var document = JsonDocument.Parse(line[(start + Marker.Length)..].Trim(), new JsonDocumentOptions { MaxDepth = 3 });
                var root = document.RootElement;
                var phase = root.GetProperty("phase").GetString() ?? "";
                var players = root.GetProperty("players").EnumerateArray()
                    .Select(p => new NativeRole(p.GetProperty("name").GetString() ?? "", p.GetProperty("controllerId").GetInt32())).ToArray();
                if (root.GetProperty("schema").GetInt32() != 1 || root.GetProperty("pid").GetInt32() != pid ||
                    root.GetProperty("version").GetString() != version ||
                    root.GetProperty("time").GetInt64() < new DateTimeOffset(startedUtc).ToUnixTimeSeconds() ||
                    phase.Length is 0 or > 32 || phase.Any(c => c is not (>= 'a' and <= 'z' or '-')) || players.Length is 0 or > 4 ||
                    players.Any(p => p.Name.Length is 0 or > 64 || p.Name.Any(char.IsControl) || p.ControllerId is < 0 or > 3)) continue;
                latest = new(phase, players);
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException or KeyNotFoundException or FormatException) { }
        }
        return latest;
    }
}

/// <summary>The newest native join state that the co-op adapter logged since the session began.</summary>
public sealed record NativeSessionState(string Phase)
{
    public string Message => "Native join · " + Phase;

    /// <summary>The newest STATE line that Diagnostics.FilterEvents accepts, with a time at or after the start.</summary>
    public static NativeSessionState? ReadLog(string path, DateTime startedUtc)
        => SessionLog.Tail(path, startedUtc)?.Split('\n').Select(Diagnostics.AdapterState)
            .LastOrDefault(s => s?.Time >= new DateTimeOffset(startedUtc).ToUnixTimeSeconds()) is { } state ? new(state.Phase) : null;
}

/// <summary>The tail of a log that the adapter and its companions write during one game process.</summary>
internal static class SessionLog
{
    public static string? Tail(string path, DateTime startedUtc)
    {
        // A log last written before the process started belongs to an earlier run, so it gives
        // null.
        if (!File.Exists(path) || File.GetLastWriteTimeUtc(path) < startedUtc) return null;
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // Only the last 64 KiB is read: in a 200 KiB log, reading starts at 136 KiB.
        stream.Seek(Math.Max(0, stream.Length - 64 * 1024), SeekOrigin.Begin);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }
}
