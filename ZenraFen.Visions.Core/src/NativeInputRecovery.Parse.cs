using System.Text.Json;

namespace ZenraFen;

public sealed partial record NativeInputRecovery
{
    private const string Marker = "[VisionsRecovery] INPUT ";

    /// <summary>
    /// Keeps the newest INPUT line of the recovery companion for this process and run: schema 1,
    /// the same pid, a time at or after the start, a known phase, up to 3 attempts and no more
    /// successes than attempts. Other lines are skipped, and previous is returned when none counts.
    /// </summary>
    public static NativeInputRecovery? Parse(string text, int pid, DateTime startedUtc, NativeInputRecovery? previous)
    {
        var latest = previous;
        foreach (var line in text.Split('\n'))
        {
            var start = line.IndexOf(Marker, StringComparison.Ordinal);
            if (start < 0 || line.Length > 8192) continue;
            try
            {
                using var document = JsonDocument.Parse(line[(start + Marker.Length)..].Trim(), new JsonDocumentOptions { MaxDepth = 2 });
                var root = document.RootElement;
                var phase = root.GetProperty("phase").GetString();
                var attempts = root.GetProperty("attempts").GetInt32();
                var successes = root.GetProperty("successes").GetInt32();
                if (root.GetProperty("schema").GetInt32() != 1 || root.GetProperty("pid").GetInt32() != pid ||
                    root.GetProperty("time").GetInt64() < new DateTimeOffset(startedUtc).ToUnixTimeSeconds() ||
                    phase is not ("off" or "ready" or "recovering" or "recovered" or "stopped") ||
                    attempts is < 0 or > 3 || successes < 0 || successes > attempts) continue;
                latest = new(phase, attempts, successes);
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException or KeyNotFoundException or FormatException) { }
        }
        return latest;
    }
}
