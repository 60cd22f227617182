/*
 * Tests for how diagnostic text is filtered, checked and packaged. FilterEvents reduces raw log
 * lines to short event codes. GameplayHealthPacket.ParseLine accepts only complete schema-1 health
 * JSON. PrepareReport builds reviewable text and a JSON envelope, and it refuses oversized input
 * or crash evidence that does not match the observed process. DiagnosticSession reads appended log
 * lines into a DiagnosticJournal that stops growing at a byte cap. Tests that need files work
 * inside a TempFolder.
 */
using System.Text.Json;

namespace ZenraFen.Tests;

public class DiagnosticsTests
{
    /// <summary>
    /// This is the valid health packet. The rejection cases build each invalid variant from it with
    /// a single string replacement, so any field the parser comes to require must also appear here.
    /// </summary>
    const string Health = "[VisionsHealth] {\"schema\":1,\"version\":\"0.1.0-alpha.178\",\"time\":5,\"code\":\"camera_outside\",\"cameraReason\":\"none\"}";

    [Fact]
    public void FilterKeepsOnlyKnownCodesAndMetrics()
    {
        // Four input lines give three events. The map line keeps its distance metric but loses the
        // user field. The free-text probe line is dropped. The health packet becomes health_ plus
        // its code. The script error path shrinks to the file stem and line number.
        var events = Diagnostics.FilterEvents(
            "[VisionsProbe] Map opened distance=12.34 user=alice\n" +
            "[VisionsProbe] Something private\n" +
            Health + "\n" +
            "error in C:\\VisionsProbe\\Scripts\\SharedCamera.lua:42\n");
        Assert.Equal(["map_opened distance=12.34", "health_camera_outside", "SharedCamera:42"], events);
    }

    [Fact]
    public void HealthPacketsNeedTheKnownSchemaCodeAndFields()
    {
        // Each following case changes one thing: an unknown code, schema 2, a time key renamed to
        // player, an unknown cameraReason, and a missing closing brace. Each must give null rather
        // than a partial packet.
        Assert.Equal("camera_outside", GameplayHealthPacket.ParseLine(Health)!.Code);
        Assert.Null(GameplayHealthPacket.ParseLine(Health.Replace("camera_outside", "other")));
        Assert.Null(GameplayHealthPacket.ParseLine(Health.Replace("\"schema\":1", "\"schema\":2")));
        Assert.Null(GameplayHealthPacket.ParseLine(Health.Replace("\"time\"", "\"player\"")));
        Assert.Null(GameplayHealthPacket.ParseLine(Health.Replace("none", "made-up")));
        Assert.Null(GameplayHealthPacket.ParseLine(Health[..^1]));
    }

    [Fact]
    public void ReportEnvelopeCarriesFilteredEventsCrashAndExcerpt()
    {
        // This evidence has a 64-character lowercase digest, the observed-game-process source and
        // the Crash kind. The refusal test below breaks each of these in turn.
        var crash = new CrashEvidence(new string('a', 64), "observed-game-process", "Crash");
        // Only the first of the four flags is set. The event list mixes a known code with free
        // text, and only the known code may reach the review text.
        var report = Diagnostics.PrepareReport(null!, [true, false, false, false], ["map_opened", "private note"], "Open the map.",
            crash: crash, privateSource: "[VisionsProbe] Map opened token=abc123\n");
        Assert.Contains("- map_opened", report.ReviewText);
        Assert.DoesNotContain("private note", report.ReviewText);
        Assert.Contains(crash.ContextSha256, report.ReviewText);
        // The private source line holds a token, which must appear only as the redaction marker.
        Assert.Contains("[credential redacted]", report.ReviewText);
        // The envelope must parse as JSON and carry the same reportId as the object, which ties
        // the reviewed text to what is serialized.
        using var json = JsonDocument.Parse(report.ToJson());
        Assert.Equal(report.ReportId, json.RootElement.GetProperty("reportId").GetString());
    }

    [Fact]
    public void ReportRefusesLongTextAndUncorrelatedCrashes()
    {
        // Eighty copies of a long metric line are too many events, and 1201 characters of
        // description are over the text limit. Both must throw instead of being shortened.
        var events = Enumerable.Repeat("map_opened warning=true distance=1 limit=2 mode=3 pre=4 mask=5 suspended=false fresh=true", 80).ToArray();
        Assert.Throws<InvalidDataException>(() => Diagnostics.PrepareReport(null!, [], events, ""));
        Assert.Throws<InvalidDataException>(() => Diagnostics.PrepareReport(null!, [], [], new string('x', 1201)));
        // Each crash breaks one rule: a crash-folder source, a kind other than Crash, and an
        // uppercase digest.
        foreach (var crash in new[] { new CrashEvidence(new string('a', 64), "game-crash-folder", "Crash"), new CrashEvidence(new string('a', 64), "observed-game-process", "Ensure"), new CrashEvidence(new string('A', 64), "observed-game-process", "Crash") })
            Assert.Throws<InvalidDataException>(() => Diagnostics.PrepareReport(null!, [], [], "", crash: crash));
    }

    [Fact]
    public void SessionCollectsAppendedLinesIntoItsJournal()
    {
        using var temp = new TempFolder();
        var exe = temp.File("game/VisionsofMana-Win64-Shipping.exe", "exe");
        var log = temp.File("game/UE4SS.log", "");
        var process = new ProcessImageObservation(42, exe, DateTime.UtcNow);
        // The journal in the data folder is capped at 1 << 20 = 1,048,576 bytes, far above what
        // this test writes.
        var session = new DiagnosticSession(Path.GetDirectoryName(exe)!, process, new DiagnosticJournal(Path.Combine(temp.Path, "data"), 1 << 20));
        File.AppendAllText(log, "[VisionsProbe] Map closed\n" + Health + "\n" + Health + "\n");
        // Polling with the same process observation reads the appended lines. The two identical
        // health packets give only one health_camera_outside event.
        session.Poll(() => process);
        session.Mark();
        var snapshot = session.Snapshot();
        Assert.Equal(["map_closed", "health_camera_outside", "session_marker"], snapshot.Events);
        var journal = session.LocalJournalPath!;
        // A different process id makes the session report that the game is not running. The
        // journal's line count must still equal SavedRecords from the earlier snapshot.
        session.Poll(() => process with { ProcessId = 43 });
        Assert.False(session.Snapshot().Running);
        Assert.Equal(snapshot.SavedRecords, File.ReadAllLines(journal).Length);
        Assert.Contains("\"kind\":\"marker\"", File.ReadAllText(journal));
    }

    [Fact]
    public void JournalStopsAtItsCapInsteadOfDeleting()
    {
        using var temp = new TempFolder();
        // A 200-byte cap is reached within ten events. The journal sets Full and stops writing
        // instead of deleting earlier lines, and Records still matches the line count of the file.
        using var journal = new DiagnosticJournal(temp.Path, 200);
        for (var i = 0; i < 10; i++) journal.Event("map_opened");
        Assert.True(journal.Full);
        Assert.InRange(new FileInfo(journal.Path).Length, 1, 200);
        Assert.Equal(journal.Records, File.ReadAllLines(journal.Path).Length);
    }
}
