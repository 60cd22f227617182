/*
 * Tests for how probe and adapter log lines become state: snapshot and party JSON, trace and READY
 * lines as a runtime state, role and input-recovery packets, and native session state. Parsers
 * take a session Start time and, by type, a snapshot, process id or version. They return null for
 * a line that does not match these or that breaks a field rule.
 */
namespace ZenraFen.Tests;

public class ProbeTests
{
    /// <summary>
    /// This is the session start in UTC. Test packets are timed ten or eleven seconds after it, and
    /// one second before it when they should be rejected.
    /// </summary>
    static readonly DateTime Start = DateTimeOffset.FromUnixTimeSeconds(1_700_000_000).UtcDateTime;
    /// <summary>
    /// A snapshot with sequence 3 and one local player. The party packet is linked to it by the
    /// same sequence.
    /// </summary>
    const string Snapshot = "{\"schema\":1,\"sequence\":3,\"time\":1700000010,\"engine\":\"e\",\"instance\":\"i\",\"world\":\"w\",\"localPlayers\":1,\"players\":[{\"index\":0,\"player\":\"p\",\"controller\":\"c\",\"pawn\":\"Hero\",\"camera\":\"cam\"}],\"error\":\"\"}";
    const string Party = "[VisionsProbe] PARTY {\"schema\":1,\"sequence\":3,\"time\":1700000011,\"arrays\":[{\"name\":\"CachedTeamPlayers\",\"count\":2,\"visited\":2}],\"actors\":[{\"array\":\"CachedTeamPlayers\",\"index\":1,\"class\":\"BP_Hero_C\",\"valid\":true,\"activePawn\":true,\"sameWorld\":true,\"references\":{\"controller\":\"BP_Controller_C\"}}],\"truncated\":false}";

    [Fact]
    public void SnapshotAndPartyComeFromTheCurrentSessionLog()
    {
        using var temp = new TempFolder();
        var log = temp.File("UE4SS.log", "[VisionsProbe] SNAPSHOT " + Snapshot + "\n" + Party + "\n");
        var snapshot = ProbeSnapshot.ReadLog(log, Start)!;
        Assert.Equal(3, snapshot.Sequence);
        var party = ProbeParty.ReadLog(log, Start, snapshot)!;
        // The one listed actor is valid and in the same world, which gives one valid figure and
        // one world link.
        Assert.Equal((1, 1), (party.ValidFigures, party.WorldLinks));
        Assert.Equal("BP_Controller_C", party.Actors[0].References["controller"]);
        // Changing localPlayers to 2 while only one player entry remains makes the snapshot
        // invalid.
        Assert.Null(ProbeSnapshot.Parse(Snapshot.Replace("\"localPlayers\":1", "\"localPlayers\":2")));
    }

    [Fact]
    public void PartyLinesOfAnotherSnapshotOrWithBadLabelsAreSkipped()
    {
        var snapshot = ProbeSnapshot.Parse(Snapshot)!;
        // Each rejected party differs once: another sequence, a class label starting with a digit,
        // index 2 in an array whose count is 2, an array name replaced everywhere with Other, a
        // duplicated schema key, and a time before Start.
        Assert.Null(ProbeParty.Parse(Party.Replace("\"sequence\":3", "\"sequence\":4"), snapshot, Start, null));
        Assert.Null(ProbeParty.Parse(Party.Replace("BP_Hero_C", "1Hero"), snapshot, Start, null));
        Assert.Null(ProbeParty.Parse(Party.Replace("\"index\":1", "\"index\":2"), snapshot, Start, null));
        Assert.Null(ProbeParty.Parse(Party.Replace("CachedTeamPlayers", "Other"), snapshot, Start, null));
        Assert.Null(ProbeParty.Parse(Party.Replace("\"truncated\":false", "\"truncated\":false,\"schema\":1"), snapshot, Start, null));
        Assert.Null(ProbeParty.Parse(Party.Replace("1700000011", "1699999999"), snapshot, Start, null));
    }

