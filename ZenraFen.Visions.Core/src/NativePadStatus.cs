/*
 * Reads a tiny controller heartbeat file and turns it into a pad sample, but only while the file
 * and the expected game process still match. It also detects a single fresh Start press on one of
 * four pads. The reader keeps the last accepted sequence and timestamp for one process lifetime,
 * clears them when the expected process changes, and rejects samples that go backwards.
 * Identification takes one initial sample and then each later read through Observe. It returns a
 * pad index only once per press, after a release seen while the connected set stayed the same.
 */
using System.IO;
using System.Text;

namespace ZenraFen;

public sealed class NativePadHeartbeatReader
{
    /// <summary>Absence and stalls must never keep a player in menus or prevent another join.</summary>
    public const string UnknownMessage = "Game-side controller slots: unknown. A fresh reader from the current Visions process is required.";

    /// <summary>
    /// Process that lastSequence and lastMilliseconds belong to; Read replaces it and zeroes both
    /// whenever the expected process differs.
    /// </summary>
    private ProcessImageObservation? lifetime;
    private ulong lastSequence;
    private long lastMilliseconds;

    public static string StatusPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ZenraFen.Visions", "visions-pad.status");

    /// <summary>
    /// Two nulls never count as the same, so a null expected process always resets the counters in
    /// Read.
    /// </summary>
    private static bool Same(ProcessImageObservation? a, ProcessImageObservation? b) =>
        a is not null && b is not null && a.ProcessId == b.ProcessId
        && a.StartedUtc == b.StartedUtc && string.Equals(a.ImagePath, b.ImagePath,
            StringComparison.OrdinalIgnoreCase);

    /// <summary>The heartbeat is valid only when it comes from the same activated process image.
    /// Sequence and age prevent a stalled native thread from freezing the Join button.</summary>
    public NativePadSample? Read(ProcessImageObservation? expected, string expectedImage,
        string? path = null, Func<int, ProcessImageObservation?>? observe = null,
        Func<long>? clock = null)
    {
        // The reset runs before the null and image checks, so a rejected call still starts a fresh
        // lifetime.
        if (!Same(lifetime, expected))
        {
            lifetime = expected;
            lastSequence = 0;
            lastMilliseconds = 0;
        }
        if (expected is null || !string.Equals(expected.ImagePath, expectedImage,
                StringComparison.OrdinalIgnoreCase))
            return null;
        observe ??= GameProcessObservation.ReadImage;
        clock ??= static () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        try
        {
            // Re-observing by id catches a reused process id, because its start time or image then
            // differs; the check repeats after reading so content from a process that changed
            // mid-read is discarded.
            if (!Same(expected, observe(expected.ProcessId))) return null;
            path ??= StatusPath;
            // Every existing ancestor directory is checked, and a link anywhere up the chain
            // rejects the path; a missing file later throws an IOException, which is caught as
            // null.
            for (var directory = new DirectoryInfo(Path.GetDirectoryName(Path.GetFullPath(path))!);
                 directory is not null; directory = directory.Parent)
                if (directory.Exists && directory.Attributes.HasFlag(FileAttributes.ReparsePoint))
                    return null;
            if (new FileInfo(path).Attributes.HasFlag(FileAttributes.ReparsePoint)) return null;
            // The native file is normally only a few bytes, but writer-lock and torn-write
            // faults must be bounded rather than consuming an arbitrarily large local file.
            using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // One byte more than the 256-byte limit shows oversize without reading the whole file:
            // a 300-byte file stops the loop at 257, and the check after the loop rejects it.
            var buffer = new byte[257];
            var used = 0;
            while (used < buffer.Length)
            {
                var count = stream.Read(buffer, used, buffer.Length - used);
                if (count == 0) break;
                used += count;
            }
            if (used > 256 || !Same(expected, observe(expected.ProcessId))) return null;
            // The strict decoder throws on invalid UTF-8, which the catch turns into null.
            var sample = NativePadSample.Parse(new UTF8Encoding(false, true)
                .GetString(buffer, 0, used), expected, clock());
            // Equal values pass, so a repeated heartbeat is returned again; with lastSequence 10,
            // a sample with sequence 9 returns null and leaves the counters unchanged.
            if (sample is null || sample.Sequence < lastSequence
                               || sample.UtcMilliseconds < lastMilliseconds) return null;
            lastSequence = sample.Sequence;
            lastMilliseconds = sample.UtcMilliseconds;
            return sample;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or DecoderFallbackException or ArgumentException) { return null; }
        // A foreign background-owned native writer must not crash or stop the native client.
    }
}

