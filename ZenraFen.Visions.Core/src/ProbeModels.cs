/*
 * Declares enums for mod state, probe runtime state and crash-offer timing; their members have no
 * explicit values, so they number from zero in order.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZenraFen;

public enum ModState { Missing, Enabled, Disabled, Changed, Conflict }

public enum ProbeRuntimeState { Waiting, Ready, DispatchPending, DispatchReady, SnapshotPending, SnapshotUnvalidated, SnapshotFailed, InspectionPending, InspectionComplete, InspectionBlocked, InspectionFailed, ObjectArrayScanFailed, InitializationFailed, Missing, Unreadable, TooLarge, Stale }

public enum CrashOfferTiming { AfterGameExit, Immediately }
