/*
 * Exact controller bindings for the next co-op game: the system XInput slot of each chosen live
 * controller, kept as co-device-bindings.ini in the data folder.
 */
using System.Text.RegularExpressions;

namespace ZenraFen;

/// <summary>Player 1 and Player 2 system XInput slots, 0 to 3 and different.</summary>
public sealed record CoDeviceBindings(int First, int Second)
{
    /// <summary>
    /// A device without an observed slot arrives as -1 and is refused like any slot outside 0 to 3.
    /// </summary>
    public static CoDeviceBindings From(int first, int second)
    {
        if (first is < 0 or > 3) throw new ArgumentOutOfRangeException(nameof(first), "Player 1's device has no current XInput slot.");
        if (second is < 0 or > 3) throw new ArgumentOutOfRangeException(nameof(second), "Player 2's device has no current XInput slot.");
        if (first == second) throw new InvalidDataException("Both devices report the same XInput slot.");
        return new(first, second);
    }
}

public static class CoDeviceBindingSettings
{
    public const string FileName = "co-device-bindings.ini";

    public static void Save(string folder, CoDeviceBindings bindings)
    {
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, FileName), $"schema=1\nfirst={bindings.First}\nsecond={bindings.Second}\n");
    }

    public static void Unlink(string folder) => File.Delete(Path.Combine(folder, FileName));

    /// <summary>
    /// Null when nothing is saved; a file that does not parse is reported rather than used.
    /// </summary>
    public static string? Diagnostic(string folder, int firstPlayer, int secondPlayer)
    {
        var path = Path.Combine(folder, FileName);
        if (!File.Exists(path)) return null;
        var match = Regex.Match(File.ReadAllText(path), @"\Aschema=1\nfirst=([0-3])\nsecond=([0-3])\n\z");
        return match.Success && match.Groups[1].Value != match.Groups[2].Value
            ? $"Exact bindings saved: Player {firstPlayer + 1}=XInput slot {match.Groups[1].Value}, Player {secondPlayer + 1}=XInput slot {match.Groups[2].Value}."
            : "The saved exact bindings could not be read. Bind the devices again.";
    }
}
