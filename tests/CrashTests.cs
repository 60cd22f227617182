/*
 * Builds minimal crash-context XML and checks how CrashEvidence.Parse ties a crash to observed
 * process IDs and how CrashOfferQueue times its offers. An observed crash is held while the game
 * runs and offered once after it exits. Ensures, crashes of other processes and contexts with a
 * bad type or ID are not offered. A document with a DTD throws XmlException.
 */
using System.Text;

namespace ZenraFen.Tests;

public class CrashTests
{
    /// <summary>
    /// Only CrashType and ProcessId are filled in, under the RuntimeProperties element that Parse
    /// reads.
    /// </summary>
    static byte[] Context(string type, string pid) => Encoding.UTF8.GetBytes(
        $"<FGenericCrashContext><RuntimeProperties><CrashType>{type}</CrashType><ProcessId>{pid}</ProcessId></RuntimeProperties></FGenericCrashContext>");

    [Fact]
    public void ObservedCrashIsOfferedAfterTheGameExits()
    {
        var evidence = CrashEvidence.Parse(Context("Crash", "42"), new HashSet<int> { 42 });
        Assert.Equal("observed-game-process", evidence.Correlation);
        var queue = new CrashOfferQueue();
        // While the game still runs (true), AfterGameExit holds the evidence and returns null.
        Assert.Null(queue.Observe(evidence, true, CrashOfferTiming.AfterGameExit));
        // The next call after exit returns the held evidence itself, even though this call passes
        // none.
        Assert.Same(evidence, queue.Observe(null, false, CrashOfferTiming.AfterGameExit));
        // A third call returns null, so each crash is offered only once.
        Assert.Null(queue.Observe(null, false, CrashOfferTiming.AfterGameExit));
    }

    [Fact]
    public void EnsuresUnrelatedCrashesAndBadContextsAreNotOffered()
    {
        var queue = new CrashOfferQueue();
        // An Ensure from an observed process is not offered, even when the timing is Immediately.
        Assert.Null(queue.Observe(CrashEvidence.Parse(Context("Ensure", "42"), new HashSet<int> { 42 }), false, CrashOfferTiming.Immediately));
        // Process 41 was never observed, so its crash is not offered.
        Assert.Null(queue.Observe(CrashEvidence.Parse(Context("Crash", "41"), new HashSet<int> { 42 }), false, CrashOfferTiming.Immediately));
        Assert.Throws<InvalidDataException>(() => CrashEvidence.Parse(Context("Oops", "42"), new HashSet<int>()));
        // Both an unknown crash type and a negative process ID are refused as invalid data, not
        // skipped.
        Assert.Throws<InvalidDataException>(() => CrashEvidence.Parse(Context("Crash", "-1"), new HashSet<int>()));
        Assert.ThrowsAny<System.Xml.XmlException>(() => CrashEvidence.Parse(Encoding.UTF8.GetBytes("<!DOCTYPE x [<!ENTITY e 'x'>]><x/>"), new HashSet<int>()));
    }
}