/// <summary>One-shot state machine: after a proven Mia -> other controller transition, eligibility
/// closes even if Start is still held. Release at the title first, then connect to remap the
/// controller currently driving pad 1 before the ordinary join transition.</summary>
public sealed class NativePadIdentification
{
    /// <summary>
    /// Process identity taken from the initial sample; every later sample must carry the same id
    /// and creation value.
    /// </summary>
    private readonly int processId;
    private readonly ulong creation;
    /// <summary>
    /// Last accepted sample, used as the baseline for edges; null means there is no baseline.
    /// </summary>
    private NativePadSample? previous;
    /// <summary>
    /// Armed flag: set once Start is seen fully released against a stable baseline.
    /// </summary>
    private bool released;
    public bool Available { get; private set; }
    public bool NeedsRelease => !released;

    public NativePadIdentification(NativePadSample initial)
    {
        processId = initial.ProcessId;
        creation = initial.ProcessCreation;
        Observe(initial);
    }

    /// <summary>Returns 0..3 only for the fresh Mia to other-controller pulse. The state cannot
    /// be latched: a stale, reconnecting, replayed, skipped or simultaneous read closes it.</summary>
    public int? Observe(NativePadSample? sample)
    {
        // Both masks must fit in four bits, and Start may only be set on connected pads: connected
        // 0b0011 with starts 0b0100 gives 0b0100 & ~0b0011 = 0b0100, so the sample is unavailable.
        Available = sample is not null && sample.ProcessId == processId
                   && sample.ProcessCreation == creation && sample.ProcessId > 0
                   && sample.ProcessCreation > 0 && sample.Sequence > 0
                   && sample.UtcMilliseconds > 0 && sample.ConnectedMask is >= 0 and <= 0xF
                   && sample.StartsMask is >= 0 and <= 0xF
                   && (sample.StartsMask & ~sample.ConnectedMask) == 0;
        // Any unusable sample drops the baseline and disarms, so a press needs a fresh release
        // afterwards.
        if (!Available) { previous = null; released = false; return null; }
        var current = sample!;
        var before = previous;
        // A repeated native heartbeat is not an edge; every sequence can change at most once.
        if (before is not null && current.Sequence == before.Sequence)
        {
            // Same sequence but different content resets everything and marks the state
            // unavailable.
            if (current != before) { previous = null; released = false; Available = false; }
            return null;
        }
        previous = current;
        // A new baseline starts when there was none, the connected set changed, time did not
        // advance, or more than 500 ms passed; it is armed only if no Start is held in it.
        if (before is null || current.ConnectedMask != before.ConnectedMask
            || current.Sequence < before.Sequence || current.UtcMilliseconds <= before.UtcMilliseconds
            || current.UtcMilliseconds - before.UtcMilliseconds > 500)
        { released = current.StartsMask == 0; return null; }
        if (current.StartsMask == 0) { released = true; return null; }
        // More than one bit set means simultaneous presses: 0b0110 & 0b0101 = 0b0100, nonzero, so
        // it disarms.
        if ((current.StartsMask & (current.StartsMask - 1)) != 0) { released = false; return null; }
        // A press counts only when armed and the previous sample had no Start held; disarming
        // afterwards stops a held Start from firing again.
        if (!released || before.StartsMask != 0) return null;
        released = false;
        // Maps the single set bit to its pad index; mask 0b0100 gives 2.
        for (var index = 0; index < 4; index++)
            if (current.StartsMask == 1 << index) return index;
        return null;
    }
}
