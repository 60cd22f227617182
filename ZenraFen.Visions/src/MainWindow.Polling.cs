/*
 * Runs the main window's timer-driven view of the running game and controllers, along with report
 * saving, resizing for capture, and the help and support pages. Each Poll reads the game process,
 * log-based join roles and four XInput slots. Every eighth Poll also refreshes diagnostics, crash
 * offers, device catalogues and the probe and party state taken from the log. A change of observed
 * process id clears the cached roles, snapshot, party and runtime state and resets the session
 * start that later log reads receive. Closing is refused while an install is busy, and after close
 * the timer, controller catalogue and diagnostic session are shut down.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using System.Text;

namespace ZenraFen;

public sealed partial class MainWindow : Window
{
    private sealed record ModelDisplayDocument(int Schema, bool Enabled, string Labels);
    private sealed record ControlsDevice(string Key, string Label, ZenraFen.Input.InputDevice? Device = null, int? GameSlot = null)
    {
        /// <summary>
        /// WPF list controls with no template or display path show ToString, so overriding it makes
        /// these items appear by their label.
        /// </summary>
        public override string ToString() => Label;
    }
    private void SaveDiagnostic()
    {
        Writable();
        // Saving needs a draft prepared beforehand; without one the method throws rather than
        // opening the dialog.
        var report = diagnosticDraft ?? throw new InvalidOperationException("Prepare the current report before saving.");
        var dialog = new SaveFileDialog
        {
            FileName = "mana-visions-" + report.ReportId + ".mana-report.json",
            Filter = "Mana diagnostic report (*.mana-report.json)|*.mana-report.json|Text report (*.txt)|*.txt"
        };
        // A cancelled or closed dialog returns before any write, so the footer keeps its previous
        // message.
        if (dialog.ShowDialog(this) != true) return;
        // FilterIndex is 1-based, so 2 selects the text filter and writes ReviewText; index 1, or
        // anything else, writes the JSON form.
        File.WriteAllText(dialog.FileName,
            dialog.FilterIndex == 2 ? report.ReviewText : report.ToJson(),
            new UTF8Encoding(false));
        footer.Text = "Local report saved. Nothing was uploaded.";
    }
    private void PrepareAppRecordingView()
    {
        // Bounds are captured only on the first prepare, so a second prepare cannot overwrite the
        // remembered size with the already enlarged one.
        if (recordingBounds is null)
        {
            recordingWindowState = WindowState;
            // When the window is maximized or minimized, Left/Top/Width/Height do not describe its
            // normal placement, so RestoreBounds is stored instead.
            recordingBounds = WindowState == WindowState.Normal
                ? new Rect(Left, Top, Width, Height)
                : RestoreBounds;
        }
        // Width and Height are in device-independent units, so the physical pixel targets are
        // divided by the DPI scale; at 150% scale, 1984 / 1.5 ≈ 1322.7 units renders about 1984
        // physical pixels wide.
        var dpi = VisualTreeHelper.GetDpi(this);
        // The window is switched to Normal first so the new size applies to the visible window,
        // not only to its restore size.
        WindowState = WindowState.Normal;
        // Math.Max keeps the result at or above MinWidth/MinHeight, even on high-DPI screens where
        // the division would give less.
        Width = Math.Max(MinWidth, 1984 / dpi.DpiScaleX);
        Height = Math.Max(MinHeight, 1176 / dpi.DpiScaleY);
        footer.Text = "Larger app view prepared. Verify at least 1920 × 1080 physical client pixels and the actual capture preview. No recording started.";
    }
    private void RestoreAppView()
    {
        if (recordingBounds is not { } bounds)
        {
            footer.Text = "No prepared app view to restore.";
            return;
        }
        // The saved bounds are applied in Normal state, and the saved state is set again
        // afterwards, so a window prepared while maximized returns maximized with its old normal
        // bounds as the restore size.
        WindowState = WindowState.Normal;
        Left = bounds.Left;
        Top = bounds.Top;
        Width = bounds.Width;
        Height = bounds.Height;
        WindowState = recordingWindowState;
        // Clearing the bounds lets the next prepare capture the window as it is then.
        recordingBounds = null;
        footer.Text = "Previous app view restored. Game startup preferences are managed separately.";
    }
    private FrameworkElement HelpPage()
    {
        var page = Theme.Stack();
        Theme.Title(page, "A clear way forward.", "Unofficial project · your own Windows Steam copy is required.");
        page.Children.Add(Theme.Card(Theme.Text("Controlled local tests cover separate party roles, protected switching, shared camera and a complete single-player return. Physical controllers, streaming clients and full Alpha.8 acceptance remain separate Visions checks. This is an experimental development candidate.", 14, Theme.Gold, false)));
        page.Children.Add(Theme.Card(Theme.Help("Install, disable and remove",
            "Extract the whole Windows x64 folder and keep payload and DLL files beside ZenraFen.Visions.exe. Close the game first. Install checks the recorded shipping EXE SHA256, every payload hash and existing loader conflicts. Manage installation can disable this probe or remove unchanged manifest-owned files. Changed files stop automatic removal. Original game EXE, saves and settings are never included in this package. Native autosaves can still occur.")));
        page.Children.Add(Theme.Card(Theme.Help("Devices and joining",
            "On Play, choose Change devices and apply your two-player route with the game closed. Load your existing party save, then press controller Start / Options / + to join. F8 also joins and leaves manually. Device manager opens a live monitor and optional model labels. A fresh in-game reader supplies game-side slots; system device names remain separate observations. Physical Xbox, PlayStation through Steam Input, Switch mappings and Steam Link still need separate Visions tests.")));
        // Emblem selection runs inside Guard, like the other UI actions.
        page.Children.Add(Theme.Card(Branding.Choices(choice => Guard(() => SelectEmblem(choice)))));
        page.Children.Add(CompatibilityStrip.Create());
        return page;
    }

    private FrameworkElement SupportPage()
    {
        var page = Theme.Stack();
        Theme.Title(page, "A little help, when needed.", "Review a local report, get setup help or support the project.");

        var report = Theme.Stack();
        report.Children.Add(Theme.Text("Crash reports and troubleshooting", 18, bold: true));
        report.Children.Add(Theme.Text("Prepare a local report with your app version, observed game build and the steps that failed. Review every field before saving or sharing. Crash offers normally appear after the game exits; immediate offers are optional. Nothing is uploaded automatically.", 13, Theme.Muted, false));
        report.Children.Add(Buttons(
            Button("Prepare a local report", () =>
            {
                Navigate("Diagnostics");
                footer.Text = "Add your steps, prepare the report, then review it before saving.";
            }),
            Button("Private crash report ↗", () => Process.Start(new ProcessStartInfo("https://zenrafen.example/crash-report.html?game=visions-of-mana") { UseShellExecute = true })),
            Button("Visions bugboard ↗", () => Process.Start(new ProcessStartInfo("https://zenrafen.example/bugs.html?game=visions-of-mana#new-report") { UseShellExecute = true }))));
        report.Children.Add(Theme.Text("The private form requires your own explicit file selection, review and Send action. Saves, game binaries, raw crash XML and dumps are excluded from companion exports.", 12, Theme.Gold, false));
        page.Children.Add(Theme.Card(report));

        var community = Theme.Stack();
        community.Children.Add(Theme.Text("Stay with the Mana community", 18, bold: true));
        community.Children.Add(Buttons(
            Button("Mana Co-op Discord ↗", () => Process.Start(new ProcessStartInfo("https://discord.gg/EXAMPLE") { UseShellExecute = true })),
            Button("Open Parsec setup", () => Navigate("Parsec")),
            Button("Support on Patreon ↗", () => Process.Start(new ProcessStartInfo("https://www.patreon.com/example-creator") { UseShellExecute = true }))));
        community.Children.Add(Theme.Text("Parsec streams your local co-op session through its separate app. Sign-in, guest approval and remote access stay under your control in Parsec.", 13, Theme.Muted, false));
        page.Children.Add(Theme.Card(community));
        return page;
    }

    /// <summary>
    /// The whole poll runs inside Guard, and TimerTick calls it on each tick.
    /// </summary>
    private void Poll() => Guard(() =>
    {
        // Without a game root nothing is read, so found stays 0 and is treated as "no game
        // running".
        var gameProcess = root is null ? null : GameProcessObservation.Read(root);
        var found = gameProcess?.ProcessId ?? 0;
        padProcess = gameProcess;
        // This also fires when the game exits (found drops to 0) or a new process appears, so
        // nothing observed in one session carries into the next.
        if (found != observedPid)
        {
            observedPid = found;
            currentRoles = null;
            snapshot = null;
            party = null;
            runtimeState = default;
            // The session start comes from the process start time. With no process it falls back
            // to the current time.
            sessionStart = gameProcess?.StartedUtc ?? DateTime.UtcNow;
        }
        // Roles are recomputed on every poll and only when there is a process, a root and an Enabled
        // mod state; in any other case they become null.
        currentRoles = found > 0 && root is not null && inspection.State == ModState.Enabled
            ? NativeRolesSnapshot.ReadLog(Path.Combine(root, "UE4SS.log"), found, sessionStart, inspection.Version)
            : null;
        joinedRoles.Text = currentRoles?.Message ?? "Joined character roles: no current game observation.";

        // The game-side pad reader is passed the full path of the shipping executable next to the
        // root and runs only for a known game in Enabled state.
        observedGamePads = root is null || !knownGame || inspection.State != ModState.Enabled
            ? null
            : gamePadReader.Read(padProcess, Path.GetFullPath(Path.Combine(root, "VisionsofMana-Win64-Shipping.exe")), null);

        // Bit i is set for each connected XInput index; pads at 0 and 2 give 0b101 = 5.
        var systemMask = 0;
        for (var controllerIndex = 0; controllerIndex < 4; controllerIndex++)
        {
            var pad = XInput.Read(controllerIndex);
            if (pad is not null) systemMask |= 1 << controllerIndex;
            // A missing pad stores null, not 0, so "no pad" stays distinct from "no buttons held".
            systemPadButtons[controllerIndex] = pad is null ? null : (uint)pad.Value.Pad.Buttons;
            // Axis bars are updated only when the first bar for that controller exists.
            if (deviceAxes[controllerIndex, 0] is not null)
            {
                // A disconnected pad yields six zeros so its bars fall back to empty. Triggers are
                // scaled from 0–255 to 0–1, so 128 becomes about 0.502.
                var axes = pad is null
                    ? new double[6]
                    : [XInput.Axis(pad.Value.Pad.LX), XInput.Axis(pad.Value.Pad.LY), XInput.Axis(pad.Value.Pad.RX), XInput.Axis(pad.Value.Pad.RY), pad.Value.Pad.LeftTrigger / 255.0, pad.Value.Pad.RightTrigger / 255.0];
                // Stick axes are signed, and the bars show only magnitude, so Abs is applied.
                for (var axis = 0; axis < 6; axis++) deviceAxes[controllerIndex, axis].Value = Math.Abs(axes[axis]);
            }
            slots[controllerIndex].Text = pad is null
                ? $"System XInput {controllerIndex} · no system input"
                : $"System XInput {controllerIndex} · {ZenraFen.Input.ControllerIdentity.SlotName(models, controllerIndex)} · detected · {XInput.Buttons(pad.Value)}\nLeft {XInput.Axis(pad.Value.Pad.LX):F2}, {XInput.Axis(pad.Value.Pad.LY):F2} · Right {XInput.Axis(pad.Value.Pad.RX):F2}, {XInput.Axis(pad.Value.Pad.RY):F2} · Triggers {pad.Value.Pad.LeftTrigger}/255, {pad.Value.Pad.RightTrigger}/255";
            // In C# the shift binds tighter than &, so each mask test checks bit controllerIndex
            // only.
            slots[controllerIndex].Text +=
                  (observedGamePads is not null
                      ? $"\nGAME slot {controllerIndex}" + ((observedGamePads.ConnectedMask & 1 << controllerIndex) != 0
                          ? $" · input detected · Start {((observedGamePads.StartsMask & 1 << controllerIndex) != 0 ? "held" : "released")}"
                          : " · no current game input")
                      : "\nGAME input: no fresh sample");
        }
        lastSystemPadMask = systemMask;
        gamePadSummary.Text = observedGamePads?.Message ?? "Game-side controller slots: unknown. A fresh reader from the current Visions process is required.";

        RefreshPlayStatus();
        PollIdentification();
        // With a post-increment, the slow path runs when the counter, before it is incremented, is
        // a multiple of 8. That is one poll in eight, and the first poll when the counter starts
        // at 0.
        if (ticks++ % 8 != 0) return;
        PollDiagnosticSessionAsync();
        PollCrashOffersAsync();
        RefreshDeviceChoices(systemMask, Installer.Running());
        namedDesktop = ZenraFen.Input.DeviceCatalog.Desktop();
        var engine = Path.Combine(AppContext.BaseDirectory, "SDL3.dll");
        // The catalogue is created lazily and only when SDL3.dll sits beside the app. While the
        // file is missing, creation is retried on each slow poll.
        if (catalog is null && File.Exists(engine)) catalog = new ZenraFen.Input.ControllerCatalog(engine);
        // With no catalogue, models keeps its previous value, which feeds the slot names and
        // inventory text.
        if (catalog is not null) models = catalog.Read();
        deviceSummary.Text = string.Join(" · ", namedDesktop.Select(d => d.Name)) + "\n" + (models.Count == 0
            ? "Controller model catalogue unavailable; system XInput is shown in Expert → Devices."
            : ZenraFen.Input.ControllerIdentity.Inventory(models));
        RefreshModelDisplay();
        RefreshControlsDevices();
        // Probe, snapshot and party are refreshed only while a game runs. Otherwise they keep the
        // values left by the reset at a process change.
        if (found > 0 && root is not null)
        {
            runtimeState = ProbeRuntime.Read(root, sessionStart);
            snapshot = ProbeSnapshot.ReadLog(Path.Combine(root, "UE4SS.log"), sessionStart);
            party = ProbeParty.ReadLog(Path.Combine(root, "UE4SS.log"), sessionStart, snapshot);
        }
        nativeSessionSummary.Text = (found > 0 && root is not null
            ? NativeSessionState.ReadLog(Path.Combine(root, "UE4SS.log"), sessionStart)
            : null)?.Message ?? "No current native join observed. F8 toggles native join and manual leave. Optional F7/F10 diagnostics are available.";
        recoveryStatus.Text = (found > 0 && root is not null
            ? NativeInputRecovery.ReadLog(Path.Combine(root, "UE4SS.log"), found, sessionStart)
            : null)?.Message ?? "No current input recovery observation.";
        // The recovery status is appended so both observations show in one block.
        nativeSessionSummary.Text += "\n" + recoveryStatus.Text;
        partySummary.Text = party?.Summary ?? "Party inspection: no current completed observation.";
        // Each actor line lists its array, index and class, adds a marker for the active pawn and
        // states whether its world matched, with any references below.
        partyDetails.Text = party is null
            ? "Party actor links have not been observed in this session. Use optional F9 to inspect the current party."
            : $"Snapshot {party.Sequence} · {party.ValidFigures} valid party figures · {party.WorldLinks} matching world links\n" +
              string.Join("\n", party.Actors.Select(a => $"{a.Array} [{a.Index}]: {a.Class}{(a.ActivePawn ? " · active native pawn" : "")} · world {(a.SameWorld ? "matched" : "unverified")}" +
              (a.References.Count == 0 ? "" : "\n  " + string.Join(" · ", a.References.Select(r => $"{r.Key}: {r.Value}"))))) +
              (party.Truncated ? "\nBounded inspection reached a retention limit; discovery remains incomplete." : "") +
              "\nObserved figures and controller presence do not join human roles.";
        var window = found > 0 && root is not null ? GameWindowObservation.Read(root) : null;
        nativeWindow.Text = window is null
            ? "Native client size and DPI: no current game window observed."
            : $"Observed native client: {window.ClientWidth} × {window.ClientHeight} physical pixels · window DPI {window.WindowDpi}. Quality preset still needs native verification.";
        probeSummary.Text = snapshot is null
            ? ProbeRuntime.Message(runtimeState)
            : $"Snapshot {snapshot.Sequence} · actual local players: {snapshot.LocalPlayers}\n"
              + string.Join("\n", snapshot.Players.Select(p => $"Local player {p.Index}: {p.Controller}\nPawn: {p.Pawn}\nCamera: {p.Camera}"))
              + (snapshot.Error.Length == 0 ? "" : "\n" + snapshot.Error);
        // When a snapshot exists, its text would otherwise hide these four problem runtime states,
        // so their message is put in front of it.
        if (snapshot is not null && runtimeState is ProbeRuntimeState.Missing or ProbeRuntimeState.Unreadable or ProbeRuntimeState.TooLarge or ProbeRuntimeState.Stale)
            probeSummary.Text = ProbeRuntime.Message(runtimeState) + "\n\n" + probeSummary.Text;
    });

    private void StandardModeClick(object sender, RoutedEventArgs e) => SetMode(false);

    private void ExpertModeClick(object sender, RoutedEventArgs e) => SetMode(true);

    private void ReviewCrash()
    {
        // The Diagnostics page is shown and the crash checkbox ticked before preparation starts,
        // so the new draft includes the crash.
        Navigate("Diagnostics");
        includeCrash.IsChecked = true;
        PrepareDiagnosticAsync();
    }

    private void DismissCrash()
    {
        if (crashNotice is not null) crashNotice.Visibility = Visibility.Collapsed;
        selectedCrash = null;
        includeCrash.IsChecked = false;
        // The checkbox is disabled as well as cleared, so the dismissed crash cannot be included
        // again from the UI.
        includeCrash.IsEnabled = false;
        crashEvidenceSummary.Text = "Crash offer dismissed. Nothing was sent.";
        // The crash selection behind the draft has changed, so the current diagnostic is
        // invalidated.
        InvalidateDiagnostic();
    }

    private void DeviceChoiceChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes raised while applyingDeviceChoices is set are ignored, so changes made
        // by code do not count as user edits.
        if (applyingDeviceChoices) return;
        deviceChoicesEdited = true;
        devicePlanNote.Text = "Unsaved device choices. Automatic replacement waits until you save.";
    }

    private void TimerTick(object? sender, EventArgs e) => Poll();

    private void WindowClosed(object? sender, EventArgs e)
    {
        // The timer stops first, so no Poll runs against the catalogue after it is disposed.
        timer.Stop();
        catalog?.Dispose();
        diagnosticSession?.Stop();
    }

    private void WindowClosing(object? sender, CancelEventArgs e)
    {
        // While busy, closing is cancelled and the user is told to wait; otherwise the window
        // closes normally.
        if (!busy) return;
        e.Cancel = true;
        footer.Text = "Please wait for verified installation to finish.";
    }

    private void LoadDeviceChoices()
    {
        var assignment = InputAssignment.Load(Path.Combine(data, "input.ini"));
        plannedSteamMask = assignment.SteamMask;
        // Mode index: 0 means two players on one controller, 1 means two controllers, 2 adds a
        // third player on one controller, and 3 adds a third player with two controllers.
        mode.SelectedIndex = assignment.ThirdPlayer
            ? assignment.TwoControllers ? 3 : 2
            : assignment.TwoControllers ? 1 : 0;
        // Saved slot numbers are used directly as combo indices, so each combo's item order must
        // match the slot numbering.
        first.SelectedIndex = assignment.Player1Slot;
        second.SelectedIndex = assignment.Player2Slot;
        third.SelectedIndex = assignment.Player3Slot;
    }
}
