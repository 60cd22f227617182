/*
 * Holds three camera distances and converts them to and from a small versioned key=value text
 * file, with Validate enforcing the same ranges on read and write. Save serializes first and
 * refuses while Installer.Running reports true. It rejects linked folders and requires any
 * existing file to parse. It then writes a uniquely named temporary file, checks the game again
 * before replacing the target, and rereads the file to confirm the saved values.
 */
using System.Globalization;
namespace ZenraFen;
public sealed record NativeCameraSettings(int Warning, int Limit, int SlowZone)
{
    public const string FileName = "native-camera.ini";
    public static NativeCameraSettings Defaults => new(1000, 1400, 200);
    public void Validate()
    {
        // The defaults 1000/1400/200 pass because 200 lies between 50 and 1400 minus 1000 = 400. A
        // warning of 1000 with a limit of 1000 fails because the warning must be strictly below
        // the limit.
        if (Warning < 400 || Limit > 2400 || Warning >= Limit ||
            SlowZone < 50 || SlowZone > Limit - Warning)
            throw new InvalidDataException("Warning must be at least 400 and below the limit; limit at most 2400; braking 50 through (limit minus warning).");
    }
    public string Serialize()
    {
        Validate();
        return FormattableString.Invariant($"schema=1\nwarning={Warning}\nlimit={Limit}\nslow_zone={SlowZone}\n");
    }
    public static NativeCameraSettings Parse(string text)
    {
        // Caps the text at 256 UTF-8 bytes, the same bound ReadFile applies to the stream length.
        if (System.Text.Encoding.UTF8.GetByteCount(text) > 256) throw new InvalidDataException("Camera settings exceed the supported format.");
        var values = new Dictionary<string, string>();
        int Number(string key)
        {
            // Only one to four ASCII digits are accepted, so signs, spaces and values above 9999
            // are rejected before the range check.
            if (values[key].Length is <= 0 or > 4 || !values[key].All(character => character is >= '0' and <= '9') ||
                !int.TryParse(values[key], NumberStyles.None, CultureInfo.InvariantCulture, out var value))
                throw new InvalidDataException("Camera distances must be whole numbers.");
            return value;
        }
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            // A value containing a second '=' splits into three parts and is rejected, and a
            // failed TryAdd means the key was repeated.
            var parts = line.Split('=');
            if (parts.Length != 2 || !values.TryAdd(parts[0], parts[1])) throw new InvalidDataException("Malformed or duplicated camera setting.");
        }
        // The text must hold exactly these four keys, no more and no fewer, and schema must be 1.
        if (!values.Keys.ToHashSet().SetEquals(["schema", "warning", "limit", "slow_zone"]) || values["schema"] != "1")
            throw new InvalidDataException("Unsupported camera settings schema.");
        var settings = new NativeCameraSettings(Number("warning"), Number("limit"), Number("slow_zone"));
        settings.Validate();
        return settings;
    }
    static string PathFor(string folder)
    {
        folder = Path.GetFullPath(folder);
        // Walks from the folder up to the root and refuses if any existing ancestor is a reparse
        // point, such as a symlink or junction.
        for (var directory = new DirectoryInfo(folder); directory is not null; directory = directory.Parent)
            if (directory.Exists && directory.Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new InvalidDataException("Linked settings directory is not supported.");
        var path = Path.Combine(folder, FileName);
        if (Directory.Exists(path) || (File.Exists(path) && new FileInfo(path).Attributes.HasFlag(FileAttributes.ReparsePoint)))
            throw new InvalidDataException("Camera settings require a regular file.");
        return path;
    }
    static NativeCameraSettings ReadFile(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length > 256) throw new InvalidDataException("Camera settings exceed the supported format.");
        // The strict UTF-8 decoder throws on invalid bytes, which is rethrown as
        // InvalidDataException.
        using var reader = new StreamReader(stream, new System.Text.UTF8Encoding(false, true), false);
        try { return Parse(reader.ReadToEnd()); }
        catch (System.Text.DecoderFallbackException exception) { throw new InvalidDataException("Camera settings must be UTF-8 text.", exception); }
    }
    public static NativeCameraSettings Read(string folder)
    {
        var path = PathFor(folder);
        // A missing file is not an error and yields the defaults.
        return File.Exists(path) ? ReadFile(path) : Defaults;
    }
    public static NativeCameraSettings Save(string folder, NativeCameraSettings settings)
    {
        if (Installer.Running()) throw new IOException("Close Visions of Mana before applying camera settings.");
        var content = settings.Serialize();
        var path = PathFor(folder);
        // Reading the existing file first makes Save throw on a malformed or oversized current
        // file instead of overwriting it.
        if (File.Exists(path)) ReadFile(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".writing";
        // The finally block removes the temporary file whether the move succeeded or an exception
        // was thrown.
        try
        {
            // CreateNew fails if the temporary name already exists, and Flush(true) pushes the
            // bytes to disk before the move.
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(new System.Text.UTF8Encoding(false).GetBytes(content));
                stream.Flush(true);
            }
            // The game is checked again right before the replace, since it may have started during
            // the write.
            if (Installer.Running()) throw new IOException("Visions of Mana started; camera settings were not applied.");
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
        // Record equality compares all three values, so any difference after rereading fails the
        // save.
        if (Read(folder) != settings) throw new IOException("Applied camera settings did not verify.");
        return settings;
    }
}
