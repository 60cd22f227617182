using System.Globalization;

namespace ZenraFen;

public sealed record ControllerHeartbeat(int Mask, int Starts, bool? Focused = null)
{
    public static ControllerHeartbeat? Parse(string text, int expectedPid, long now)
    {
        if (text.Length > 160 || expectedPid <= 0) return null;
        var parts = text.TrimEnd('\r', '\n').Split(' ');
        var focused = parts.Length == 7 && parts[0] == "4";
        if (!focused && (parts.Length != 6 || parts[0] != "3") || focused && parts[6] is not ("0" or "1")) return null;
        if (!int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var pid) || pid != expectedPid ||
            !long.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out var timestamp) ||
            timestamp < now - 3 || timestamp > now + 2 ||
            !byte.TryParse(parts[3], NumberStyles.None, CultureInfo.InvariantCulture, out var device) || device > 15 ||
            !ulong.TryParse(parts[4], NumberStyles.None, CultureInfo.InvariantCulture, out var sequence) || sequence == 0 ||
            !byte.TryParse(parts[5], NumberStyles.None, CultureInfo.InvariantCulture, out var captured) || captured > 15 || (captured & ~device) != 0) return null;
        return new ControllerHeartbeat(device, captured, focused ? parts[6] == "1" : null);
    }
}

public sealed class ControllerIdentification(ControllerHeartbeat? initial)
{
    private int? previous = initial?.Starts;
    public int? Observe(ControllerHeartbeat? sample)
    {
        var last = previous; previous = sample?.Starts;
        if (sample is null || last is null) return null;
        var added = sample.Starts & ~last.Value;
        if (added == 0 || (added & (added - 1)) != 0) return null;
        for (var index = 0; index < 4; index++) if (added == (1 << index)) return index;
        return null;
    }
}
