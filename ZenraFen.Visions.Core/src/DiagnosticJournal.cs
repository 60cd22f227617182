/*
 * The local session log, the prepared report envelope and the report body, the health packet
 * parser, and the observation of the running game process that sessions are tied to.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace ZenraFen;

/// <summary>
/// Appends one JSON line with a UTC time for each filtered event, marker, gap and health packet of
/// one session. It stops at its byte cap instead of deleting older evidence.
/// </summary>
public sealed class DiagnosticJournal : IDisposable
{
    private readonly long capacity;
    private FileStream? stream;

    public string Path { get; }
    public long Records { get; private set; }
    public bool Full { get; private set; }
    public bool Unavailable { get; private set; }

    public DiagnosticJournal(string folder, long capacity)
    {
        this.capacity = capacity;
        var directory = System.IO.Path.Combine(folder, "sessions");
        Directory.CreateDirectory(directory);
        Path = System.IO.Path.Combine(directory, "session-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture) + ".jsonl");
        stream = new FileStream(Path, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
    }

    public void Mark() => Write(new() { ["kind"] = "marker" });
    public void Gap(long skipped, bool rollover, bool unavailable) => Write(new() { ["kind"] = "gap", ["skipped"] = skipped, ["rollover"] = rollover, ["unavailable"] = unavailable });
    public void Event(string name) => Write(new() { ["kind"] = "event", ["name"] = name });
    public void Health(GameplayHealthPacket packet)
    {
        using var document = JsonDocument.Parse(packet.Json);
        Write(new() { ["kind"] = "health", ["packet"] = document.RootElement });
    }

    private void Write(Dictionary<string, object> record)
    {
        if (stream is null || Full || Unavailable) return;
        record["utc"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
        var line = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(record) + "\n");
        // A record that would pass the cap is not written, and nothing older is removed.
        if (stream.Length + line.Length > capacity) { Full = true; return; }
        try
        {
            stream.Write(line);
            stream.Flush();
            Records++;
        }
        catch (IOException) { Unavailable = true; }
    }

    public void Dispose()
    {
        stream?.Dispose();
        stream = null;
    }
}

/// <summary>A prepared local report: the reviewed text, an optional crash fingerprint and a separate redacted excerpt.</summary>
public sealed record DiagnosticEnvelope(string ReportId, string Report, CrashEvidence? Crash, string Excerpt)
{
    public static DiagnosticEnvelope Create(string report, CrashEvidence? crash, string excerpt) =>
        new(DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N")[..8], report, crash, excerpt);

    /// <summary>Everything the saved report holds, shown before it is saved or shared.</summary>
    public string ReviewText => Report
        + (Crash is null ? "" : $"Crash fingerprint: {Crash.Type} · {Crash.ContextSha256}\n")
        + (Excerpt.Length == 0 ? "" : "\nPrivate redacted excerpt:\n" + Excerpt + "\n");

    public string ToJson() => JsonSerializer.Serialize(new { schema = 1, reportId = ReportId, report = Report, crash = Crash, privateExcerpt = Excerpt }, new JsonSerializerOptions { WriteIndented = true });
}

public static partial class Diagnostics
{
    /// <summary>
    /// The report body: mod state, XInput slot presence and the events that pass IsSafeEvent. The
    /// game folder itself is named only when includeRoot is set.
    /// </summary>
    public static string CreateReport(string? root, IReadOnlyList<bool> pads, IEnumerable<string> events, bool includeRoot)
    {
        var builder = new StringBuilder();
        builder.AppendLine("Companion: " + Profile.Version);
        builder.AppendLine("Game folder: " + (root is null ? "not chosen" : includeRoot ? root : "chosen"));
        if (root is not null)
        {
            var inspection = InstalledState.Inspect(root);
            builder.AppendLine("Mod state: " + inspection.State + (inspection.Version.Length == 0 ? "" : " " + inspection.Version));
        }
        builder.AppendLine("System XInput slots: " + string.Join(", ", pads.Select((present, slot) => $"{slot} {(present ? "connected" : "empty")}")));
        builder.AppendLine();
        builder.AppendLine("Recent privacy-filtered events (may include a previous run; no raw messages):");
        var safe = events.Where(IsSafeEvent).TakeLast(MaxEvents).ToArray();
        if (safe.Length == 0) builder.AppendLine("None.");
        foreach (var item in safe) builder.AppendLine("- " + item);
        return builder.ToString();
    }
}

public sealed partial record GameplayHealthPacket
{
    /// <summary>
    /// Returns null for a line without the marker, over 8192 characters, or whose JSON has an
    /// unknown or repeated field, a schema other than 1, a negative time, an unknown code or an
    /// unknown camera reason.
    /// </summary>
    public static GameplayHealthPacket? ParseLine(string line)
    {
        var start = line.IndexOf(Marker, StringComparison.Ordinal);
        if (start < 0 || line.Length > 8192) return null;
        var json = line[(start + Marker.Length)..].Trim();
        try
        {
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 4 });
            var root = document.RootElement;
            var names = root.EnumerateObject().Select(p => p.Name).ToArray();
            if (names.Distinct(StringComparer.Ordinal).Count() != names.Length || names.Any(n => !Fields.Contains(n))) return null;
            var code = root.GetProperty("code").GetString() ?? "";
            var time = root.GetProperty("time").GetInt64();
            if (root.GetProperty("schema").GetInt32() != 1 || time < 0 || !Codes.Contains(code)) return null;
            if (root.TryGetProperty("cameraReason", out var reason) && !Reasons.Contains(reason.GetString())) return null;
            return new(time, code, root.GetRawText());
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or KeyNotFoundException or FormatException) { return null; }
    }
}

/// <summary>Finds the running game executable of a root and reads a process's image identity.</summary>
public static class GameProcessObservation
{
    public static ProcessImageObservation? Read(string root)
    {
        var image = System.IO.Path.GetFullPath(System.IO.Path.Combine(root, "VisionsofMana-Win64-Shipping.exe"));
        foreach (var process in Process.GetProcessesByName("VisionsofMana-Win64-Shipping"))
        {
            using (process)
            {
                var observation = ReadImage(process.Id);
                if (observation is not null && string.Equals(observation.ImagePath, image, StringComparison.OrdinalIgnoreCase)) return observation;
            }
        }
        return null;
    }

    /// <summary>Null when the process is gone or its image cannot be read.</summary>
    public static ProcessImageObservation? ReadImage(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            var path = process.MainModule?.FileName;
            return path is null ? null : new(processId, System.IO.Path.GetFullPath(path), process.StartTime.ToUniversalTime());
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException) { return null; }
    }
}
