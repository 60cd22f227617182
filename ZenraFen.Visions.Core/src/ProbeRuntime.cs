/*
 * Classifies the tail of UE4SS.log into one ProbeRuntimeState and turns each state into player
 * advice. Read checks that the log exists and was written this session, takes the text from
 * Diagnostics.ReadTail and passes it to Parse. Parse first looks for a fatal scan timeout. Next it
 * takes the newest TRACE line for the expected probe version and chooses a state from its phase.
 * It falls back to the READY marker when no such trace exists. Message maps a state to text, and
 * any state it does not list gets the waiting text.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace ZenraFen;

/// <summary>Local probe state derived only from the bounded UE4SS log tail.</summary>
public static class ProbeRuntime
{
  /// <summary>Determine the newest non-authoritative initialization state.</summary>
  public static ProbeRuntimeState Parse(string text)
  {
    // A fatal scan timeout overrides every trace line; when the GUObjectArray failure line is also
    // present it becomes ObjectArrayScanFailed, otherwise InitializationFailed.
    if (text.Contains("Fatal Error: PS scan timed out", StringComparison.Ordinal))
    {
      return text.Contains("Failed to find GUObjectArray", StringComparison.Ordinal) ?
        ProbeRuntimeState.ObjectArrayScanFailed : ProbeRuntimeState.InitializationFailed;
    }
    // Only traces of this exact version count, with Regex.Escape keeping the dots literal; the
    // phase is 1 to 32 lowercase letters or underscores, the sequence 1 or 2 digits and the time
    // exactly 10 digits.
    var traces = Regex.Matches(text, @"\[VisionsProbe\] TRACE version=" +
      Regex.Escape(GameDefinition.Version) +
      @" phase=([a-z_]{1,32}) sequence=\d{1,2} time=\d{10}");
    if (traces.Count > 0)
    {
      // Only the newest matching trace decides, so snapshot_requested followed by dispatch_ready
      // yields DispatchReady.
      var phase = traces[^1].Groups[1].Value;
      // Within these four prefixes the suffix decides: "party_done" gives InspectionComplete,
      // "targets_failed" InspectionFailed, "bindings_required" InspectionBlocked, and anything
      // else, such as "metadata_started", InspectionPending.
      if (phase.StartsWith("metadata_", StringComparison.Ordinal) ||
        phase.StartsWith("bindings_", StringComparison.Ordinal) ||
        phase.StartsWith("targets_", StringComparison.Ordinal) ||
        phase.StartsWith("party_", StringComparison.Ordinal))
      {
        // Inspection progress owns these namespaces. Never let the independent
        // engine-snapshot phases reinterpret metadata/input progress.
        if (phase.EndsWith("_done", StringComparison.Ordinal))
          return ProbeRuntimeState.InspectionComplete;
        if (phase.EndsWith("_failed", StringComparison.Ordinal))
          return ProbeRuntimeState.InspectionFailed;
        // "party_requires_party" and "targets_requires_party" both end in "_requires_party" and so
        // count as blocked.
        if (phase.EndsWith("_required", StringComparison.Ordinal) ||
          phase.EndsWith("_requires_party", StringComparison.Ordinal))
          return ProbeRuntimeState.InspectionBlocked;
        return ProbeRuntimeState.InspectionPending;
      }
      if (phase == "dispatch_requested") return ProbeRuntimeState.DispatchPending;
      if (phase == "dispatch_ready") return ProbeRuntimeState.DispatchReady;
      if (phase == "game_thread_entered")
      {
        // Looks back over every trace for the latest dispatch or snapshot request:
        // dispatch_requested then game_thread_entered gives DispatchPending, while
        // snapshot_requested then game_thread_entered falls through to SnapshotPending.
        var newest = traces.LastOrDefault(m =>
        {
          var value = m.Groups[1].Value;
          return value == "dispatch_requested" || value == "snapshot_requested";
        });
        if (newest?.Groups[1].Value == "dispatch_requested")
          return ProbeRuntimeState.DispatchPending;
      }
      if (phase is "snapshot_failed" or "schedule_failed" or "engine_tick_unavailable")
        return ProbeRuntimeState.SnapshotFailed;
      if (phase == "snapshot_done") return ProbeRuntimeState.SnapshotUnvalidated;
      // Every remaining phase, including unknown ones, becomes SnapshotPending, so the READY check
      // is reached only when no matching trace exists.
      if (phase != "snapshot_done") return ProbeRuntimeState.SnapshotPending;
    }
    // The READY marker must carry the same version as the traces; otherwise the state stays
    // Waiting.
    return text.Contains("[VisionsProbe] READY " + GameDefinition.Version,
      StringComparison.Ordinal)
      ? ProbeRuntimeState.Ready : ProbeRuntimeState.Waiting;
  }

  /// <summary>Read UE4SS.log without trusting live game memory.</summary>
  public static ProbeRuntimeState Read(string root, DateTime sessionStartUtc)
  {
    var path = Path.Combine(root, "UE4SS.log");
    // A missing log or one not written since the session began gives Waiting without reading any
    // text.
    if (!File.Exists(path) || File.GetLastWriteTimeUtc(path) < sessionStartUtc)
      return ProbeRuntimeState.Waiting;
    // Only the text element of the tuple from Diagnostics.ReadTail is used.
    var (text, _) = Diagnostics.ReadTail(root);
    return Parse(text);
  }

  /// <summary>Actionable, non-blocking player copy for F7 runtime states.</summary>
  public static string Message(ProbeRuntimeState? state) => state switch
  {
    ProbeRuntimeState.ObjectArrayScanFailed =>
      "Engine probe unavailable: UE4SS could not locate GUObjectArray. " +
      "Close the game and remove the probe. F7 cannot take a snapshot in this session.",
    ProbeRuntimeState.InitializationFailed =>
      "Engine probe unavailable: UE4SS initialization failed. Close the game and remove the " +
      "probe; review a redacted diagnostic summary.",
    ProbeRuntimeState.Ready =>
      "Probe loaded. First F7 checks game-thread dispatch without reading engine objects. " +
      "Wait for confirmation before pressing F7 again for a bounded snapshot.",
    ProbeRuntimeState.DispatchPending =>
      "Game-thread dispatch requested. No engine object has been read. Wait for " +
      "confirmation; do not repeat F7 while pending.",
    ProbeRuntimeState.DispatchReady =>
      "Game-thread dispatch confirmed. A later F7 requests one bounded engine snapshot; " +
      "native stability remains under test.",
    ProbeRuntimeState.SnapshotPending =>
      "Engine snapshot requested but not complete. Do not repeat F7. If the game stops " +
      "responding, end this test through its normal Windows or Steam controls.",
    ProbeRuntimeState.SnapshotFailed =>
      "Engine snapshot stopped or could not be scheduled. No successful player observation " +
      "is implied; close the game and review the bounded diagnostic trace.",
    ProbeRuntimeState.SnapshotUnvalidated =>
      "Snapshot callback completed, but no validated current-session snapshot is shown. " +
      "Review the local diagnostic result before another test.",
    ProbeRuntimeState.InspectionPending =>
      "Read-only metadata inspection is pending. Do not repeat the request; no gameplay " +
      "route is being changed.",
    ProbeRuntimeState.InspectionComplete =>
      "Metadata callback completed. Review the bounded local result; this does not " +
      "establish a live input route or playable co-op.",
    ProbeRuntimeState.InspectionBlocked =>
      "Metadata inspection needs three matching valid snapshots; active-class inspection " +
      "also requires a loaded party. No reflection dump or gameplay action ran.",
    ProbeRuntimeState.InspectionFailed =>
      "Metadata inspection stopped. No retry is allowed for this kind in this launch; " +
      "close normally and review the bounded trace.",
    _ => "Waiting for current probe initialization. No joined humans or " +
      "engine snapshot are implied."
  };
}
