/*
 * Works out which of four system pad slots a player pressed: a slot is reported only after every
 * slot was idle and then exactly one slot set a new button bit.
 */
namespace ZenraFen.Input;

public sealed class SystemPadIdentification
{
    private uint?[]? previous;
    private bool released;
    public SystemPadIdentification(IReadOnlyList<uint?> initial) { Observe(initial); }
    public int? Observe(IReadOnlyList<uint?> sample)
    {
        if (sample.Count != 4 || sample.Any(v => v is > ushort.MaxValue)) throw new ArgumentException("Four bounded system XInput button observations required.");
        var before = previous;
        previous = [.. sample];
        bool all = sample.All(v => v is null or 0);
        // A first sample or a slot connecting or disconnecting resets the baseline, released only
        // if all slots are idle.
        if (before is null || Enumerable.Range(0, 4).Any(i => before[i].HasValue != sample[i].HasValue)) { released = all; return null; }
        if (all) { released = true; return null; }
        // After a release, before [0,0,null,0] and sample [0,0x1000,null,0] give raised [1],
        // returning 1.
        var raised = Enumerable.Range(0, 4).Where(i => (sample[i].GetValueOrDefault() & ~before[i].GetValueOrDefault()) != 0).ToArray();
        if (raised.Length == 0) return null;
        if (!released || raised.Length != 1) { released = false; return null; }
        released = false;
        return raised[0];
    }
}
