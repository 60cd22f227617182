/*
 * Turns the tail of the mod's log into short event codes and builds a bounded bug report from
 * them. ReadTail reads at most the last 256 KiB of the log through CheckedPath, which refuses
 * linked paths along the way. FilterEvents scans that text line by line and keeps only the newest
 * 80 recognised codes, while PrivateLogExcerpt separately selects and redacts raw lines.
 * PrepareReport joins the steps, events, an optional plan, a session summary and a crash
 * fingerprint under size limits, then hands the text and excerpt to DiagnosticEnvelope.
 * IsSafeEvent checks a single code against a fixed allow-list pattern.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
namespace ZenraFen{public static partial class Diagnostics{public const string BugboardUrl="https://bugboard.example/bugs.html?game=visions-of-mana#new-report";public const string PrivateSupportUrl="https://bugboard.example/crash-report.html?game=visions-of-mana";public const int MaxTailBytes=262144;public const int MaxEvents=80;
/// <summary>
/// Probe messages are matched by prefix, and the first entry whose needle starts the message wins,
/// so entries whose needles share a prefix must be ordered with the longer one first.
/// </summary>
static readonly(string Needle,string Code)[] EventKinds={("Operation failed","operation_failed"),("Rollback failed","rollback_failed"),("Keyboard bridge stopped","keyboard_bridge_stopped"),("Join readiness stopped","join_stopped"),("Co-op interaction routes stopped","interaction_stopped"),("Keyboard interaction route unavailable","interaction_unavailable"),("Native map routing unavailable","map_route_unavailable"),("Native map input tracking unavailable","map_tracking_unavailable"),("Map input fallback used","map_cancel_fallback"),("Map opened","map_opened"),("Map closed","map_closed"),("Interaction completed natively","interaction_completed"),("Keyboard interaction:","keyboard_interaction"),("Controller interaction:","controller_interaction"),("Ring opened","ring_opened"),("Ring closed","ring_closed"),("Tether hook installation failed","tether_hook_failed"),("Tether input filter stopped","tether_stopped"),("Tether warning=","tether_warning"),("Shared camera prepared","camera_prepared"),("Original Start bindings restored","bindings_restored"),("Loaded role trial","runtime_loaded"),("Runtime keyboard/mouse actions","bindings_prepared"),("Disabled only recorded own extra-player SubInput","extra_input_disabled"),("Native menu/event returned","native_menu_returned")};
/// <summary>
/// Maps the adapter's JSON "phase" value to an event code with a case-sensitive lookup; a phase
/// that is not listed produces no event.
/// </summary>
static readonly Dictionary<string,string> AdapterEvents=new Dictionary<string,string>(StringComparer.Ordinal){["schema-ready"]="adapter_ready",["creating"]="adapter_creating",["joined-unaccepted"]="adapter_joined_unaccepted",["restoring"]="adapter_restoring",["restored"]="adapter_restored",["join-failed"]="adapter_join_failed",["blocked"]="adapter_blocked",["native-metadata-unavailable"]="adapter_metadata_unavailable",["native-close-required"]="adapter_close_required"};
/// <summary>
/// Matched anywhere in the line by plain substring, so one line can yield several of these codes.
/// </summary>
static readonly(string Line,string Code)[] NativeFailures={("[VisionsCamera] blocked=","camera_stopped"),("[VisionsRecovery] camera=reacquiring","camera_recovery_requested"),("[VisionsRecovery] camera=deferred","camera_recovery_deferred"),("[VisionsRoleInput] blocked=","role_input_stopped"),("[VisionsRoleInput] unavailable=","role_input_unavailable"),("[VisionsQA] observation unavailable=","qa_observation_unavailable"),("[VisionsQA] callback unavailable=","qa_callback_unavailable")};
/// <summary>
/// Accepts any code the generated pattern allows, plus codes that only come from sessions: the
/// marker, the camera recovery codes and a closed set of health codes. For example,
/// "health_camera_outside" passes, while "health_other" matches neither branch and is rejected.
/// </summary>
static readonly Regex SessionSafeEvents=new Regex("(?:"+ExistingSafeEvent().ToString()+@")|\A(?:session_marker|camera_recovery_requested|camera_recovery_deferred|health_(?:camera_not_returned|camera_disabled|camera_outside|ring_owner_missing|ring_caster_mismatch|ring_return_pending|observation_gap))\z",RegexOptions.CultureInvariant);
/// <summary>
/// Either a script name with a line number of up to six digits, such as "SharedCamera:42", or a
/// known code followed by up to eight metric pairs. This mirrors the Take(8) in FilterEvents.
/// </summary>
[GeneratedRegex(@"^(?:(?:main|Probe|ControllerDevices|CoopConfig|NativeLocalPlayer|ReversibleSession|MovementSnapshot|SharedCamera|SharedCameraMath|CameraBoxFit|BoundedMetadata):\d{1,6}|(?:operation_failed|rollback_failed|keyboard_bridge_stopped|join_stopped|interaction_stopped|interaction_unavailable|map_route_unavailable|map_tracking_unavailable|map_cancel_fallback|map_opened|map_closed|interaction_completed|keyboard_interaction|controller_interaction|ring_opened|ring_closed|tether_hook_failed|tether_stopped|tether_warning|camera_prepared|bindings_restored|runtime_loaded|bindings_prepared|extra_input_disabled|native_menu_returned|adapter_ready|adapter_creating|adapter_joined_unaccepted|adapter_restoring|adapter_restored|adapter_join_failed|adapter_blocked|adapter_metadata_unavailable|adapter_close_required|log_unavailable|camera_stopped|role_input_stopped|role_input_unavailable|qa_observation_unavailable|qa_callback_unavailable)(?: (?:warning|distance|limit|mode|pre|mask|suspended|fresh)=(?:true|false|-?\d{1,6}(?:\.\d{1,2})?)){0,8})$",RegexOptions.CultureInvariant)]
private static partial Regex ExistingSafeEvent();
static Regex SafeEvent()=>SessionSafeEvents;
/// <summary>
/// Strings longer than 256 characters are rejected before any regex work is done.
/// </summary>
public static bool IsSafeEvent(string value)=>value.Length<=256&&SafeEvent().IsMatch(value);
/// <summary>
/// The negative lookahead rejects values that would otherwise be cut short. "distance=12.345"
/// yields nothing, because every shorter match is followed by a digit or a dot, while
/// "distance=12.34" matches whole.
/// </summary>
[GeneratedRegex(@"\b(?:warning|distance|limit|mode|pre|mask|suspended|fresh)=(?:true|false|-?\d{1,6}(?:\.\d{1,2})?)(?![\w.])",RegexOptions.CultureInvariant)]private static partial Regex Metrics();
/// <summary>
/// The lookahead stops a seven-digit line number from being captured as its first six digits.
/// Captures are the script name and the line number, with no directory prefix.
/// </summary>
[GeneratedRegex(@"VisionsProbe[/\\]Scripts[/\\](main|Probe|ControllerDevices|CoopConfig|NativeLocalPlayer|ReversibleSession|MovementSnapshot|SharedCamera|SharedCameraMath|CameraBoxFit|BoundedMetadata)\.lua:(\d{1,6})(?!\d)",RegexOptions.CultureInvariant)]private static partial Regex ScriptLocation();
[GeneratedRegex(@"\A0\.1\.0-alpha\.\d{1,4}\z",RegexOptions.CultureInvariant)]private static partial Regex RuntimeVersion();
/// <summary>
/// Each line can add several events, in this order: health issue, native failures, adapter state,
/// probe message, script locations. An adapter STATE line must carry exactly six distinct allowed
/// keys, schema 1, a matching runtime version, a non-negative time, humanInputAccepted false and a
/// string detail. The caught exceptions cover wrong JSON kinds, missing keys, out-of-range numbers
/// and depth over 3, and any of them simply drops that line. Lines over 8192 characters are never
/// parsed.
/// </summary>
public static IReadOnlyList<string> FilterEvents(string text){var events=new List<string>();foreach(var line in text.Split('\n')){var health=GameplayHealthPacket.ParseLine(line);if(health!=null&&health.IsIssue)events.Add("health_"+health.Code);foreach(var failure in NativeFailures)if(line.Contains(failure.Line,StringComparison.Ordinal))events.Add(failure.Code);if(AdapterState(line) is {} state)events.Add(AdapterEvents[state.Phase]);
// The default tuple has a null Code, so this is how "no prefix matched" is detected. Only the
// whitelisted metric pairs are kept, at most eight, so other message text never reaches the event.
var probeStart=line.IndexOf("[VisionsProbe] ",StringComparison.Ordinal);if(probeStart>=0){var message=line.Substring(probeStart+"[VisionsProbe] ".Length).Trim();var kind=EventKinds.FirstOrDefault(x=>message.StartsWith(x.Needle,StringComparison.Ordinal));if(kind.Code!=null){var metrics=Metrics().Matches(message).Select(m=>m.Value).Take(8);events.Add(kind.Code+(metrics.Any()?" "+string.Join(" ",metrics):""));}}
// Only the newest 80 events survive. Older ones are dropped even if they were the first failures.
foreach(Match m in ScriptLocation().Matches(line))events.Add(m.Groups[1].Value+":"+m.Groups[2].Value);}return events.TakeLast(MaxEvents).ToArray();}
/// <summary>The phase and time of a STATE line that FilterEvents accepts, or null.</summary>
internal static (string Phase,long Time)? AdapterState(string line){var stateStart=line.IndexOf("[VisionsAdapter] STATE ",StringComparison.Ordinal);if(stateStart>=0&&line.Length<=8192)try{using var state=JsonDocument.Parse(line.Substring(stateStart+"[VisionsAdapter] STATE ".Length),new JsonDocumentOptions{MaxDepth=3});var root=state.RootElement;var keys=root.EnumerateObject().Select(p=>p.Name).ToArray();if(keys.Length==6&&keys.Distinct(StringComparer.Ordinal).Count()==6&&keys.All(k=>k=="schema"||k=="version"||k=="phase"||k=="time"||k=="humanInputAccepted"||k=="detail")&&root.GetProperty("schema").GetInt32()==1&&RuntimeVersion().IsMatch(root.GetProperty("version").GetString()??"")&&root.GetProperty("time").GetInt64()>=0&&root.GetProperty("humanInputAccepted").ValueKind==JsonValueKind.False&&root.GetProperty("detail").ValueKind==JsonValueKind.String&&root.GetProperty("phase").GetString() is {} phase&&AdapterEvents.ContainsKey(phase))return(phase,root.GetProperty("time").GetInt64());}catch(Exception ex) when(ex is JsonException||ex is InvalidOperationException||ex is KeyNotFoundException||ex is FormatException||ex is OverflowException){}return null;}
/// <summary>
/// The share flags let the game keep writing, or replace the log, while it is read. The start is
/// the later of the 256 KiB window and "after", and "after" is ignored when it lies beyond the
/// current length. For example, with length 300000 and no "after", start is 37856 and the partial
/// first line is dropped. With after 290000, start equals "after" and the text is kept whole. The
/// returned length lets the caller pass it back as "after" next time.
/// </summary>
public static (string Text,long End) ReadTail(string root,long? after=null){using var s=new FileStream(CheckedPath(root,"UE4SS.log"),FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete);long length=s.Length;long start=Math.Max(0,length-MaxTailBytes);if(after.HasValue&&after.Value>=0&&after.Value<=length)start=Math.Max(start,after.Value);s.Position=start;var bytes=new byte[length-start];int read=0;while(read<bytes.Length){int n=s.Read(bytes,read,bytes.Length-read);if(n==0)break;read+=n;}var text=Encoding.UTF8.GetString(bytes,0,read);if(start>0&&start!=after){int nl=text.IndexOf('\n');text=nl>=0?text.Substring(nl+1):"";}return(text,length);}
/// <summary>
/// Keeps the last 100 matching lines and cuts each one to 800 characters. It then redacts the
/// profile path and user name (only when longer than 2 characters), key/value credentials,
/// drive-letter paths up to the end of the line, and email-like text. The result is capped by
/// keeping its final 12000 characters, so the newest lines survive.
/// </summary>
public static string PrivateLogExcerpt(string text){var selected=text.Split('\n').Where(line=>line.Contains("[VisionsProbe]",StringComparison.Ordinal)||line.Contains("[VisionsAdapter] STATE ",StringComparison.Ordinal)||ScriptLocation().IsMatch(line)).TakeLast(100).Select(line=>line.Length>800?line.Substring(0,800)+" [shortened]":line);var bounded=string.Join("\n",selected);foreach(var secret in new[]{Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),Environment.UserName}.Where(s=>s.Length>2))bounded=bounded.Replace(secret,"[redacted]",StringComparison.OrdinalIgnoreCase);bounded=Regex.Replace(bounded,@"(?i)\b(?:token|password|secret|authorization|api[_-]?key)\s*[:=]\s*[^\s,;]+","[credential redacted]");bounded=Regex.Replace(bounded,@"(?i)[A-Z]:[/\\][^\r\n\t""<>|]*","[local path redacted]");bounded=Regex.Replace(bounded,@"\b[^\s@]+@[^\s@]+\.[^\s@]+\b","[email redacted]");return bounded.Length<=12000?bounded:bounded.Substring(bounded.Length-12000);}
/// <summary>
/// Walks from the target file up through every parent directory and throws if any existing one is a
/// reparse point. Items that do not exist are skipped rather than rejected.
/// </summary>
internal static string CheckedPath(string root,string relative){var path=Path.GetFullPath(Path.Combine(root,relative));FileSystemInfo? item=new FileInfo(path);while(item!=null){if(item.Exists&&item.Attributes.HasFlag(FileAttributes.ReparsePoint))throw new IOException("Linked diagnostic files are not read.");item=item is FileInfo fileInfo?fileInfo.Directory:((DirectoryInfo)item).Parent;}return path;}
/// <summary>
/// Session events, when present, replace the passed events, and the report heading is reworded to
/// match. The plan is written in Profile.Defaults key order, so a validated plan always lists every
/// default key.
/// </summary>
public static DiagnosticEnvelope PrepareReport(string root,IReadOnlyList<bool> pads,IEnumerable<string> events,string steps,Profile? shownPlan=null,DiagnosticSessionSnapshot? session=null,CrashEvidence? crash=null,string? privateSource=null){if(steps.Length>1200)throw new InvalidDataException("Keep reproduction steps within 1200 characters.");var builder=new StringBuilder("Reproduction steps (review before sharing):\n");builder.AppendLine(string.IsNullOrWhiteSpace(steps)?"Not provided.":steps.Trim());builder.AppendLine();var report=CreateReport(root,pads,session?.Events??events,false);if(session!=null){report=report.Replace("Recent privacy-filtered events (may include a previous run; no raw messages):","Collected session events (one observed game process; no raw messages):",StringComparison.Ordinal);builder.AppendLine("Optional diagnostic collection: "+session.Summary);builder.AppendLine("Collection may miss events during log replacement or retention limits; no screenshots, input recording, saves or dumps are collected.");}builder.Append(report);if(shownPlan!=null){if(shownPlan.Validate().Count>0)throw new InvalidDataException("The shown profile plan is invalid; correct it or exclude it from the report.");builder.AppendLine("Shown profile plan (validated settings; not an applied gameplay claim):");foreach(var key in Profile.Defaults.Keys)builder.AppendLine(key+"="+shownPlan[key]);}
// The timestamp is inserted only after the body is built, so it becomes the first line. The source
// is limited by both character count and UTF-8 byte count, to the same 256 KiB used by ReadTail.
builder.Insert(0,"Prepared UTC: "+DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ",CultureInfo.InvariantCulture)+"\n");if(privateSource!=null){if(privateSource.Length>MaxTailBytes||Encoding.UTF8.GetByteCount(privateSource)>MaxTailBytes)throw new InvalidDataException("The private excerpt source exceeds the bounded log tail.");builder.AppendLine("Private excerpt: selected separately from the latest bounded log tail; review the full redacted section before sharing.");}
// The 5700-character cap applies to the report text only; the redacted excerpt travels separately
// in the envelope. A crash fingerprint must be correlated to the observed process, be a Crash or
// Assert, and carry exactly 64 lowercase hex characters; anything else fails the whole report
// instead of being dropped.
if(builder.Length>5700)throw new InvalidDataException("Shorten the reproduction steps or exclude the profile plan before preparing this report.");if(crash!=null&&(crash.Correlation!="observed-game-process"||(crash.Type!="Crash"&&crash.Type!="Assert")||crash.ContextSha256.Length!=64||!crash.ContextSha256.All(c=>(c>='0'&&c<='9')||(c>='a'&&c<='f'))))throw new InvalidDataException("Only a fresh correlated fatal crash fingerprint can be included by this workflow.");var excerpt=privateSource==null?"":PrivateLogExcerpt(privateSource);if(privateSource!=null&&excerpt.Length==0)builder.AppendLine("No matching co-op lines were available in this latest tail.");var envelope=DiagnosticEnvelope.Create(builder.ToString(),crash,excerpt);envelope.ToJson();return envelope;}
}}
