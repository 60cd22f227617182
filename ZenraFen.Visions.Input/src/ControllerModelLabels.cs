/*
 * Holds the user's per-slot controller choice as a 64-hex-digit device key for slots 0–3, with
 * each key tied to at most one slot. Hint turns it into display text, and Serialize, Parse, Load
 * and Save keep it in a schema=1 file of slot.N=key lines.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace ZenraFen.Input;

public sealed class ControllerModelLabels
{
    private readonly Dictionary<int, string> slots = [];

    public ControllerModelLabels() { }

    /// <summary>One key or null per slot, from slot 0 on.</summary>
    public ControllerModelLabels(string?[] keys)
    {
        for (var slot = 0; slot < keys.Length; slot++) Set(slot, keys[slot]);
    }

    public string? Key(int slot) => slots.GetValueOrDefault(slot);

    public void Set(int slot, string? key)
    {
        // Both checks run before any change, so a rejected call leaves the map untouched.
        if (slot is < 0 or > 3 || (key != null && !Regex.IsMatch(key, "^[a-f0-9]{64}$")))
            throw new InvalidDataException("Invalid model label.");
        slots.Remove(slot);
        if (key is null) return;
        // Giving a slot a key another slot holds moves it, and the older slot loses its entry.
        foreach (var s in slots.Where(p => p.Value == key).Select(p => p.Key).ToArray()) slots.Remove(s);
        slots[slot] = key;
    }

    public string? Hint(IEnumerable<InputDevice> devices, int slot, int? gameMask)
    {
        var controllers = devices.Where(d => d.Kind == InputKind.Controller).DistinctBy(d => d.Key).ToArray();
        var key = Key(slot);
        var exact = key is null ? null : controllers.FirstOrDefault(d => d.Key == key);
        if (exact != null) return $"likely {exact.Name}";
        var names = controllers.Select(d => d.Name).Distinct().Order(StringComparer.Ordinal).ToArray();
        if (names.Length == 0) return null;
        // The name is called likely only with a single controller and a game mask that is absent
        // or holds just this slot.
        if (names.Length == 1 && controllers.Length == 1 && (gameMask == null || gameMask == (1 << slot))) return $"likely {names[0]}";
        return "possible: " + string.Join(" / ", names.Take(3)) + (names.Length > 3 ? " / …" : "");
    }

    public string Serialize() => "schema=1\n" + string.Join("", slots.OrderBy(p => p.Key).Select(p => $"slot.{p.Key}={p.Value}\n"));

    public static ControllerModelLabels Parse(string text)
    {
        if (text.Length > 512) throw new InvalidDataException("Model labels are too large.");
        // Dropping trailing newlines keeps Serialize's final newline from leaving an empty line
        // that would fail the slot pattern.
        var lines = text.Replace("\r\n", "\n").TrimEnd('\n').Split('\n');
        if (lines[0] != "schema=1") throw new InvalidDataException("Unsupported model labels.");
        var labels = new ControllerModelLabels();
        var seenSlots = new HashSet<int>();
        var seenKeys = new HashSet<string>();
        foreach (var line in lines.Skip(1))
        {
            var match = Regex.Match(line, "^slot\\.([0-3])=([a-f0-9]{64})$");
            if (!match.Success) throw new InvalidDataException("Invalid model label.");
            var slot = match.Groups[1].Value[0] - '0';
            var key = match.Groups[2].Value;
            // Rejected here because Set would otherwise quietly drop the earlier entry.
            if (!seenSlots.Add(slot) || !seenKeys.Add(key)) throw new InvalidDataException("Duplicate model label.");
            labels.Set(slot, key);
        }
        return labels;
    }

    public static ControllerModelLabels Load(string path)
    {
        try
        {
            // Missing, oversized or unreadable files give empty labels, but malformed content
            // still throws from Parse.
            return File.Exists(path) && new FileInfo(path).Length <= 512 ? Parse(File.ReadAllText(path)) : new ControllerModelLabels();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new ControllerModelLabels();
        }
    }

    public void Save(string path)
    {
        var text = Serialize();
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // Writes to a unique temp name, then moves it over the target. The finally block removes
        // the temp file if the move never happened.
        var next = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllText(next, text, new UTF8Encoding(false)); File.Move(next, path, true); }
        finally { if (File.Exists(next)) File.Delete(next); }
    }
}
