/*
 * Keeps three small settings files in a chosen folder and interprets a one-line slot report.
 * NativeKeyboardSettings and NativeInputRoute each parse strict key=value text and validate it.
 * They save by writing a uniquely named temporary file, moving it over the target and reading the
 * result back to confirm it. Before a file is read or written, the folder and every existing
 * parent must not be reparse points and the target must be a regular file, and every save or
 * delete first refuses while Installer.Running() is true. NativeInputRoute ties its route file to
 * a saved assignment snapshot by hash, and NativePadSample turns a fresh status line from the
 * running process into slot masks and a message.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;

namespace ZenraFen;

/// <summary>One native key or mouse button name.</summary>
public readonly record struct NativeKeyBinding(string Name);

/// <summary>User-editable native keyboard bindings.</summary>
public sealed class NativeKeyboardSettings
{
    public const string FileName = "native-keyboard.ini";
    /// <summary>
    /// A new dictionary is built on each access, so callers cannot alter the defaults; its keys
    /// define the only accepted actions, and their order fixes the line order of Serialize.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Defaults => new Dictionary<string, string>
    {
        ["W"] = "W", ["S"] = "S", ["A"] = "A", ["D"] = "D",
        ["Jump"] = "SpaceBar", ["Attack"] = "LeftMouseButton",
        ["Strong"] = "RightMouseButton"
    };
    public IReadOnlyDictionary<string, string> Values { get; }
    /// <summary>
    /// The values are copied and validated at once, so an invalid set throws here and no invalid
    /// instance exists.
    /// </summary>
    public NativeKeyboardSettings(IEnumerable<KeyValuePair<string, string>> values)
    { Values = new Dictionary<string, string>(values); Validate(); }
    /// <summary>
    /// One shown binding for a draft; the full set is validated when it is saved.
    /// </summary>
    public NativeKeyboardSettings(string control, string key)
    { Values = new Dictionary<string, string> { [control] = key }; }
    /// <summary>
    /// Maps a pressed key's name to its native name, Space to SpaceBar; only the native keys of the
    /// defaults and B, I, N, V are accepted.
    /// </summary>
    public static bool TryFromKey(Enum key, out NativeKeyBinding binding)
        => TryNative(key.ToString() == "Space" ? "SpaceBar" : key.ToString(), out binding);
    /// <summary>
    /// Left and Right become LeftMouseButton and RightMouseButton; other buttons are refused.
    /// </summary>
    public static bool TryFromMouseButton(Enum button, out NativeKeyBinding binding)
        => TryNative(button.ToString() + "MouseButton", out binding);
    static bool TryNative(string name, out NativeKeyBinding binding)
    {
        binding = new(name);
        return Defaults.Values.Contains(name) || name is "B" or "I" or "N" or "V";
    }
    /// <summary>
    /// True only when control is a known action and key is that action's own default or one of the
    /// four spare keys; for example Jump may be SpaceBar or N, but not W.
    /// </summary>
    public static bool Supported(string control, string key)
        => Defaults.TryGetValue(control, out var fixedKey) && (key == fixedKey || key is "B" or "I" or "N" or "V");
    public void Validate()
    {
        // The key set must match Defaults exactly, so a missing or extra action fails, as does any
        // value Supported rejects.
        if (!Values.Keys.ToHashSet().SetEquals(Defaults.Keys) || Values.Any(v => !Supported(v.Key, v.Value)))
            throw new InvalidDataException("Use each action's native default or B, I, N, V. Other native keys are reserved.");
        // W=B with A=B passes the checks above but fails here, because two actions share one key.
        if (Values.Values.Distinct().Count() != Values.Count)
            throw new InvalidDataException("Choose a different key for each keyboard action.");
    }
    public string Serialize()
        => "schema=1\n" + string.Join('\n', Defaults.Keys.Select(k => $"{k}={Values[k]}")) + "\n";
    public static NativeKeyboardSettings Parse(string text)
    {
        // The size is capped at 512 UTF-8 bytes before any splitting.
        if (Encoding.UTF8.GetByteCount(text) > 512) throw new InvalidDataException("Keyboard settings exceed the supported format.");
        var values = new Dictionary<string, string>();
        foreach (var raw in text.Split('\n'))
        {
            // Trim drops a trailing CR, so CRLF text parses the same as LF text.
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            // The split is on every '=', so a value containing '=' gives more than two parts and
            // is rejected; a repeated key fails TryAdd.
            var pair = line.Split('=');
            if (pair.Length != 2 || !values.TryAdd(pair[0], pair[1]))
                throw new InvalidDataException("Malformed or duplicated keyboard setting.");
        }
        // schema is removed before construction, so Validate sees only action keys; a missing
        // schema or any value other than 1 fails.
        if (!values.Remove("schema", out var schema) || schema != "1")
            throw new InvalidDataException("Unsupported keyboard settings schema.");
        return new(values);
    }
    static string PathFor(string folder)
    {
        // Every existing directory from the folder up to its root is checked, so a linked parent
        // is refused as well as the folder itself.
        folder = Path.GetFullPath(folder);
        for (var directory = new DirectoryInfo(folder); directory is not null; directory = directory.Parent)
            if (directory.Exists && directory.Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new InvalidDataException("Linked settings directory is not supported.");
        var path = Path.Combine(folder, FileName);
        // && binds tighter than ||: a directory at the path always fails, a file fails only when
        // it is a reparse point, and an absent file passes.
        if (Directory.Exists(path) || File.Exists(path) && new FileInfo(path).Attributes.HasFlag(FileAttributes.ReparsePoint))
            throw new InvalidDataException("Keyboard settings require a regular file.");
        return path;
    }
    static NativeKeyboardSettings ReadFile(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length > 512) throw new InvalidDataException("Keyboard settings exceed the supported format.");
        // The strict decoder throws on invalid bytes, which is turned into InvalidDataException
        // below; byte-order marks are not detected.
        using var reader = new StreamReader(stream, new UTF8Encoding(false, true), false);
        try { return Parse(reader.ReadToEnd()); }
        catch (DecoderFallbackException error) { throw new InvalidDataException("Keyboard settings must be UTF-8 text.", error); }
    }
    public static NativeKeyboardSettings Read(string folder)
    {
        var path = PathFor(folder);
        // A missing file yields the defaults, but an existing bad file throws rather than falling
        // back.
        return File.Exists(path) ? ReadFile(path) : new(Defaults);
    }
    public static void Save(string folder, NativeKeyboardSettings settings)
    {
        // Installer.Running() is checked here and again just before the move below.
        if (Installer.Running()) throw new IOException("Close Visions of Mana before applying keyboard controls.");
        settings.Validate();
        var path = PathFor(folder);
        // An existing file must still read and parse, so a corrupt or oversized file is not
        // replaced.
        if (File.Exists(path)) ReadFile(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The GUID suffix and FileMode.CreateNew give a fresh temporary name; CreateNew fails
        // rather than reuse an existing file.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".writing";
        try
        {
            using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                file.Write(new UTF8Encoding(false).GetBytes(settings.Serialize()));
                // Flush(true) pushes the bytes to disk before the move makes them visible under
                // the real name.
                file.Flush(true);
            }
            if (Installer.Running()) throw new IOException("Visions of Mana started; keyboard controls were not applied.");
            // The move overwrites the target; afterwards the temporary name no longer exists, so
            // the finally block deletes only a file left by a failure.
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
        // Rereading through Read applies the same path and parse checks as any later load.
        if (Read(folder).Serialize() != settings.Serialize())
            throw new IOException("Applied keyboard controls did not verify.");
    }
}

/// <summary>
/// Names the native slots the two players use: Primary is always 0, Secondary is 1 to 3, and
/// AssignmentSha256 ties the route to the saved assignment snapshot. The != checks below use record
/// equality over all four members.
/// </summary>
public sealed record NativeInputRoute(string Mode, int Primary, int Secondary, string AssignmentSha256)
{
    public const string FileName = "native-input.ini";
    public const string SnapshotName = "native-input-assignment.ini";
    const string PhysicalName = "physical-pads.ini";
    /// <summary>
    /// The route on disk must equal expected and be in controllers mode, so models are stored only
    /// for an applied two-controller route.
    /// </summary>
    public static void SetPhysicalModels(string folder, NativeInputRoute expected, uint primary, uint secondary)
    {
        if (Installer.Running()) throw new IOException("Close Visions of Mana before binding controllers.");
        if (expected.Mode != "controllers" || Read(folder) != expected)
            throw new InvalidDataException("Apply the two-controller profile first, then reopen Change devices.");
        if (primary == 0 || secondary == 0 || primary == secondary)
            throw new InvalidDataException("Choose two different controller models.");
        var path = PathFor(folder, PhysicalName);
        // An existing binding is parsed first, so a malformed one throws instead of being
        // overwritten.
        ReadPhysicalFile(path);
        // X8 writes eight uppercase hex digits, so 255 becomes 000000FF, the form ReadPhysicalFile
        // requires.
        var expectedText = $"schema=1\nassignment={expected.AssignmentSha256}\nprimary={primary:X8}\nsecondary={secondary:X8}\n";
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".writing";
        try
        {
            using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            { file.Write(Encoding.ASCII.GetBytes(expectedText)); file.Flush(true); }
            // The route is read again after the temporary file is written, so a route changed in
            // between stops the move.
            if (Read(folder) != expected) throw new IOException("The device profile changed while binding controllers.");
            File.Move(temporary, path, true);
            // The stored text must match the written text exactly.
            if (ReadBounded(path, 256) != expectedText)
                throw new IOException("The physical controller binding could not be verified.");
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    /// <summary>
    /// An absent file does nothing, and a malformed one throws and stays in place.
    /// </summary>
    public static void UseConfiguredSlots(string folder)
    {
        if (Installer.Running()) throw new IOException("Close Visions of Mana before changing controller binding.");
        var path = PathFor(folder, PhysicalName);
        if (ReadPhysicalFile(path) is not null)
            File.Delete(path);
    }
    public static (string Assignment, uint TouchModel, uint PadModel)? ReadPhysicalModels(string folder)
        => ReadPhysicalFile(PathFor(folder, PhysicalName));
    static (string, uint, uint)? ReadPhysicalFile(string path)
    {
        if (!File.Exists(path)) return null;
        var text = ReadBounded(path, 256);
        // \A and \z anchor the whole text, so extra lines, CR characters or lowercase hex fail.
        var match = Regex.Match(text, @"\Aschema=1\nassignment=([A-F0-9]{64})\nprimary=([A-F0-9]{8})\nsecondary=([A-F0-9]{8})\n\z");
        if (!match.Success) throw new InvalidDataException("The existing controller binding could not be read.");
        return (match.Groups[1].Value, Convert.ToUInt32(match.Groups[2].Value, 16), Convert.ToUInt32(match.Groups[3].Value, 16));
    }
    /// <summary>
    /// Three-player layouts are refused, player 2 may not be on slot 0, and with two controllers
    /// player 1 must be on slot 0.
    /// </summary>
    public static NativeInputRoute FromAssignment(InputAssignment value)
    {
        value.Validate();
        if (value.ThirdPlayer) throw new InvalidDataException("Save three-player device assignments as a plan. Choose a two-player layout to apply for this build.");
        if (value.Player2Slot == 0 || value.TwoControllers && value.Player1Slot != 0)
            throw new InvalidDataException("This two-player build requires player 1 on native slot 0 and player 2 on slot 1, 2 or 3.");
        // Convert.ToHexString gives 64 uppercase hex digits, the form Parse and ReadPhysicalFile
        // accept.
        return new(value.Mode, 0, value.Player2Slot,
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value.Serialize()))));
    }
    public string Serialize()
        => $"schema=1\nmode={Mode}\nprimary={Primary}\nsecondary={Secondary}\nassignment={AssignmentSha256}\n";
    public static NativeInputRoute Parse(string text)
    {
        if (Encoding.UTF8.GetByteCount(text) > 512) throw new InvalidDataException("Native input profile is too large.");
        var values = new Dictionary<string, string>();
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            var pair = line.Split('=');
            if (pair.Length != 2 || !values.TryAdd(pair[0], pair[1]))
                throw new InvalidDataException("Malformed native input profile.");
        }
        // Exactly these five keys must be present; primary must be the literal 0 and secondary a
        // single digit 1 to 3, so secondary=01 or 4 fails.
        if (!values.Keys.ToHashSet().SetEquals(["schema", "mode", "primary", "secondary", "assignment"]) ||
            values["schema"] != "1" || values["mode"] is not ("keyboard_controller" or "controllers") ||
            values["primary"] != "0" || !Regex.IsMatch(values["secondary"], "^[1-3]$") ||
            !Regex.IsMatch(values["assignment"], "^[A-F0-9]{64}$"))
            throw new InvalidDataException("Unsupported native input profile.");
        return new(values["mode"], 0, int.Parse(values["secondary"]), values["assignment"]);
    }
    static string PathFor(string folder, string leaf)
    {
        folder = Path.GetFullPath(folder);
        // As for the keyboard file, each existing ancestor is checked for a reparse point.
        for (var directory = new DirectoryInfo(folder); directory is not null; directory = directory.Parent)
            if (directory.Exists && directory.Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new InvalidDataException("Linked profile directory is not supported.");
        var path = Path.Combine(folder, leaf);
        if (Directory.Exists(path)) throw new InvalidDataException("A profile path must be a regular file.");
        if (File.Exists(path) && new FileInfo(path).Attributes.HasFlag(FileAttributes.ReparsePoint))
            throw new InvalidDataException("Linked profile is not supported.");
        return path;
    }
    static string ReadBounded(string path, int maximum)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The length is capped before decoding; the strict UTF8Encoding throws
        // DecoderFallbackException on invalid bytes, which this method does not translate.
        if (stream.Length > maximum) throw new InvalidDataException("Profile exceeds its bounded format.");
        using var reader = new StreamReader(stream, new UTF8Encoding(false, true));
        return reader.ReadToEnd();
    }
    public static NativeInputRoute? Read(string folder)
    {
        var path = PathFor(folder, FileName);
        // No route file means no route is applied; a route file without a snapshot throws when the
        // snapshot is opened.
        if (!File.Exists(path)) return null;
        var route = Parse(ReadBounded(path, 512));
        var snapshotPath = PathFor(folder, SnapshotName);
        var assignment = InputAssignment.Parse(ReadBounded(snapshotPath, 1024));
        // Both the snapshot file's hash and a route rebuilt from the parsed snapshot must match
        // the stored route, so editing either file alone makes Read throw.
        if (Installer.Hash(snapshotPath) != route.AssignmentSha256 ||
            FromAssignment(assignment) != route)
            throw new InvalidDataException("The native input profile no longer matches the applied device snapshot. Apply the devices again with the game closed.");
        return route;
    }
    public static NativeInputRoute Save(string folder, InputAssignment assignment)
    {
        if (Installer.Running()) throw new IOException("Close Visions of Mana before applying native devices.");
        // FromAssignment runs before any write, so a rejected assignment leaves every file
        // untouched.
        var route = FromAssignment(assignment);
        var path = PathFor(folder, FileName);
        // An existing route file must parse before it is replaced.
        if (File.Exists(path)) Parse(ReadBounded(path, 512));
        // Both assignment copies are written before the route, so the verifying Read below hashes
        // the new snapshot.
        assignment.Save(PathFor(folder, "input.ini"));
        assignment.Save(PathFor(folder, SnapshotName));
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".writing";
        try
        {
            using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                file.Write(new UTF8Encoding(false).GetBytes(route.Serialize()));
                file.Flush(true);
            }
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
        if (Read(folder) != route) throw new IOException("Saved native device route did not verify.");
        return route;
    }
}

/// <summary>
/// Presence-only observation of the game-side XInput slots.
/// </summary>
public sealed record NativePadSample(int ProcessId, ulong ProcessCreation, ulong Sequence,
    long UtcMilliseconds, int ConnectedMask, int StartsMask, bool GameFocused)
{
    /// <summary>
    /// Accepted only for the exact current process. Fields are separated by one
    /// space, all integers are invariant base-10 ASCII and the text ends with one LF.
    /// </summary>
    public static NativePadSample? Parse(string text, ProcessImageObservation expected,
        long nowMilliseconds)
    {
        // Any failed check returns null rather than throwing. The start time must be UTC and not
        // before the file-time epoch, because ToFileTimeUtc below throws for earlier dates.
        if (text.Length > 256 || !text.EndsWith('\n') || expected.ProcessId <= 0 ||
            expected.StartedUtc.Kind != DateTimeKind.Utc || expected.StartedUtc < DateTime.FromFileTimeUtc(0))
            return null;
        // After the final LF is dropped, the fields are: version 1, process id, creation high and
        // low halves, sequence, UTC milliseconds, connected mask, Start mask, focus flag. A
        // doubled space gives an empty field, which fails to parse.
        var fields = text[..^1].Split(' ');
        // NumberStyles.None rejects signs, spaces and separators. The timestamp must be positive,
        // not after nowMilliseconds and at most 1500 ms old: with now at 10000, 8600 passes and
        // 8400 fails. Every Start bit must also be a connected bit.
        if (fields.Length != 9 || fields[0] != "1" || fields[8] is not ("0" or "1") ||
            !int.TryParse(fields[1], NumberStyles.None, CultureInfo.InvariantCulture, out var pid) || pid != expected.ProcessId ||
            !uint.TryParse(fields[2], NumberStyles.None, CultureInfo.InvariantCulture, out var creationHigh) ||
            !uint.TryParse(fields[3], NumberStyles.None, CultureInfo.InvariantCulture, out var creationLow) ||
            !ulong.TryParse(fields[4], NumberStyles.None, CultureInfo.InvariantCulture, out var sequence) || sequence == 0 ||
            !long.TryParse(fields[5], NumberStyles.None, CultureInfo.InvariantCulture, out var utc) ||
            utc <= 0 || utc > nowMilliseconds || nowMilliseconds - utc > 1500 ||
            !int.TryParse(fields[6], NumberStyles.None, CultureInfo.InvariantCulture, out var connected) || connected is < 0 or > 15 ||
            !int.TryParse(fields[7], NumberStyles.None, CultureInfo.InvariantCulture, out var starts) || starts is < 0 or > 15 ||
            (starts & ~connected) != 0)
            return null;
        // The halves form the creation file time: high 1 and low 5 give 4294967301. It must be
        // nonzero and equal the expected start time exactly.
        var creation = ((ulong)creationHigh << 32) | creationLow;
        return creation != 0 && creation == (ulong)expected.StartedUtc.ToFileTimeUtc()
            ? new(pid, creation, sequence, utc, connected, starts, fields[8] == "1")
            : null;
    }
    public string Message => "Game-side controller slots: " +
        Slots(ConnectedMask) + " · Start held: " + Slots(StartsMask) +
        "\nFresh Visions XInput reader · " + (GameFocused ? "game focused" : "game not focused") +
        ". Joined character roles are shown on Play.";
    /// <summary>
    /// Lists the set bit indexes among 0 to 3: mask 5 gives 0, 2 and mask 0 gives none.
    /// </summary>
    static string Slots(int mask) => mask == 0 ? "none" : string.Join(", ", Enumerable.Range(0, 4).Where(i => (mask & (1 << i)) != 0));
}
