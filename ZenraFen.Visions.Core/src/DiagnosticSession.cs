/*
 * Follows the game's UE4SS log from where it ended when a session began, reading only bytes
 * appended after that. Each poll checks that the observed game process is unchanged, then reads at
 * most 256 KiB of new data and detects a log rollover from a changed creation time or a shorter
 * file. It splits the bytes into complete lines, and a trailing partial line waits for the next
 * poll. Filtered event names go into a capped history and, when present, a journal. One lock
 * guards all session state, and stopping or a process change ends the session for good. A separate
 * locator reads Steam library files to find the install.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace ZenraFen;

/// <summary>A launched process is recorded by its operating-system identity.</summary>
public sealed record ProcessImageObservation(int ProcessId, string ImagePath, DateTime StartedUtc);

/// <summary>Copies only appended UE4SS text lines, with a strict memory bound and bounded event history.</summary>
public sealed class DiagnosticSession
{
    /// <summary>
    /// Lines longer than this are counted as skipped instead of parsed, and an unterminated tail
    /// longer than this is dropped instead of held.
    /// </summary>
    private const int MaxLineBytes = 8 * 1024;
    /// <summary>
    /// Serializes Snapshot, Stop, Mark and Poll so that counters, events and pending stay
    /// consistent with each other.
    /// </summary>
    private readonly object gate = new();
    private readonly string root;
    private readonly ProcessImageObservation process;
    private readonly List<string> events = [];
    private readonly DiagnosticJournal? journal;
    /// <summary>
    /// Bytes of a line not yet ended by a newline, carried from one poll into the next Consume
    /// call.
    /// </summary>
    private byte[] pending = [];
    /// <summary>
    /// offset is the file position already read, skipped counts bytes never parsed, and discarded
    /// counts events removed from the 80-item history.
    /// </summary>
    private long offset, skipped, discarded;
    private int resets, unavailable;
    private DateTime creation;
    /// <summary>
    /// While set, bytes up to the next newline belong to a cut or pre-session line and are skipped.
    /// </summary>
    private bool running = true, droppingLine;
    private string? lastHealthCode;
    private string state = "collecting";

    /// <summary>The local journal path, absent when the session was started without a journal.</summary>
    public string? LocalJournalPath => journal?.Path;

    public DiagnosticSession(string root, ProcessImageObservation process, DiagnosticJournal? journal = null)
    {
        this.root = Path.GetFullPath(root);
        this.process = process;
        // The process needs a positive id, a UTC start after the Unix epoch, and an image path
        // equal to the game executable inside root, compared case-insensitively.
        if (process.ProcessId <= 0 || process.StartedUtc.Kind != DateTimeKind.Utc || process.StartedUtc <= DateTime.UnixEpoch || !string.Equals(Path.GetFullPath(process.ImagePath), Path.Combine(this.root, "VisionsofMana-Win64-Shipping.exe"), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("A current title-specific game process is required for session collection.");
        var log = Diagnostics.CheckedPath(this.root, "UE4SS.log");
        try
        {
            using var stream = Open(log);
            // Starting at the current end means content written before the session is never read.
            offset = stream.Length;
            creation = File.GetCreationTimeUtc(log);
            if (offset > 0)
            {
                // A last byte other than a newline means the game is mid-line. For example, with a
                // file ending in "abc", a later "def\n" is counted as 4 skipped bytes.
                stream.Position = offset - 1;
                droppingLine = stream.ReadByte() != '\n';
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { unavailable++; }
        this.journal = journal;
    }

    /// <summary>
    /// Sharing ReadWrite and Delete lets the game keep writing, truncating or replacing the log
    /// while it is open.
    /// </summary>
    private static FileStream Open(string path) => new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
    /// <summary>
    /// All three identity fields must match, so a reused process id with a different start time
    /// counts as another process.
    /// </summary>
    private bool Same(ProcessImageObservation? other) => other is not null && other.ProcessId == process.ProcessId && other.StartedUtc == process.StartedUtc && string.Equals(other.ImagePath, process.ImagePath, StringComparison.OrdinalIgnoreCase);

    public DiagnosticSessionSnapshot Snapshot()
    {
        // The event list is copied so that the snapshot doesn't change when later polls add
        // events.
        lock (gate) return new(running, state, [.. events], skipped, discarded, resets, unavailable, journal?.Records ?? 0, journal?.Full == true, journal?.Unavailable == true);
    }

    public void Stop()
    {
        lock (gate)
        {
            running = false;
            state = "manual-stop";
            pending = [];
            journal?.Dispose();
        }
    }

    /// <summary>Records a bounded owner-triggered session moment without copying a window title or personal object name.</summary>
    public void Mark()
    {
        lock (gate)
        {
            if (!running || journal is null) throw new InvalidOperationException("Start a session with local logging enabled before marking a moment.");
            if (journal.Full || journal.Unavailable) throw new IOException("The local journal cannot accept another marker.");
            events.Add("session_marker");
            journal.Mark();
        }
    }

    public void Poll(Func<ProcessImageObservation?> observe)
    {
        lock (gate)
        {
            if (!running) return;
            // observe is called before reading and again after it, and either mismatch ends the
            // session.
            if (!Same(observe()))
            {
                End();
                return;
            }
            try
            {
                var log = Diagnostics.CheckedPath(root, "UE4SS.log");
                using var stream = Open(log);
                var length = stream.Length;
                var fileCreation = File.GetCreationTimeUtc(log);
                // The creation != default guard skips rollover detection when the constructor
                // never managed to read the file.
                var rollover = creation != default && (creation != fileCreation || length < offset);
                var start = rollover ? 0 : offset;
                // For example, start 0 and length 300 KiB give a jump of 45056 bytes, so reading
                // starts 262144 bytes before the end.
                var jump = Math.Max(0, length - start - Diagnostics.MaxTailBytes);
                if (jump > 0) start = length - Diagnostics.MaxTailBytes;
                stream.Position = start;
                var chunk = new byte[length - start];
                var total = 0;
                while (total < chunk.Length)
                {
                    var read = stream.Read(chunk, total, chunk.Length - total);
                    // A zero read means the file shrank while being read, so offset advances only
                    // by the bytes actually read.
                    if (read == 0) break;
                    total += read;
                }
                // Checking again drops the chunk if the process changed during the read, so its
                // bytes are never counted for this session.
                if (!Same(observe()))
                {
                    End();
                    return;
                }
                if (rollover)
                {
                    resets++;
                    pending = [];
                    droppingLine = false;
                }
                if (jump > 0)
                {
                    skipped += jump;
                    pending = [];
                    // After a jump the read begins inside a line, so everything up to the first
                    // newline is skipped.
                    droppingLine = true;
                }
                // One gap record per poll covers both a rollover and a jump.
                if (rollover || jump > 0) journal?.Gap(jump, rollover, false);
                creation = fileCreation;
                offset = start + total;
                Consume(chunk.AsSpan(0, total));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // A failed read leaves offset and pending untouched, so the next poll retries the
                // same range.
                unavailable++;
                journal?.Gap(0, false, true);
            }
        }
    }

    private void End()
    {
        // Because running becomes false, every later Poll returns at once, and Mark throws.
        running = false;
        state = "process-changed-or-exited";
        pending = [];
        journal?.Dispose();
    }

    private void Consume(ReadOnlySpan<byte> chunk)
    {
        // Putting the pending bytes first means a line split across two polls is decoded whole.
        var buffer = new byte[pending.Length + chunk.Length];
        pending.CopyTo(buffer, 0);
        chunk.CopyTo(buffer.AsSpan(pending.Length));
        pending = [];
        var start = 0;
        for (var index = 0; index < buffer.Length; index++)
        {
            if (buffer[index] != '\n') continue;
            var length = index - start;
            // length excludes the newline, which is why the skipped branch adds one.
            if (!droppingLine && length <= MaxLineBytes)
            {
                var line = Encoding.UTF8.GetString(buffer, start, length);
                var packet = GameplayHealthPacket.ParseLine(line);
                // A "health_<code>" event is hidden when its code equals the previous packet's
                // code, so the history records only changes. The journal still receives every
                // packet through Health.
                var visible = Diagnostics.FilterEvents(line).Where(item => packet is null || item != "health_" + packet.Code || lastHealthCode != packet.Code).ToArray();
                events.AddRange(visible);
                foreach (var item in visible) journal?.Event(item);
                if (packet is not null)
                {
                    journal?.Health(packet);
                    lastHealthCode = packet.Code;
                }
            }
            else skipped += length + 1;
            // Any newline ends dropping, so only the first line after a cut is affected.
            droppingLine = false;
            start = index + 1;
        }
        var remaining = buffer.Length - start;
        // An oversized or dropped tail is counted now, and setting droppingLine makes its
        // continuation skipped as well.
        if (remaining > MaxLineBytes || droppingLine)
        {
            skipped += remaining;
            droppingLine = true;
        }
        else if (remaining > 0) pending = buffer.AsSpan(start).ToArray();
        // Only the newest 80 events are kept, and the older ones add to discarded.
        if (events.Count > Diagnostics.MaxEvents)
        {
            var discard = events.Count - Diagnostics.MaxEvents;
            discarded += discard;
            events.RemoveRange(0, discard);
        }
    }
}

public sealed record DiagnosticSessionSnapshot(bool Running, string State, IReadOnlyList<string> Events, long SkippedBytes, long DiscardedEvents, int Resets, int UnavailableReads, long SavedRecords = 0, bool JournalFull = false, bool JournalUnavailable = false)
{
    /// <summary>
    /// Builds a one-line summary, wording the stop reason differently when the game process ended
    /// or changed, and reporting a full journal ahead of an unavailable one.
    /// </summary>
    public string Summary =>
        $"{(Running ? "Session running" : State == "process-changed-or-exited" ? "Session stopped after the observed game process ended or changed" : "Session stopped")}" +
        $" · {Events.Count} filtered events · {DiscardedEvents} older events discarded · {SkippedBytes} skipped bytes · {Resets} log resets · {UnavailableReads} unavailable reads · {SavedRecords} local records{(JournalFull ? " · local log full" : JournalUnavailable ? " · local log unavailable" : "")}";
}

/// <summary>Finds a registered Steam library only after resolving every user-controlled library-file candidate.</summary>
public static class GameLocator
{
    /// <summary>
    /// Returns the first candidate root whose app manifest names an installdir that
    /// Installer.BinaryDirectory accepts, or null when none does.
    /// </summary>
    public static string? Find(string? steamRoot = null)
    {
        steamRoot ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam");
        // The case-insensitive set keeps a library listed under different casing from being
        // checked twice.
        var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { steamRoot };
        var libraryFile = Path.Combine(steamRoot, "steamapps", "libraryfolders.vdf");
        // Library files of 256 KiB or more are ignored, which leaves only the Steam root as a
        // candidate.
        if (File.Exists(libraryFile) && new FileInfo(libraryFile).Length < 256 * 1024)
        {
            // VDF escapes backslashes by doubling them, so each pair is collapsed back into one
            // path separator.
            foreach (Match match in Regex.Matches(File.ReadAllText(libraryFile), "\"path\"\\s+\"([^\"]+)\"")) roots.Add(match.Groups[1].Value.Replace("\\\\", "\\", StringComparison.Ordinal));
        }
        foreach (var root in roots)
        {
            var manifest = Path.Combine(root, "steamapps", "appmanifest_" + GameDefinition.AppId + ".acf");
            if (!File.Exists(manifest) || new FileInfo(manifest).Length > 64 * 1024) continue;
            var installMatch = Regex.Match(File.ReadAllText(manifest), "\"installdir\"\\s+\"([^\"]+)\"");
            // Rejecting slashes and colons keeps the combined path inside steamapps/common.
            if (!installMatch.Success || installMatch.Groups[1].Value.IndexOfAny(['/', '\\', ':']) >= 0) continue;
            var gameRoot = Path.Combine(root, "steamapps", "common", installMatch.Groups[1].Value);
            // A root whose directory is rejected is passed over for the next candidate.
            try { return Installer.BinaryDirectory(gameRoot); }
            catch (InvalidDataException) { continue; }
        }
        return null;
    }
}

/// <summary>One bounded UE4SS plugin health observation carried as JSON text.</summary>
public sealed partial record GameplayHealthPacket(long Time, string Code, string Json)
{
    public const string Marker = "[VisionsHealth] ";
    private static readonly string[] Codes = ["session_solo", "session_transition", "healthy", "camera_expected", "camera_waiting", "camera_not_returned", "camera_disabled", "camera_outside", "ring_owner_missing", "ring_caster_mismatch", "ring_return_pending", "observation_gap"];
    private static readonly string[] Reasons = ["none", "unavailable", "native-menu-or-view-target", "native-special-camera", "native-air-camera", "waiting-for-native-air-camera-return", "waiting-for-native-gameplay-preset", "waiting-for-stable-native-camera", "waiting-for-native-view-target", "waiting-for-grounded-normal-new-pawn", "waiting-for-previous-pawn-native-return", "ambiguous-native-preset", "native-preset-unavailable"];
    private static readonly string[] Fields = ["schema", "version", "time", "sequence", "code", "phase", "humans", "mode", "priority", "writer", "inside", "ringOwner", "ringOpen", "ringPage", "ringCursor", "ringPlayerIndex", "casterMatches", "cameraState", "cameraReason", "geometry", "slots", "inputModes", "figures", "resources", "focused", "padMask", "startMask"];

    /// <summary>
    /// Seven codes count as issues; healthy, the session codes, camera_expected and camera_waiting
    /// don't.
    /// </summary>
    public bool IsIssue => Code is "camera_not_returned" or "ring_return_pending" or "camera_disabled" or "observation_gap" or "camera_outside" or "ring_owner_missing" or "ring_caster_mismatch";
}
