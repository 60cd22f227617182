/*
 * Rewrites the game's startup display INI text so that two required sections hold a fixed set of
 * graphics and window values, then writes that text over the file on disk. Prepare is a pure text
 * transform: it leaves unrelated lines verbatim and forces each listed key to its policy value. In
 * recording mode, any value of 1280 becomes 1920 and any value of 720 becomes 1080. Apply checks
 * that the game is closed, checks the path for links and size, and backs up the original. It then
 * replaces the file through a temporary file and leaves a JSON receipt in the backup session
 * folder.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZenraFen;

public static class StartupPolicy
{
    public const int Width = 1_280;
    public const int Height = 720;
    public const int RecordingWidth = 1_920;
    public const int RecordingHeight = 1_080;
    public const string Summary = "Medium · windowed · small native window (target 1280 × 720)";
    public const string RecordingSummary = "Medium · windowed · recording target 1920 × 1080; verify native pixels before capture";
    public static string NativePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VisionsofMana", "Saved", "Config", "WindowsNoEditor", "GameUserSettings.ini");

    /// <summary>
    /// Section and key names match case-insensitively. Values are stored in their small-window
    /// form, and Value maps them for recording.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> Required = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ScalabilityGroups"] = new(StringComparer.OrdinalIgnoreCase)
        {
            ["sg.ViewDistanceQuality"] = "1", ["sg.AntiAliasingQuality"] = "1", ["sg.ShadowQuality"] = "2",
            ["sg.PostProcessQuality"] = "1", ["sg.TextureQuality"] = "1", ["sg.EffectsQuality"] = "1",
            ["sg.FoliageQuality"] = "1", ["sg.ShadingQuality"] = "1"
        },
        ["/Script/Engine.GameUserSettings"] = new(StringComparer.OrdinalIgnoreCase)
        {
            ["ResolutionSizeX"] = "1280", ["ResolutionSizeY"] = "720", ["LastUserConfirmedResolutionSizeX"] = "1280",
            ["LastUserConfirmedResolutionSizeY"] = "720", ["FullscreenMode"] = "2", ["LastConfirmedFullscreenMode"] = "2",
            ["PreferredFullscreenMode"] = "2", ["Version"] = "5"
        }
    };

    /// <summary>
    /// Each listed key keeps its position, and listed keys a section lacks go at the end of that
    /// section. Listed sections that are absent go at the end of the text.
    /// </summary>
    public static string Prepare(string text, bool recording = false)
    {
        // Line-ending and trailing-newline differences alone don't count as a change: "a=1\n" and
        // "a=1\r\n" compare equal, so the caller gets its own text back.
        static string CompareText(string value) => value.Replace("\r\n", "\n").TrimEnd('\r', '\n');
        // Text over 64 KiB in UTF-8, or text containing a NUL character, is refused instead of
        // being rewritten.
        if (Encoding.UTF8.GetByteCount(text) > 64 * 1024 || text.Contains('\0')) throw new InvalidDataException("Native display configuration needs manual review.");
        var output = new List<string>();
        // present records the listed sections already met, so a second header for one can be
        // caught; seenKeys is cleared at each header and only tracks the current section.
        var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var section = "";
        // Example: with recording, "1280" becomes "1920" and "720" becomes "1080", while "2" or
        // "5" pass through unchanged.
        static string Value(string value, bool recording) => recording
            ? value == "1280" ? "1920" : value == "720" ? "1080" : value
            : value;
        // Runs at every header and once at the end, so the missing keys land after the last line
        // of the section being closed.
        void FinishSection()
        {
            if (!Required.TryGetValue(section, out var settings)) return;
            foreach (var item in settings) if (!seenKeys.Contains(item.Key)) output.Add($"{item.Key}={Value(item.Value, recording)}");
        }
        // For empty input, Split yields one empty line, which the TrimStart on the joined result
        // later drops.
        var lines = text.Replace("\r\n", "\n").TrimEnd('\n').Split('\n');
        for (var index = 0; index < lines.Length; index++)
        {
            var line = lines[index]; var trimmed = line.Trim();
            if (trimmed.StartsWith('[') && trimmed.EndsWith(']'))
            {
                FinishSection();
                // The name between the brackets is not trimmed, so "[ ScalabilityGroups ]" matches
                // no listed section and passes through unchanged.
                section = trimmed[1..^1];
                seenKeys.Clear();
                // Only listed sections must be unique; other sections may repeat freely.
                if (Required.ContainsKey(section) && !present.Add(section)) throw new InvalidDataException("Duplicate native graphics section needs manual review.");
                output.Add(line);
                continue;
            }
            var divider = trimmed.IndexOf('=');
            // Lines with no '=', lines starting with '=', lines outside listed sections and lines
            // with unlisted keys are copied as they are.
            if (divider <= 0 || !Required.TryGetValue(section, out var keys) || !keys.TryGetValue(trimmed[..divider].Trim(), out var value)) { output.Add(line); continue; }
            var key = trimmed[..divider].Trim();
            if (!seenKeys.Add(key)) throw new InvalidDataException("Duplicate native graphics setting needs manual review.");
            // The rewritten line drops the original spacing: "  ResolutionSizeX = 1920" becomes
            // "ResolutionSizeX=1280" when not recording.
            output.Add($"{key}={Value(value, recording)}");
        }
        FinishSection();
        foreach (var group in Required) if (!present.Contains(group.Key)) { output.Add($"[{group.Key}]"); foreach (var item in group.Value) output.Add($"{item.Key}={Value(item.Value, recording)}"); }
        // The output always uses CRLF endings and ends with exactly one CRLF.
        var result = string.Join("\r\n", output).TrimStart('\r', '\n') + "\r\n";
        return CompareText(text) == CompareText(result) ? text : result;
    }

    /// <summary>
    /// Returns whether the file changed, the hash after the call, and the backup session folder,
    /// which is null when nothing was written.
    /// </summary>
    public static StartupPolicyResult Apply(string path, string backupRoot, bool recording = false)
    {
        if (Installer.Running()) throw new IOException("Close Visions of Mana before changing its startup display settings.");
        path = Path.GetFullPath(path);
        // Walks from the file up through each parent directory to the root; any existing entry
        // that is a reparse point stops the run.
        for (FileSystemInfo? source = new FileInfo(path); source is not null; source = (source as FileInfo)?.Directory ?? ((DirectoryInfo)source).Parent)
            if (source.Exists && source.Attributes.HasFlag(FileAttributes.ReparsePoint)) throw new IOException("Linked native configuration needs manual review.");
        if (File.Exists(path) && new FileInfo(path).Length > 64 * 1024) throw new InvalidDataException("Native configuration is too large.");
        // A missing file is treated as empty text, so Prepare builds both sections from scratch.
        var existing = File.Exists(path) ? File.ReadAllText(path) : "";
        var expected = Prepare(existing, recording);
        if (existing == expected) return new(false, Installer.Hash(path), null);
        // A UTC timestamp plus six GUID hex characters keeps two runs in the same millisecond in
        // separate folders.
        var session = Path.Combine(backupRoot, DateTime.UtcNow.ToString("yyyyMMddTHHmmssfff") + "-" + Guid.NewGuid().ToString("N")[..6]);
        Directory.CreateDirectory(session);
        // The hash is taken before Installer.Transfer, so the next check can compare against it.
        var original = File.Exists(path) ? Installer.Hash(path) : null;
        if (original is not null) Installer.Transfer(path, Path.Combine(session, Path.GetFileName(path)));
        // If the game started, or the file appeared, vanished or changed hash, the run stops
        // before writing; the session folder stays behind.
        if (Installer.Running() || (original is null ? File.Exists(path) : !File.Exists(path) || Installer.Hash(path) != original)) throw new IOException("The game or native configuration changed during preparation.");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The temporary file sits beside the target, and FileMode.CreateNew fails rather than
        // overwrite a file that already has that name.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // Writes UTF-8 without a BOM, flushes to disk, then moves the file over the target. The
        // finally block deletes the temporary file if the move did not happen.
        try { using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { output.Write(new UTF8Encoding(false).GetBytes(expected)); output.Flush(true); } File.Move(temporary, path, true); } finally { if (File.Exists(temporary)) File.Delete(temporary); }
        var after = Installer.Hash(path);
        // Before is null when no original file existed; InGameVerified is always written as false
        // here.
        File.WriteAllText(Path.Combine(session, "policy-receipt.json"), JsonSerializer.Serialize(new { Game = GameDefinition.Title, Policy = recording ? RecordingSummary : Summary, Before = original, After = after, InGameVerified = false }));
        return new(true, after, session);
    }
}