    [Fact]
    public void RuntimeStateFollowsTheNewestTraceOfThisVersion()
    {
        const string trace = "[VisionsProbe] TRACE version=0.1.0-alpha.178 phase={0} sequence=1 time=1700000000\n";
        // With two traces of this version, the later dispatch_ready sets the state.
        Assert.Equal(ProbeRuntimeState.DispatchReady, ProbeRuntime.Parse(string.Format(trace, "snapshot_requested") + string.Format(trace, "dispatch_ready")));
        Assert.Equal(ProbeRuntimeState.InspectionComplete, ProbeRuntime.Parse(string.Format(trace, "party_done")));
        // The trace of another version is ignored, so the READY line sets the state.
        Assert.Equal(ProbeRuntimeState.Ready, ProbeRuntime.Parse(string.Format(trace, "x").Replace("178", "177") + "[VisionsProbe] READY 0.1.0-alpha.178"));
        // With no probe line at all, the scan failure text maps to ObjectArrayScanFailed.
        Assert.Equal(ProbeRuntimeState.ObjectArrayScanFailed, ProbeRuntime.Parse("Fatal Error: PS scan timed out\nFailed to find GUObjectArray"));
        using var temp = new TempFolder();
        temp.File("UE4SS.log", string.Format(trace, "snapshot_done"));
        // Read takes the folder and reads its log. A lone snapshot_done trace gives
        // SnapshotUnvalidated.
        Assert.Equal(ProbeRuntimeState.SnapshotUnvalidated, ProbeRuntime.Read(temp.Path, Start));
    }

    [Fact]
    public void RolesAndRecoveryBelongToTheObservedProcess()
    {
        const string roles = "[VisionsAdapter] ROLES {\"schema\":1,\"version\":\"0.1.0-alpha.178\",\"pid\":7,\"time\":1700000005,\"phase\":\"joined-unaccepted\",\"players\":[{\"name\":\"Val\",\"controllerId\":0},{\"name\":\"Careena\",\"controllerId\":2}]}";
        // Player index 1 is the second entry, so its controllerId 2 appears as game slot 2. The
        // snapshot is refused for pid 8, another version, or controllerId 4.
        var snapshot = NativeRolesSnapshot.Parse(roles, 7, Start, Profile.Version)!;
        Assert.Equal(new NativePlayStatus("Joined · Careena · game slot 2", true), NativePlayStatus.ForPlayer(snapshot, 1, 1, true));
        Assert.Null(NativeRolesSnapshot.Parse(roles, 8, Start, Profile.Version));
        Assert.Null(NativeRolesSnapshot.Parse(roles, 7, Start, "0.1.0-alpha.177"));
        Assert.Null(NativeRolesSnapshot.Parse(roles.Replace("\"controllerId\":2", "\"controllerId\":4"), 7, Start, Profile.Version));
        // The solo-town phase gives an unavailable message with the flag false.
        Assert.Equal(new NativePlayStatus("Co-op unavailable in town", false), NativePlayStatus.ForPlayer(snapshot with { Phase = "solo-town" }, 1, 1, true));

        const string recovery = "[VisionsRecovery] INPUT {\"schema\":1,\"pid\":7,\"time\":1700000005,\"phase\":\"recovering\",\"attempts\":2,\"successes\":1}";
        // Three successes against two attempts are refused, as is a packet from pid 8.
        Assert.Equal(new NativeInputRecovery("recovering", 2, 1), NativeInputRecovery.Parse(recovery, 7, Start, null));
        Assert.Null(NativeInputRecovery.Parse(recovery.Replace("\"successes\":1", "\"successes\":3"), 7, Start, null));
        Assert.Null(NativeInputRecovery.Parse(recovery, 8, Start, null));
    }

    [Fact]
    public void NativeSessionStateIsTheNewestValidLineOfThisSession()
    {
        using var temp = new TempFolder();
        const string State = "[VisionsAdapter] STATE {\"schema\":1,\"version\":\"0.1.0-alpha.3\",\"phase\":\"joined-unaccepted\",\"time\":1700000002,\"humanInputAccepted\":false,\"detail\":\"\"}\n";
        // A newer line that accepts human input, and one from before the session, are skipped.
        var log = temp.File("UE4SS.log", State + State.Replace("joined-unaccepted", "restored").Replace(":false", ":true") +
            State.Replace("joined-unaccepted", "creating").Replace("1700000002", "1699999999"));
        // The message joins a fixed prefix with the phase of the line that was kept.
        Assert.Equal("Native join · joined-unaccepted", NativeSessionState.ReadLog(log, Start)!.Message);
        // A Start one minute in the future leaves no line from this session.
        Assert.Null(NativeSessionState.ReadLog(log, DateTime.UtcNow.AddMinutes(1)));
    }
}
