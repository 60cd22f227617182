/*
 * The planned player devices of the Devices page, saved as input.ini in the data folder and, when
 * applied, as the snapshot that the native route hashes. Slots are system XInput indices 0 to 3;
 * SteamMask marks slots reserved for a controller that Steam Input exposes only inside the game.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace ZenraFen;

public sealed record InputAssignment(bool TwoControllers, int Player1Slot, int Player2Slot, int SteamMask,
    bool ThirdPlayer, int Player3Slot)
{
    /// <summary>The plan used before any input.ini is saved: keyboard + mouse and player 2 on slot 1.</summary>
    public static readonly InputAssignment Default = new(false, 0, 1, 0, false, 2);

    public string Mode => TwoControllers ? "controllers" : "keyboard_controller";

    /// <summary>The controller slots in use: player 1's only with two controllers, player 3's only with a third player.</summary>
    private int[] UsedSlots =>
        [.. (TwoControllers ? [Player1Slot] : Array.Empty<int>()), Player2Slot, .. (ThirdPlayer ? [Player3Slot] : Array.Empty<int>())];

    /// <summary>Every slot is 0 to 3, the mask uses only those four bits, and no two players share a slot.</summary>
    public void Validate()
    {
        if (new[] { Player1Slot, Player2Slot, Player3Slot }.Any(slot => slot is < 0 or > 3) || SteamMask is < 0 or > 15)
            throw new InvalidDataException("Device slots must be 0 to 3.");
        if (UsedSlots.Distinct().Count() != UsedSlots.Length)
            throw new InvalidDataException("Each player needs a different controller slot.");
    }

    public string Serialize() =>
        $"schema=1\nmode={Mode}\nplayer1={Player1Slot}\nplayer2={Player2Slot}\nthird={(ThirdPlayer ? 1 : 0)}\nplayer3={Player3Slot}\nsteam={SteamMask}\n";

    /// <summary>Exactly the keys Serialize writes, each once, with single-digit values that Validate accepts.</summary>
    public static InputAssignment Parse(string text)
    {
        var values = new Dictionary<string, string>();
        foreach (var line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var pair = line.Trim().Split('=');
            if (pair.Length != 2 || !values.TryAdd(pair[0], pair[1]))
                throw new InvalidDataException("Malformed device plan.");
        }
        if (!values.Keys.ToHashSet().SetEquals(["schema", "mode", "player1", "player2", "third", "player3", "steam"]) ||
            values["schema"] != "1" || values["mode"] is not ("keyboard_controller" or "controllers") ||
            values["third"] is not ("0" or "1") ||
            new[] { "player1", "player2", "player3" }.Any(key => !Regex.IsMatch(values[key], "^[0-3]$")) ||
            !Regex.IsMatch(values["steam"], "^(?:[0-9]|1[0-5])$"))
            throw new InvalidDataException("Unsupported device plan.");
        var result = new InputAssignment(values["mode"] == "controllers", int.Parse(values["player1"]), int.Parse(values["player2"]),
            int.Parse(values["steam"]), values["third"] == "1", int.Parse(values["player3"]));
        result.Validate();
        return result;
    }

    public void Save(string path)
    {
        Validate();
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".writing";
        try
        {
            using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                file.Write(new UTF8Encoding(false).GetBytes(Serialize()));
                file.Flush(true);
            }
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>A missing plan gives Default; a present one must parse.</summary>
    public static InputAssignment Load(string path)
    {
        if (!File.Exists(path)) return Default;
        if (new FileInfo(path).Length > 1024) throw new InvalidDataException("Device plan exceeds its bounded format.");
        return Parse(File.ReadAllText(path));
    }

    /// <summary>
    /// Moves each player whose slot is neither connected nor reserved in SteamMask to the lowest
    /// connected slot no other player uses. The plan is left alone while the game runs, a dropdown
    /// is open or the user has unsaved edits, and a player stays put when no free slot is connected.
    /// Player 1 keeps slot 0 with two controllers and no other player is moved onto slot 0, the
    /// route that NativeInputRoute.FromAssignment accepts.
    /// </summary>
    public InputAssignment Refresh(int connectedMask, bool gameRunning, bool dropDownOpen, bool edited)
    {
        if (gameRunning || dropDownOpen || edited) return this;
        var result = this;
        int Replace(int slot, params int[] others)
        {
            if (((connectedMask | SteamMask) & 1 << slot) != 0) return slot;
            var free = Enumerable.Range(0, 4).Where(s => (connectedMask & 1 << s) != 0 && !others.Contains(s)).ToArray();
            return free.Length == 0 ? slot : free[0];
        }
        if (TwoControllers && Player1Slot != 0) result = result with { Player1Slot = Replace(result.Player1Slot, result.Player2Slot, ThirdPlayer ? result.Player3Slot : -1) };
        result = result with { Player2Slot = Replace(result.Player2Slot, 0, TwoControllers ? result.Player1Slot : -1, ThirdPlayer ? result.Player3Slot : -1) };
        if (ThirdPlayer) result = result with { Player3Slot = Replace(result.Player3Slot, 0, TwoControllers ? result.Player1Slot : -1, result.Player2Slot) };
        return result;
    }
}
