/*
 * Stores an on/off input-recovery flag in a small settings file and turns a recovery companion's
 * phase into user-facing text. Exactly two file contents are accepted, anything else throws, and a
 * missing file means off. Saving goes through a uniquely named temporary file that is flushed and
 * moved over the target. ReadLog reads only the tail of a log written since the process started
 * and hands it to Parse.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace ZenraFen;

/// <summary>Optional bounded retry for the imported Lua character-switch reader. It can
/// rediscover current interface offsets from fresh native AOB points while verifying the same
/// activated process and player file, but the default experiences remain disabled.</summary>
public static class NativeRecoverySettings
{
    public const string FileName = "native-recovery.ini";

    /// <summary>
    /// Matching is exact, line endings included: "schema=1\r\nenabled=1\r\n" or a trailing space
    /// throws.
    /// </summary>
    public static bool Parse(string text) => text switch
    {
        "schema=1\nenabled=0\n" => false,
        "schema=1\nenabled=1\n" => true,
        _ => throw new InvalidDataException("Unsupported input recovery settings. The file was preserved.")
    };

    public static bool Read(string directory)
    {
        var path = Path.Combine(directory, FileName);
        // A missing file returns false without parsing; a present but unrecognized file throws
        // from Parse.
        return File.Exists(path) && Parse(File.ReadAllText(path));
    }

    public static void Save(string directory, bool enabled)
    {
        if (Installer.Running()) throw new InvalidOperationException(
            "Close Visions of Mana before applying input recovery.");
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, FileName);
        // The random suffix keeps concurrent saves apart, and CreateNew fails rather than reuse an
        // existing file.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(Encoding.UTF8.GetBytes("schema=1\nenabled="
                    + (enabled ? "1" : "0") + "\n"));
                // Flushing to disk before the move keeps a half-written file from replacing the
                // settings.
                stream.Flush(true);
            }
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}

/// <summary>Output-only status from the bounded recovery companion. Native advertising remains
/// separate and never becomes authorized hooking unless automation was selected at launch.</summary>
public sealed partial record NativeInputRecovery(string Phase, int Attempts, int Successes)
{
    /// <summary>
    /// Any unrecognized phase falls through to the stopped message.
    /// </summary>
    public string Message => Phase switch
    {
        // The pre-Lua native reader remains available even when this optional retry companion is
        // not running. Do not describe missing recovery diagnostics as an input failure.
        "off" => "Input recovery is off.",
        "ready" => "Optional input recovery is ready · up to 3 attempts for the Lua character-switch reader.",
        // Releasing before a switch is part of the contract. Do not tell claimed players to wait
        // forever: recovery closes at the bounded review point for the roles shown in the UI.
        "recovering" => $"Input recovery {Attempts}/3 · release controls; checking the same roles, route and native mappings.",
        "recovered" => $"Input reader recovered · attempt {Attempts}/3 · {Successes} completed. Release before switching again.",
        // It closes by a bounded code-level timeout when registration is quiet or never leaves its
        // grace period; process exit is only the operating-system fallback after that timeout.
        _ => "Input reader stopped · recovery could not verify a safe restart. Use F8 to leave or close the game normally."
    };

    public static NativeInputRecovery? ReadLog(string path, int pid, DateTime startedUtc)
        => SessionLog.Tail(path, startedUtc) is { } text ? Parse(text, pid, startedUtc, null) : null;
}
