/*
 * Builds four pages of the companion window and runs the background work behind the diagnostic
 * page. The camera page edits three separation distances in text boxes and writes them through
 * NativeCameraSettings. The remote-play and probe pages are mostly guidance cards, and the
 * diagnostic page gathers report inputs, a live session and crash offers. Slow reads run on
 * Task.Run and resume on the UI thread, then compare the game root and a revision counter captured
 * before the await, dropping stale results. The flags checkingCrash, startingCapture,
 * pollingCapture and preparingDiagnostic keep each async routine from overlapping itself.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace ZenraFen
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Camera page: one labelled text box per distance is registered in cameraFields under its
        /// key, and the current values are loaded from the data folder while the page is built.
        /// </summary>
        FrameworkElement Camera()
        {
            var p = Theme.Stack();
            Theme.Title(p, "One view. Both heroes.", "The shared camera follows both players. Choose how far apart they can move.");
            var s = Theme.Stack();
            s.Children.Add(cameraApplied);
            // Tuple order is (key, name, help). The key names the entry in cameraFields, and the
            // name doubles as the accessible name of the box.
            foreach (var (key, name, help) in new[] {
                ("warning", "Distance warning", "When the on-screen distance warning appears."),
                ("limit", "Maximum separation", "Where further outward movement stops."),
                ("slow_zone", "Braking range", "How gently outward movement slows near the limit.")})
            {
                s.Children.Add(Theme.Text(name, 15, bold: true));
                s.Children.Add(Theme.Text(help, 12, Theme.Muted));
                // MaxLength 4 caps typed input at four characters: 2400 fits, but 10000 cannot be
                // typed.
                var box = new TextBox { MaxLength = 4, MaxWidth = 220, MinWidth = 160, HorizontalAlignment = HorizontalAlignment.Left };
                AutomationProperties.SetName(box, name);
                // Any edit switches the draft line to the unsaved notice, even one that restores
                // the applied value.
                box.TextChanged += (_, _) => { cameraDraft.Text = "Unsaved distances. Apply with the game closed."; };
                cameraFields[key] = box;
                s.Children.Add(box);
                Theme.Gap(s, 8);
            }
            s.Children.Add(cameraDraft);
            // Only Apply writes anything. The recommended and profile buttons just refill the
            // boxes.
            s.Children.Add(Buttons(Button("Apply for next game", () =>
            {
                // Writable() runs before anything is saved. Save receives the values currently in
                // the boxes via ShownCamera() and returns the distances it stored, which are shown
                // back in the boxes and the applied line.
                Writable();
                var applied = NativeCameraSettings.Save(data, ShownCamera());
                ShowCamera(applied);
                // Example: the recommended values give "Applied distances: 1000 / 1400 / 200."
                cameraApplied.Text = $"Applied distances: {applied.Warning} / {applied.Limit} / {applied.SlowZone}.";
                // The draft text is set after ShowCamera, so the unsaved notice is not left behind
                // if refilling the boxes raises TextChanged.
                cameraDraft.Text = "Saved. Restart Visions of Mana after changes.";
                footer.Text = "Camera distances applied for the next game.";
            }), Button("Use recommended distances", () => ShowCamera(NativeCameraSettings.Defaults)),
            Button("Use shown profile distances", () =>
            {
                // Values come from the shown profile text under tether.warning, tether.limit and
                // tether.slow_zone. They only fill the boxes and are not applied.
                var profile = Profile.Parse(profileText.Text);
                ShowCamera(new NativeCameraSettings(
                    profile.Number("tether.warning"),
                    profile.Number("tether.limit"),
                    profile.Number("tether.slow_zone")));
            })));
            s.Children.Add(Theme.Help("World units and supported ranges", "Recommended: 1000 / 1400 / 200. Warning must be at least 400 and below the limit; limit at most 2400. Braking must be at least 50 and fit between warning and limit. Moving toward your partner remains free. These settings change separation; native camera zoom and collision keep the tested formula. Camera distances are applied separately from the saved profile plan."));
            try
            {
                // The label says Applied only when native-camera.ini exists in the data folder.
                // Otherwise the values Read returns are reported as built-in.
                var current = NativeCameraSettings.Read(data);
                ShowCamera(current);
                var saved = File.Exists(Path.Combine(data, "native-camera.ini"));
                cameraApplied.Text = $"{(saved ? "Applied distances: " : "Built-in distances: ")}{current.Warning} / {current.Limit} / {current.SlowZone}.";
                cameraDraft.Text = "Close the game before applying changes.";
            }
            catch (Exception exception) when (exception is IOException || exception is InvalidDataException || exception is UnauthorizedAccessException)
            {
                // Only IO, invalid-data and access errors land here. Defaults are shown in the
                // boxes, the error message replaces the draft line, and this path writes nothing,
                // so the existing file is left as it was. Any other exception type propagates out
                // of Camera().
                ShowCamera(NativeCameraSettings.Defaults);
                cameraApplied.Text = "Saved camera settings need review. The file was preserved.";
                cameraDraft.Text = exception.Message;
            }
            p.Children.Add(Theme.Card(s));
            return p;
        }

        FrameworkElement RemotePlay()
        {
            var p = Theme.Stack();
            Theme.Title(p, "Play across the distance.", "Optional Parsec launcher · streamed co-op in Visions has not been accepted.");
            var s = Theme.Stack();
            // The presence line is created before RefreshPresence runs, so the refresh has a
            // control to write to. Check again reruns the same refresh.
            presence = Theme.Text("");
            RefreshPresence();
            s.Children.Add(presence);
            // The download button opens its page through the shell (UseShellExecute), so the
            // default browser handles it.
            s.Children.Add(Buttons(Button("Check again", RefreshPresence),
                Button("Open Parsec", OpenParsec),
                Button("Get Parsec ↗", () => Process.Start(new ProcessStartInfo("https://parsec.app") { UseShellExecute = true }))));
            // The peer field holds up to 128 characters and is kept in a field so the connect
            // handler can reach it.
            peer = new TextBox { MaxLength = 128, MinWidth = 260, HorizontalAlignment = HorizontalAlignment.Left };
            s.Children.Add(Theme.Text("Host Peer ID", 12, Theme.Muted));
            s.Children.Add(peer);
            Theme.Gap(s, 10);
            s.Children.Add(Button("Connect using Peer ID", LaunchGuest));
            s.Children.Add(Theme.Text("Copy only the Peer ID from Parsec's Computers tab. This companion does not install Parsec or drivers, sign in, approve access, or start a connection automatically.", 13, Theme.Muted));
            p.Children.Add(Theme.Card(s));
            p.Children.Add(Theme.Card(Theme.Help("Input and acceptance", "Guest keyboard and mouse input shares the host's keyboard route. A separate gamepad route and deliberate in-game join are required for independent roles. A real Parsec guest session, latency and disconnect/rejoin remain unverified for Visions. Keep one input translator per physical controller.")));
            p.Children.Add(Theme.Card(Theme.Help("How to host with Parsec", "This PC runs Visions of Mana and Mana Co-op. Open Parsec, sign in and approve your guest and their gamepad permission there. Use host keyboard + mouse for Player 1 and a separate forwarded gamepad for Player 2, or two distinct gamepads. With the game closed, choose and apply the game's slots in Change devices. Launch, load your party save and let the guest deliberately press Start / Options / +. Keyboard forwarding shares the host's keyboard input.")));
            p.Children.Add(Theme.Card(Theme.Help("Steam Link / TV", "Connect and test the controller on your Steam Link client first. The host PC runs the game; the client returns its input. Identify the client's GAME slot in the device monitor: system XInput outside the game may not see it. Two client controllers need two distinct game routes. Check independent movement, menus, disconnect and deliberate rejoin before playing. A real Visions guest session remains unverified; Steam Remote Play Together and a built-in online lobby are separate features.")));
            return p;
        }

        /// <summary>
        /// Probe page: it hosts the window's status fields (partyDetails, nativeSessionSummary,
        /// probeSummary, nativeWindow, joinedRoles, partySummary) in cards between fixed guidance
        /// text. Updates to those fields show here without rebuilding the page.
        /// </summary>
        FrameworkElement Probe()
        {
            var p = Theme.Stack();
            Theme.Title(p, "Read the active engine.", "Optional F7 snapshots and F10 API details · F8 joins directly; F8 leaves manually.");
            p.Children.Add(Theme.Card(partyDetails));
            p.Children.Add(Theme.Card(nativeSessionSummary));
            p.Children.Add(Theme.Card(Theme.Help("Native join and manual undo", "Apply supported devices with the game closed. After loading the existing party, release Start, then press Start on an assigned controller to join. Without an applied route, use F8. F8 also returns the figure to its original controller. The native menu mappings return after the join press is released. Joining waits outside gameplay and while the game is not focused. F7 and F10 remain optional diagnostics. Physical input and further scenes still need testing.")));
            p.Children.Add(Theme.Card(Theme.Text("This is a diagnostic candidate after an Alpha.2 hang. Close the game, install and enable the probe, then launch through Steam. Wait for a responsive title screen. First F7 only checks game-thread dispatch. Wait for the companion's confirmation before another F7 requests engine data. Stop after a pending request or unexpected behaviour; do not retry a hang. Snapshots are optional diagnostics and do not gate the join. Do not use save, overwrite or delete menu actions.\n\nThe bounded read follows GameEngine → active GameInstance → LocalPlayers. It records the actual local controller, pawn, camera manager and world. A class name is an object observation, not proof of controllable co-op. Party membership and game-specific actions still require separate discovery.")));
            p.Children.Add(Theme.Card(Theme.Text("F9 optionally inspects existing party arrays and bounded camera metadata. F6 reads function metadata; F5 reads action mappings. Observation alone does not join human roles. Title pawns and changed contexts block inspection. A native crash cannot be caught by Lua pcall.", 13, Theme.Gold)));
            p.Children.Add(Theme.Card(probeSummary));
            p.Children.Add(Theme.Card(nativeWindow));
            p.Children.Add(Theme.Card(joinedRoles));
            p.Children.Add(Theme.Card(partySummary));
            return p;
        }

        /// <summary>
        /// Diagnostic page: it wires every report input to InvalidateDiagnostic, so any change
        /// discards a prepared draft. The save button stays disabled until PrepareDiagnosticAsync
        /// accepts a fresh draft.
        /// </summary>
        FrameworkElement Diagnostic()
        {
            var p = Theme.Stack();
            Theme.Title(p, "Help with evidence.", "Prepare, review and save a local report. Nothing is sent automatically.");
            // Start and prepare run as discarded tasks (_ =), so the click returns at once. Each
            // method's own flag and try block handle reentry and errors.
            p.Children.Add(Buttons(
                Button("Start diagnostic session", () => _ = StartDiagnosticSessionAsync()),
                Button("Stop collection", () =>
                {
                    // Incrementing captureRevision first makes a start still in progress see a
                    // mismatch and stop the session it just built. The null-conditional Stop
                    // covers having no session.
                    captureRevision++;
                    diagnosticSession?.Stop();
                    RefreshCaptureState();
                    InvalidateDiagnostic();
                })));
            p.Children.Add(captureState);
            p.Children.Add(useSessionEvents);
            p.Children.Add(saveLocalSession);
            p.Children.Add(Buttons(
                Button("Mark this moment", () =>
                {
                    // Without a session this throws InvalidOperationException carrying the
                    // user-facing hint instead of marking anything.
                    var session = diagnosticSession ?? throw new InvalidOperationException("Start a diagnostic session first.");
                    session.Mark();
                    RefreshCaptureState();
                    footer.Text = "UTC marker added to the current local session log.";
                }),
                Button("Open session folder", () =>
                {
                    // Throws both when there is no session and when the session has no local
                    // journal path. Otherwise the journal's folder is opened through the shell.
                    var path = diagnosticSession?.LocalJournalPath ?? throw new InvalidOperationException("Start a session with local logging enabled first.");
                    Process.Start(new ProcessStartInfo(Path.GetDirectoryName(path)!) { UseShellExecute = true });
                })));
            p.Children.Add(Theme.Text("Collect new co-op events and timestamped camera, role and ring state from this game process. The local log survives closing the companion. Mark a visual issue or note its UTC time for later analysis. Up to 80 event summaries stay in memory; the local log keeps up to 64 MB without deleting older evidence. Collection ends with this game process. No screenshots, saves, dumps, keyboard text or device IDs are recorded.", 12, Theme.Muted));
            p.Children.Add(Theme.Text("F2 requests safe shared-camera recovery. Native menus, solo areas and special cameras keep their own state. F6 remains the optional target diagnostic.", 12, Theme.Gold));
            p.Children.Add(immediateCrashOffers);
            p.Children.Add(Theme.Text("Fresh fatal crash offers normally wait until the game exits and appear in both Easy and Expert. Immediate offers are optional. A normal exit, an Ensure or an unrelated crash file does not create an offer. Nothing is uploaded.", 12, Theme.Muted));
            p.Children.Add(crashEvidenceSummary);
            p.Children.Add(includeCrash);
            // Timing changes are written at once. The crash checkbox only invalidates the draft,
            // since including crash evidence changes report content.
            immediateCrashOffers.Checked += (_, _) => SaveCrashOfferTiming();
            immediateCrashOffers.Unchecked += (_, _) => SaveCrashOfferTiming();
            includeCrash.Checked += (_, _) => InvalidateDiagnostic();
            includeCrash.Unchecked += (_, _) => InvalidateDiagnostic();
            p.Children.Add(Theme.Text("Describe what you did, what you expected and what happened.", 13, Theme.Muted));
            p.Children.Add(diagnosticSteps);
            p.Children.Add(diagnosticPlan);
            p.Children.Add(Theme.Text("Profile settings are validated and labelled as a plan. Raw logs, saves, paths and device IDs are excluded from the structured facts.", 12, Theme.Muted));
            p.Children.Add(includePrivateLog);
            p.Children.Add(Theme.Text("Optional private section: only matching co-op lines from the latest bounded log tail, possibly a previous run. The full redacted excerpt appears below and is included in JSON and text exports. Review every line; redaction may not remove every personal detail. XML, dumps and saves are excluded.", 12, Theme.Muted));
            // diagnosticSave is assigned inside the call so the field refers to this button. It is
            // disabled right after, until a report is prepared.
            p.Children.Add(Buttons(Button("Prepare report", () => _ = PrepareDiagnosticAsync()),
                diagnosticSave = Button("Save report…", SaveDiagnostic)));
            diagnosticSave.IsEnabled = false;
            p.Children.Add(diagnostics);
            // These handlers make edits to the steps, plan, session-events, profile text and
            // private-log inputs invalidate the draft.
            diagnosticSteps.TextChanged += (_, _) => InvalidateDiagnostic();
            diagnosticPlan.Checked += (_, _) => InvalidateDiagnostic();
            diagnosticPlan.Unchecked += (_, _) => InvalidateDiagnostic();
            useSessionEvents.Checked += (_, _) => InvalidateDiagnostic();
            useSessionEvents.Unchecked += (_, _) => InvalidateDiagnostic();
            profileText.TextChanged += (_, _) => InvalidateDiagnostic();
            includePrivateLog.Checked += (_, _) => InvalidateDiagnostic();
            includePrivateLog.Unchecked += (_, _) => InvalidateDiagnostic();
            p.Children.Add(Theme.Card(Theme.Help("High-resolution recording", "Recording sessions need at least 1920 × 1080 native pixels. This launch prepares a larger window at Medium quality. Check the actual client and capture source before starting OBS; stop if either is smaller. Restore the compact startup preference after capture. No recording starts automatically.")));
            p.Children.Add(Buttons(
                Button("Prepare app recording view", PrepareAppRecordingView),
                Button("Restore app view", RestoreAppView)));
            p.Children.Add(Button("Launch 1080p recording session ↗", () => _ = LaunchAsync(true)));
            p.Children.Add(Buttons(
                Button("Visions bugboard ↗", () => Process.Start(new ProcessStartInfo("https://zenrafen.example/bugs.html?game=visions-of-mana#new-report") { UseShellExecute = true })),
                Button("Private crash report ↗", () => Process.Start(new ProcessStartInfo("https://zenrafen.example/crash-report.html?game=visions-of-mana") { UseShellExecute = true }))));
            p.Children.Add(Theme.Text("Review your steps and every field before sharing. Private crash reports use a separate reviewed form; nothing is uploaded by this app.", 13, Theme.Gold));
            return p;
        }

        /// <summary>
        /// Each call bumps diagnosticRevision, which PrepareDiagnosticAsync compares after its
        /// background work, so a change during preparation keeps that result from becoming
        /// saveable. The changed-inputs message appears only when a draft existed. The null check
        /// covers calls made before the save button is assigned.
        /// </summary>
        private void InvalidateDiagnostic()
        {
            diagnosticRevision++;
            if (diagnosticDraft is not null)
            {
                diagnostics.Text = "Report inputs changed. Prepare a new report to review the current values.";
                footer.Text = "Report inputs changed. Prepare again before saving.";
            }
            diagnosticDraft = null;
            if (diagnosticSave is not null)
                diagnosticSave.IsEnabled = false;
        }

        /// <summary>
        /// Persists the crash-offer timing choice as a one-line file in the data folder.
        /// </summary>
        private void SaveCrashOfferTiming()
        {
            // Skipped while settings are loading, so setting the checkbox from saved settings does
            // not write the file back. Also skipped in preview mode.
            if (loadingSettings || preview) return;
            Guard(() =>
            {
                Writable();
                Directory.CreateDirectory(data);
                // The file holds "immediate" when the box is checked and "after-exit" otherwise,
                // each followed by a newline.
                File.WriteAllText(Path.Combine(data, "crash-offer-timing.txt"),
                    immediateCrashOffers.IsChecked is true ? "immediate\n" : "after-exit\n");
                footer.Text = "Crash offer timing saved for this companion. Nothing is sent.";
            });
        }

        /// <summary>
        /// checkingCrash keeps polls from overlapping. The root is captured first so a result can
        /// be dropped if the selected game changes during the await.
        /// </summary>
        private async Task PollCrashOffersAsync()
        {
            if (checkingCrash || preview) return;
            checkingCrash = true;
            var targetRoot = root;
            try
            {
                var (evidence, running) = await Task.Run(() =>
                {
                    // With no game root there is no observation, so running is false and only the
                    // watcher's check runs. An observed process is reported to the watcher before
                    // checking.
                    var observation = targetRoot is null ? null : GameProcessObservation.Read(targetRoot);
                    if (observation is not null) crashWatcher.ObserveProcess(observation);
                    return (crashWatcher.Check(false), observation is not null);
                }).ConfigureAwait(true);
                // The comparison ignores case, so a root differing only in letter case still
                // counts as the same game.
                if (!string.Equals(root, targetRoot, StringComparison.OrdinalIgnoreCase)) return;
                // Observe receives the evidence, whether the game is running and the chosen
                // timing. A null result means no new offer, and nothing changes.
                var fresh = crashOffers.Observe(evidence, running,
                    immediateCrashOffers.IsChecked is true ? CrashOfferTiming.Immediately : CrashOfferTiming.AfterGameExit);
                if (fresh is null) return;
                selectedCrash = fresh;
                // A fresh offer enables the crash checkbox but leaves it unchecked, so evidence
                // enters a report only after the user opts in. The draft is then invalidated
                // because its inputs changed.
                includeCrash.IsEnabled = true;
                includeCrash.IsChecked = false;
                crashEvidenceSummary.Text = "A fresh " + fresh.Type + " fingerprint is available for optional local review. XML and dumps are excluded.";
                crashNoticeText.Text = "An unexpected Visions of Mana crash was observed. Review a local report or dismiss this offer. Nothing was uploaded.";
                if (crashNotice is not null) crashNotice.Visibility = Visibility.Visible;
                InvalidateDiagnostic();
            }
            catch (Exception)
            {
                // Any failure only changes the summary text. The finally block still clears
                // checkingCrash so later polls can run.
                crashEvidenceSummary.Text = "Crash monitoring is unavailable for this observation. You can still prepare a normal local report.";
            }
            finally { checkingCrash = false; }
        }

        /// <summary>
        /// Shows the session's summary, or, when no session exists, explains that reports fall back
        /// to the latest log.
        /// </summary>
        private void RefreshCaptureState()
        {
            captureState.Text = diagnosticSession?.Snapshot().Summary ?? "Session collection is off. Latest-log reports may include a previous run.";
        }

        /// <summary>
        /// Order: check writability, resolve the game root, take a new captureRevision, then build
        /// the session off the UI thread.
        /// </summary>
        private async Task StartDiagnosticSessionAsync()
        {
            if (startingCapture) return;
            try
            {
                Writable();
                var target = Root();
                startingCapture = true;
                // ++captureRevision both takes a new number and invalidates any older start in
                // flight, which stops its own session when it resumes.
                var revision = ++captureRevision;
                // The checkbox is read on the UI thread before Task.Run, since WPF controls cannot
                // be read from the worker.
                var persist = saveLocalSession.IsChecked is true;
                var session = await Task.Run(() =>
                {
                    // With no observed game process this throws before any journal is created.
                    var observation = GameProcessObservation.Read(target)
                        ?? throw new InvalidOperationException("Start Visions of Mana before collecting a diagnostic session.");
                    DiagnosticJournal? journal = null;
                    // If the session constructor throws, the journal is disposed here, because
                    // nothing else holds it, and the error is rethrown.
                    try
                    {
                        // Only a local-save session gets a journal, capped at 64L * 1024 * 1024 =
                        // 67,108,864 bytes.
                        if (persist) journal = new DiagnosticJournal(data, 64L * 1024 * 1024);
                        return new DiagnosticSession(target, observation, journal);
                    }
                    catch { journal?.Dispose(); throw; }
                }).ConfigureAwait(true);
                // Example: pressing Stop collection during Task.Run raises captureRevision from 5
                // to 6. Revision 5 no longer matches, so the new session is stopped and the
                // cancellation message goes to the footer.
                if (revision != captureRevision || !string.Equals(root, target, StringComparison.OrdinalIgnoreCase))
                {
                    session.Stop();
                    throw new InvalidOperationException("Collection was cancelled or the selected game changed. Start again when ready.");
                }
                // The previous session is stopped before being replaced, so it does not keep
                // collecting.
                diagnosticSession?.Stop();
                diagnosticSession = session;
                captureRoot = target;
                // Checking useSessionEvents selects the new session's events for the next report.
                // InvalidateDiagnostic is still called explicitly, because no Checked event fires
                // if the box was already checked.
                useSessionEvents.IsChecked = true;
                InvalidateDiagnostic();
                RefreshCaptureState();
                footer.Text = persist
                    ? "Local diagnostic session started. Use Mark this moment for a visual issue."
                    : "Memory-only diagnostic session started.";
            }
            catch (Exception exception) { footer.Text = exception.Message; }
            finally { startingCapture = false; }
        }

        /// <summary>
        /// Skips when a poll is already running or there is no running session, so session is
        /// non-null past this check.
        /// </summary>
        private async Task PollDiagnosticSessionAsync()
        {
            if (pollingCapture || diagnosticSession?.Snapshot().Running != true) return;
            pollingCapture = true;
            var session = diagnosticSession;
            var target = captureRoot;
            try
            {
                // If the selected game changed since the session started, the session is stopped
                // without polling.
                if (!string.Equals(root, target, StringComparison.OrdinalIgnoreCase))
                {
                    session.Stop();
                    return;
                }
                // Poll receives a delegate rather than an observation, so the process is read on
                // the worker thread. A null capture root yields null.
                await Task.Run(() => session.Poll(() => target is null ? null : GameProcessObservation.Read(target))).ConfigureAwait(true);
            }
            catch (Exception)
            {
                // Any polling failure ends the session. The finally block clears the flag and
                // refreshes the summary in every case.
                session.Stop();
                captureState.Text = "Session collection stopped because the game observation is unavailable.";
            }
            finally
            {
                pollingCapture = false;
                RefreshCaptureState();
            }
        }

        /// <summary>
        /// Preparation copies every input on the UI thread, builds the report on a worker, then
        /// accepts it only if nothing changed meanwhile.
        /// </summary>
        private async Task PrepareDiagnosticAsync()
        {
            if (preparingDiagnostic) return;
            try
            {
                preparingDiagnostic = true;
                // The old draft is discarded and saving disabled at the start, so a failure leaves
                // nothing saveable.
                diagnosticDraft = null;
                if (diagnosticSave is not null) diagnosticSave.IsEnabled = false;
                var targetRoot = root;
                var steps = diagnosticSteps.Text;
                var includePlan = diagnosticPlan.IsChecked is true;
                var planText = profileText.Text;
                var revision = diagnosticRevision;
                var useSession = useSessionEvents.IsChecked is true;
                // Selecting session events without a session, or the crash box without a selected
                // crash, throws, and the message goes to the footer.
                DiagnosticSessionSnapshot? session = useSession
                    ? diagnosticSession?.Snapshot() ?? throw new InvalidOperationException("Start a diagnostic session before selecting its events.")
                    : null;
                var crash = includeCrash.IsChecked is true
                    ? selectedCrash ?? throw new InvalidOperationException("No fresh correlated crash is selected.")
                    : null;
                var includeExcerpt = includePrivateLog.IsChecked is true;
                // The plan is parsed only when it will be included. A parse error ends preparation
                // through the catch below.
                var plan = includePlan ? Profile.Parse(planText) : null;
                // Probes controller slots 0 to 3 and keeps only whether each returned a reading.
                // Example: one pad in slot 0 gives [true, false, false, false].
                var controllers = Enumerable.Range(0, 4).Select(i => XInput.Read(i) is not null).ToArray();
                footer.Text = "Preparing a local privacy-filtered report…";
                var draft = await Task.Run(() =>
                {
                    IReadOnlyList<string> diagnosticEvents = Array.Empty<string>();
                    string? privateLog = null;
                    // The log tail is read only when a game root is known and either no session
                    // supplies events or the excerpt is wanted. Example: with a session selected
                    // and the excerpt off, the log is not read and the event list stays empty.
                    if (targetRoot is not null && (session is null || includeExcerpt))
                    {
                        try
                        {
                            privateLog = Diagnostics.ReadTail(targetRoot).Text;
                            if (session is null) diagnosticEvents = Diagnostics.FilterEvents(privateLog);
                        }
                        catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
                        {
                            // A read failure is fatal only when the excerpt was requested.
                            // Otherwise the event list becomes the single marker
                            // "log_unavailable".
                            if (includeExcerpt)
                                throw new InvalidDataException("The private log excerpt is unavailable. Exclude it to prepare a normal report.");
                            diagnosticEvents = new[] { "log_unavailable" };
                        }
                    }
                    string? selectedLog = null;
                    if (includeExcerpt)
                    {
                        // An excerpt needs a game folder. Without one this throws, even though no
                        // log was read.
                        if (targetRoot is null)
                            throw new InvalidDataException("Choose the Visions game folder before including a private excerpt.");
                        selectedLog = privateLog;
                    }
                    // selectedLog stays null unless the excerpt was requested, even when the log
                    // was read for events.
                    return Diagnostics.PrepareReport(targetRoot, controllers, diagnosticEvents, steps, plan, session, crash, selectedLog);
                }).ConfigureAwait(true);
                // The review text is shown even when the check below rejects the draft.
                diagnostics.Text = draft.ReviewText;
                // Besides the revision, this compares the root and the copied inputs with the
                // controls. The profile text counts only when the plan was included, and any
                // mismatch leaves the draft unsaved.
                if (revision != diagnosticRevision || !string.Equals(root, targetRoot, StringComparison.OrdinalIgnoreCase)
                    || diagnosticSteps.Text != steps || diagnosticPlan.IsChecked is true != includePlan
                    || useSessionEvents.IsChecked is true != useSession
                    || includePlan && profileText.Text != planText)
                {
                    footer.Text = "Report options changed while preparing. Prepare again before saving.";
                    return;
                }
                diagnosticDraft = draft;
                // Saving is enabled only outside preview mode.
                if (diagnosticSave is not null) diagnosticSave.IsEnabled = !preview;
                footer.Text = "Local report prepared. Review your steps and the preview before saving or sharing.";
            }
            catch (Exception exception) { footer.Text = exception.Message; }
            finally { preparingDiagnostic = false; }
        }
    }
}
