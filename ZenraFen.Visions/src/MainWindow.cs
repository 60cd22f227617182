/*
 * Builds the parts of the launcher window that attach display-only model labels to controller
 * slots, bind two live controllers to Player 1 and Player 2, list devices on the controls page and
 * save input recovery for the next game. Label choices travel as model keys stored in combo box
 * tags into a ControllerModelLabels. SaveModelDisplay writes that object as JSON in the data
 * folder and only then updates the in-memory labels and refreshes the orange estimate text. The
 * connected-slot mask comes from the game pad sample when one exists and otherwise from
 * lastSystemPadMask, in both RefreshModelDisplay and RefreshControlsDevices. While
 * modelDisplayFileValid is false, SaveModelDisplay throws and the display save buttons start
 * disabled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ZenraFen.Input;

namespace ZenraFen;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Labels currently in effect for display; SaveModelDisplay replaces this reference only after
    /// the file has been written.
    /// </summary>
    ControllerModelLabels displayLabels = new();
    /// <summary>
    /// Decides whether the two orange estimate text blocks are visible or collapsed.
    /// </summary>
    bool showModelEstimates;
    /// <summary>
    /// When false, an existing display-settings file is kept as it is: SaveModelDisplay throws and
    /// the save buttons start disabled.
    /// </summary>
    bool modelDisplayFileValid = true;
    /// <summary>
    /// Fallback bitmask of connected system slots, where bit n stands for slot n; used only when
    /// observedGamePads is null.
    /// </summary>
    int lastSystemPadMask;
    /// <summary>
    /// Estimate text for the Play page; RefreshModelDisplay writes the same text here and to the
    /// Devices copy below.
    /// </summary>
    readonly TextBlock modelEstimatesPlay = new() { Foreground = Theme.Brush("#F2B45B"), Margin = new Thickness(0, 0, 0, 8) };
    readonly TextBlock modelEstimatesDevices = new() { Foreground = Theme.Brush("#F2B45B"), Margin = new Thickness(0, 0, 0, 8) };
    readonly ComboBox controlsDevice;
    readonly ContentControl controlsBody;
    FrameworkElement? keyboardControls;
    NativePadSample? observedGamePads;
    NativePadIdentification? identifyingPad;
    SystemPadIdentification? identifyingSystemPad;
    readonly uint?[] systemPadButtons;
    DateTime identifyUntil;
    readonly TextBlock identificationStatus;
    readonly Button identifyGamePad;
    readonly Button cancelIdentification;
    readonly StatusBadge gameBadge;
    readonly StatusBadge modBadge;
    readonly TextBlock gameDetail;
    readonly TextBlock installDetail;
    readonly TextBlock playHint;
    readonly TextBlock[] playerKind;
    readonly TextBlock[] playerDevice;
    readonly TextBlock[] playerSession;
    readonly ContentControl[] playerArt;
    readonly TextBlock playRoute;
    readonly TextBlock detectedOnPlay;
    IReadOnlyList<InputDevice> namedDesktop;
    NativeRolesSnapshot currentRoles;
    NativeInputRoute? playAppliedRoute;
    string? playRouteError;
    readonly ProgressBar[,] deviceAxes;
    readonly Button easyMode;
    readonly Button expertMode;
    readonly bool preview;
    readonly string data;
    readonly StackPanel nav;
    readonly ContentControl page;
    readonly ContentControl emblem;
    readonly ScrollViewer scroller;
    int emblemChoice;
    readonly TextBlock footer;
    readonly TextBlock gameState;
    readonly TextBlock installState;
    readonly TextBlock deviceSummary;
    readonly TextBlock probeSummary;
    readonly TextBlock[] slots;
    readonly TextBlock nativeWindow;
    readonly TextBlock gamePadSummary;
    readonly NativePadHeartbeatReader gamePadReader;
    ProcessImageObservation? padProcess;
    Process? physicalPadObserver;
    readonly TextBlock partySummary;
    readonly TextBlock partyDetails;
    readonly TextBlock joinedRoles;
    readonly TextBlock nativeSessionSummary;
    readonly Button install;
    readonly Button launch;
    readonly DispatcherTimer timer;
    readonly TextBox profileText;
    readonly Dictionary<string, TextBox> cameraFields;
    readonly TextBlock cameraApplied;
    readonly TextBlock cameraDraft;
    readonly Dictionary<string, string> keyboardDraft;
    readonly Dictionary<string, Button> keyboardButtons;
    readonly TextBlock keyboardStatus;
    readonly CheckBox inputRecovery;
    readonly TextBlock recoveryStatus;
    readonly TextBox diagnostics;
    readonly TextBox diagnosticSteps;
    readonly CheckBox diagnosticPlan;
    readonly CheckBox includePrivateLog;
    DiagnosticEnvelope? diagnosticDraft;
    Button diagnosticSave;
    bool preparingDiagnostic;
    readonly TextBlock captureState;
    readonly CheckBox useSessionEvents;
    readonly CheckBox saveLocalSession;
    DiagnosticSession? diagnosticSession;
    string? captureRoot;
    bool pollingCapture;
    bool startingCapture;
    int captureRevision;
    int diagnosticRevision;
    readonly CrashWatcher crashWatcher;
    readonly CrashOfferQueue crashOffers;
    readonly TextBlock crashNoticeText;
    readonly TextBlock crashEvidenceSummary;
    readonly CheckBox immediateCrashOffers;
    readonly CheckBox includeCrash;
    FrameworkElement? crashNotice;
    CrashEvidence? selectedCrash;
    bool checkingCrash;
    bool loadingSettings;
    ControllerCatalog? catalog;
    IReadOnlyList<InputDevice> models;
    string? root;
    ModInspection? inspection;
    bool knownGame;
    bool busy;
    bool advanced;
    bool applyingDeviceChoices;
    bool deviceChoicesEdited;
    int plannedSteamMask;
    readonly TextBlock devicePlanNote;
    readonly TextBlock appliedRouteNote;
    int ticks;
    DateTime sessionStart;
    int observedPid;
    ProbeSnapshot? snapshot;
    ProbeParty? party;
    Rect? recordingBounds;
    WindowState recordingWindowState;
    ProbeRuntimeState? runtimeState;
    readonly ComboBox mode;
    readonly ComboBox first;
    readonly ComboBox second;
    readonly ComboBox third;
    readonly Dictionary<string, FrameworkElement> pages;
    readonly string[] basic;
    readonly string[] expert;

    /// <summary>
    /// Path of the display-settings JSON inside the data folder; every label save writes here.
    /// </summary>
    string ModelDisplayPath => Path.Combine(data, "controller-model-display.json");

    /// <summary>
    /// Serializes labels and the visibility flag as a version 1 document, writes the file, then
    /// adopts the values in memory and refreshes the Play and Devices views.
    /// </summary>
    void SaveModelDisplay(ControllerModelLabels labels, bool enabled)
    {
        Writable();
        // Refuses to replace a file flagged for review; the dialog's save and the bind button
        // catch this exception and show its message.
        if (!modelDisplayFileValid) throw new InvalidDataException("Existing display settings are preserved for review.");
        var contents = JsonSerializer.Serialize(
            new ModelDisplayDocument(1, enabled, labels.Serialize()));
        Directory.CreateDirectory(data);
        // A unique temporary name per call (a Guid in "N" form is 32 hex digits without hyphens),
        // so two saves never write to the same temporary file.
        var temporary = ModelDisplayPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // UTF-8 without a byte order mark; the file is complete before it replaces anything.
            File.WriteAllText(temporary, contents, new UTF8Encoding(false));
            // Overwrite is true, so the finished temporary file takes the place of the existing
            // settings and a partly written file never does.
            File.Move(temporary, ModelDisplayPath, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
        // Memory is updated only after the move succeeds, so a failed write leaves the previous
        // labels and visibility in effect.
        displayLabels = labels;
        showModelEstimates = enabled;
        RefreshModelDisplay();
        RefreshPlayStatus();
    }

    /// <summary>
    /// Builds an expander with two label pickers that ResolveModelLabels fills from the route and
    /// secondary selections. The out refresh delegate lets the caller re-evaluate button states and
    /// labels later.
    /// </summary>
    FrameworkElement PlayerModelLabels(ComboBox route, ComboBox secondary, TextBlock feedback, out Action refresh)
    {
        var panel = Theme.Stack(0);
        panel.Children.Add(Theme.Text("Match the detected controller you use to each game slot. Recheck with Identify game slot after reconnecting. These labels also choose the controller illustrations; they do not change routing.", 12, Theme.Muted));
        var firstLabel = Theme.Text("PLAYER 1 DEVICE", 10, Theme.Muted, true);
        var labelFirst = new ComboBox { Margin = new Thickness(0, 4, 0, 10) };
        var labelSecond = new ComboBox { Margin = new Thickness(0, 4, 0, 10) };
        panel.Children.Add(firstLabel); panel.Children.Add(labelFirst);
        panel.Children.Add(Theme.Text("PLAYER 2 DEVICE", 10, Theme.Muted, true));
        panel.Children.Add(labelSecond);
        // Either routing combo changing re-resolves both pickers, so the labels follow the current
        // slot choice.
        route.SelectionChanged += (_, _) => ResolveModelLabels(route, secondary, labelFirst, labelSecond, firstLabel);
        secondary.SelectionChanged += (_, _) => ResolveModelLabels(route, secondary, labelFirst, labelSecond, firstLabel);
        var save = Button("Remember player device labels", () =>
        {
            var first = SelectedModelLabel(labelFirst);
            var second = SelectedModelLabel(labelSecond);
            // Rejects a missing choice or the same entry for both players.
            if (first is null || second is null || first == second)
            { feedback.Text = "Choose different matching devices for Player 1 and Player 2."; return; }
            // Sets slots 0 and 1 on a copy of the current labels, so a failed save leaves them in
            // effect; slots 2 and 3 keep their remembered keys, and visibility keeps its current value.
            var labels = ControllerModelLabels.Parse(displayLabels.Serialize());
            labels.Set(0, first.Key);
            labels.Set(1, second.Key);
            SaveModelDisplay(labels, showModelEstimates);
            feedback.Text = $"Player 1 matched with {first.Label}; Player 2 matched with {second.Label}. Selected slots, roles and routes were not changed.";
        });
        save.IsEnabled = !preview && modelDisplayFileValid;
        panel.Children.Add(save);
        panel.Children.Add(Theme.Text("Safe to remember while the game runs. A chosen label is your match to the reported model; it is separate from the live game slot.", 11, Theme.Muted));
        var bindingStatus = Theme.Text("", 12, Theme.Muted);
        var bind = Button("Bind selected devices to Player 1 and Player 2", () =>
        {
            var first = SelectedModelLabel(labelFirst);
            var second = SelectedModelLabel(labelSecond);
            if (first is null || second is null || first == second)
            { feedback.Text = "Choose different live controllers for Player 1 and Player 2."; return; }
            try
            {
                Writable();
                // Builds the exact bindings from the observed slots of the two chosen keys; any
                // failure here stops the step before either settings file is written.
                var bindings = CoDeviceBindings.From(ObservedSlot(first.Key), ObservedSlot(second.Key));
                // Replaces all four labels: slots 0 and 1 get the chosen keys and slots 2 and 3
                // are cleared. The label file is written before the binding settings.
                SaveModelDisplay(new ControllerModelLabels([first.Key, second.Key, null, null]), showModelEstimates);
                CoDeviceBindingSettings.Save(data, bindings);
                feedback.Text = $"Exact bindings saved: Player 1=XInput slot {bindings.First}, Player 2=XInput slot {bindings.Second}. The next game uses the physical roles of those devices, even if another controller is active. These bindings are not joined until that game starts.";
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or InvalidDataException or ArgumentOutOfRangeException)
            { feedback.Text = ex.Message; }
        });
        var applied = Button("Use applied game slots without model binding", () =>
        {
            // Removes the saved binding, then re-resolves the pickers so they reflect the applied
            // slots again.
            CoDeviceBindingSettings.Unlink(data);
            ResolveModelLabels(route, secondary, labelFirst, labelSecond, firstLabel);
            feedback.Text = "Model binding released. Native roles are configured only after a session is joined.";
        });
        // Preview mode disables both binding buttons at creation; refresh re-evaluates them later.
        bind.IsEnabled = applied.IsEnabled = !preview;
        ResolveModelLabels(route, secondary, labelFirst, labelSecond, firstLabel);
        panel.Children.Add(bindingStatus);
        panel.Children.Add(bind);
        panel.Children.Add(applied);
        refresh = () =>
        {
            // While DeviceControllersMatter reports true, all three buttons are disabled, whatever
            // the preview or file state.
            if (DeviceControllersMatter())
            {
                bindingStatus.Text = "Games use controllers while camera or physical roles are configured. This changes before sign-in, explicit join, invite creation, or acceptance.";
                bind.IsEnabled = applied.IsEnabled = false;
                save.IsEnabled = false;
            }
            else
            {
                // Shows the saved binding status for players 0 and 1, or the default text when
                // Diagnostic returns null.
                bindingStatus.Text = CoDeviceBindingSettings.Diagnostic(data, 0, 1) ?? "No exact bindings saved. Save selected labels and bind to use each controller from its next Co-op game until you change that slot or choose a new co-op.";
                bind.IsEnabled = applied.IsEnabled = !preview;
                save.IsEnabled = !preview && modelDisplayFileValid;
            }
            ResolveModelLabels(route, secondary, labelFirst, labelSecond, firstLabel);
        };
        // Run once at build time so the status text and button states are correct before the first
        // external refresh.
        refresh();
        return new Expander { Header = "Player device labels, pictures & physical roles", Content = panel, IsExpanded = true, Foreground = Theme.Muted, Margin = new Thickness(0, 8, 0, 4) };
    }

    void RefreshModelDisplay()
    {
        // Game-reported slots take precedence over the system mask; the source label below follows
        // the same choice.
        var observedMask = observedGamePads?.ConnectedMask ?? lastSystemPadMask;
        var source = observedGamePads is null ? "System XInput" : "GAME";
        // One line per set bit in slots 0 to 3; for example a mask of 0b0101 lists slot 0 and slot
        // 2. Hint receives the game mask, or null when the system mask is in use.
        var hints = Enumerable.Range(0, 4)
            .Where(slot => (observedMask & (1 << slot)) != 0)
            .Select(slot => $"{source} slot {slot} ({displayLabels.Hint(models, slot, observedGamePads?.ConnectedMask) ?? "model unknown"})");
        var text = "Optional model estimates · display only\n" + string.Join("\n", hints);
        if (observedMask == 0) text += "No current game or system slots. Reported device names are shown separately.";
        // Both text blocks get identical text and the same visibility, so Play and Devices never
        // disagree.
        foreach (var estimate in new[] { modelEstimatesPlay, modelEstimatesDevices })
        {
            estimate.Text = text;
            estimate.Visibility = showModelEstimates ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Devices-page card that hosts the shared estimate text and opens the label dialog.
    /// </summary>
    FrameworkElement ModelDisplayCard()
    {
        var stack = Theme.Stack(0);
        stack.Children.Add(Theme.Text("Optional model estimates", 16, null, true));
        stack.Children.Add(Theme.Text("Names are estimates, not verified device identities. Display labels never change input routing or joined roles.", 12, Theme.Muted));
        stack.Children.Add(modelEstimatesDevices);
        stack.Children.Add(Button("Model label settings…", EditModelDisplay));
        return Theme.Card(stack);
    }

    /// <summary>
    /// Opens a modal dialog with one picker per slot (0 to 3) and a visibility checkbox, and saves
    /// them together through SaveModelDisplay.
    /// </summary>
    void EditModelDisplay()
    {
        var dialog = new Window
        {
            Owner = this,
            Title = "Optional model labels",
            Width = 650,
            Height = 620,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Theme.Brush("#0B1830"),
            Foreground = Theme.Ink,
            Resources = Theme.Resources(),
            FontFamily = FontFamily
        };
        var stack = Theme.Stack(24);
        dialog.Content = new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        stack.Children.Add(Theme.Text("Model labels are display estimates.", 22, null, true));
        stack.Children.Add(Theme.Text("Keep automatic hints or remember a model for a slot yourself. Slot numbers may differ inside Steam Input. A reported name does not authenticate a manufacturer. Nothing here assigns a controller or a character.", 13, Theme.Muted));
        var enabled = new CheckBox { Content = "Show orange model estimates on Play and Devices", IsChecked = showModelEstimates, Foreground = Theme.Ink, Margin = new Thickness(0, 12, 0, 12) };
        stack.Children.Add(enabled);
        // Game-kind models only, one per key, sorted by name and then key so the list order is the
        // same each time.
        var result = models.Where(model => model.Kind == InputKind.Controller)
            .DistinctBy(model => model.Key)
            .OrderBy(model => model.Name)
            .ThenBy(model => model.Key)
            .ToArray();
        List<ComboBox> choices = [];
        for (var slot = 0; slot < 4; slot++)
        {
            stack.Children.Add(Theme.Text($"Display label for slot {slot}", 12, Theme.Muted));
            var choice = new ComboBox { MinWidth = 350, Margin = new Thickness(0, 4, 0, 8) };
            // This first item has no tag, so it stands for a null key; it is the item matched when
            // a slot has no remembered model.
            choice.Items.Add(new ComboBoxItem { Content = "Automatic · no remembered model" });
            foreach (var model in result)
                choice.Items.Add(new ComboBoxItem { Content = model.Name + (model.Slot is int number ? $" · system XInput {number}" : " · no confirmed XInput slot"), Tag = model.Key });
            var remembered = displayLabels.Key(slot);
            // If the remembered key matches no listed model, a placeholder carrying that key is
            // added so saving keeps it. A null remembered key matches the automatic item, so no
            // placeholder is added.
            if (choice.Items.Cast<ComboBoxItem>().FirstOrDefault(item => (string?)item.Tag == remembered) is null)
            {
                choice.Items.Add(new ComboBoxItem { Content = "Previously selected model · not detected now", Tag = remembered });
            }
            // Selects the item whose tag equals the remembered key; the placeholder above makes a
            // match available for any remembered key.
            choice.SelectedItem = choice.Items.Cast<ComboBoxItem>().FirstOrDefault(item => (string?)item.Tag == remembered);
            choices.Add(choice);
            stack.Children.Add(choice);
        }
        var note = Theme.Text(modelDisplayFileValid ? "Only display preferences are saved. Your device plan and applied route are unchanged." : "An existing display-settings file needs review. It is preserved; saving is disabled.", 12, Theme.Muted);
        stack.Children.Add(note);
        var save = Button("Save display labels", () =>
        {
            try
            {
                Writable();
                if (!modelDisplayFileValid) throw new InvalidDataException("Existing display settings are preserved for review.");
                // Reads the key of each picker in slot order; the automatic item yields null.
                var keys = choices.Select(c => (string?)((ComboBoxItem)c.SelectedItem).Tag).ToArray();
                // Only non-null keys must be unique, so automatic may repeat. For example [A,
                // null, A, null] is rejected and [A, null, null, null] is accepted.
                if (keys.Where(key => key is not null).GroupBy(key => key).Any(g => g.Count() > 1))
                    throw new InvalidDataException("Choose each remembered model at most once.");
                // Built from scratch, so each of the four slots takes exactly the dialog's choice.
                var selected = new ControllerModelLabels();
                for (var slot = 0; slot < 4; slot++) selected.Set(slot, keys[slot]);
                SaveModelDisplay(selected, enabled.IsChecked == true);
                footer.Text = "Display labels saved. Device assignments and joined roles were not changed.";
                // The dialog closes only after a successful save; on a listed exception the
                // message appears in the note and the dialog stays open.
                dialog.Close();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or InvalidDataException)
            { note.Text = ex.Message; }
        });
        // The save button starts disabled when the existing file is flagged for review.
        save.IsEnabled = modelDisplayFileValid;
        stack.Children.Add(Buttons(save, Button("Reset display choices", () =>
        {
            // Reset only changes the controls to automatic and hidden; nothing is written until
            // Save.
            enabled.IsChecked = false;
            foreach (var c in choices) c.SelectedIndex = 0;
            note.Text = "Defaults selected. Save to apply these display-only choices.";
        }), Button("Cancel", () => dialog.Close())));
        // Blocks until the dialog closes.
        dialog.ShowDialog();
    }

    void OpenSteamControllerSettings()
    {
        Writable();
        // When a root is known and a game process is observed for it, the game window is brought
        // back first and the Steam settings are opened afterwards.
        if (root is not null && GameProcessObservation.Read(root) is not null)
            GameWindowActivation.Return(root);
        SteamControllerSettings.Open();
        footer.Text = "Visions controller settings requested in Steam. Select your controller, then Edit layout.";
    }

    /// <summary>
    /// Keeps the keyboard element for later use and assembles the controls page around the shared
    /// device combo and body.
    /// </summary>
    FrameworkElement DeviceControls(FrameworkElement keyboard)
    {
        keyboardControls = keyboard;
        var stack = Theme.Stack(0);
        Theme.Title(stack, "Make it feel like you.", "Choose a device. Controller layouts are managed by Steam for this game.");
        stack.Children.Add(Theme.Text("DEVICE", 11, Theme.Gold, true));
        stack.Children.Add(controlsDevice);
        stack.Children.Add(controlsBody);
        stack.Children.Add(CommonControlSettings());
        // The handler is attached before the first refresh, so the initial selection also shows
        // its body.
        controlsDevice.SelectionChanged += (_, _) => ShowControlsDevice();
        RefreshControlsDevices();
        return stack;
    }

    /// <summary>
    /// Card for recovery and links to the profile and crash-report pages; recovery is written only
    /// by the apply button.
    /// </summary>
    FrameworkElement CommonControlSettings()
    {
        var stack = Theme.Stack(0);
        stack.Children.Add(Theme.Text("Co-op input & profiles", 17, null, true));
        stack.Children.Add(inputRecovery);
        stack.Children.Add(Buttons(
            Button("Apply recovery for next game", () =>
            {
                Writable();
                // Saves the checkbox state; ticking the box alone saves nothing.
                NativeRecoverySettings.Save(data, inputRecovery.IsChecked == true);
                footer.Text = "Input recovery saved for the next game.";
            }),
            Button("Use shown profile recovery", () =>
            {
                // Only a profile value of exactly "1" ticks the box; the choice is loaded into the
                // checkbox and not yet saved.
                inputRecovery.IsChecked = Profile.Parse(profileText.Text)["recovery.enabled"] == "1";
                footer.Text = "Shown recovery choice loaded. Apply to save.";
            })));
        stack.Children.Add(Theme.Help("Optional input recovery", "Off by default. Up to three retries for a transient Lua character-switch input read, with the same roles, route and native mappings. Release controls while it checks. Failed native actions, camera faults, disconnects and crashes are not retried. F8 remains the manual leave."));
        stack.Children.Add(recoveryStatus);
        // Loads the saved setting after the checkbox is placed; on a read error the message goes
        // to recoveryStatus and the checkbox keeps its current state.
        try { inputRecovery.IsChecked = NativeRecoverySettings.Read(data); }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException) { recoveryStatus.Text = ex.Message; }
        stack.Children.Add(Buttons(
            Button("Import / export profiles…", () =>
            {
                Navigate("Profiles");
            }),
            Button("Crash report settings…", () => Navigate("Diagnostics"))));
        return Theme.Card(stack);
    }

    /// <summary>
    /// Rebuilds the device list: the desktop entry, distinct game models, one "game:n" entry per
    /// connected slot, then the Steam entry. It keeps the previous selection by key.
    /// </summary>
    void RefreshControlsDevices()
    {
        // Skipped while the drop-down is open, so replacing the list does not disturb an open
        // list.
        if (controlsDevice.IsDropDownOpen) return;
        // Remembers the selected key, defaulting to the desktop entry when nothing is selected.
        var selected = (controlsDevice.SelectedItem as ControlsDevice)?.Key ?? "desktop";
        List<ControlsDevice> devices =
        [
            new("desktop", "Keyboard + mouse · Windows input", null)
        ];
        devices.AddRange(models.Where(d => d.Kind == InputKind.Controller).DistinctBy(d => d.Key).Select(d => new ControlsDevice(d.Key, $"{d.Name} · {ControllerIdentity.ConnectionLabel(d.Connection)}", d)));
        var observedMask = observedGamePads?.ConnectedMask ?? lastSystemPadMask;
        // For example a mask of 0b0011 adds "game:0" and "game:1", labeled GAME or SYSTEM by the
        // mask's source.
        foreach (var slot in Enumerable.Range(0, 4).Where(slot => (observedMask & (1 << slot)) != 0))
            devices.Add(new ControlsDevice("game:" + slot, "Controller · " + (observedGamePads is null ? "SYSTEM" : "GAME") + " slot " + slot, null, slot));
        devices.Add(new ControlsDevice("steam", "Other / Steam-only controller", null));
        // Returns when keys and labels match the current items in order, so an unchanged list
        // keeps its selection and body untouched.
        if (controlsDevice.Items.Cast<ControlsDevice>().Select(c => (c.Key, c.Label)).SequenceEqual(devices.Select(c => (c.Key, c.Label)))) return;
        controlsDevice.ItemsSource = devices;
        // Restores the entry with the remembered key, or falls back to the desktop entry at index
        // 0 when that key has disappeared.
        controlsDevice.SelectedItem = devices.FirstOrDefault(c => c.Key == selected) ?? devices[0];
        ShowControlsDevice();
    }
}
