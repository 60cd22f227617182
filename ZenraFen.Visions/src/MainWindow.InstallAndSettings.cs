/*
 * Inspects the game folder, drives installing, enabling, removing and launching the add-on, and
 * builds the device, profile and controls pages of the main window. RefreshGame is the hub: it
 * recomputes knownGame, inspection and the running flag, then derives every status label, badge
 * and button state from them. The install, launch and menu actions all finish by calling it. The
 * shared busy flag makes a second install or launch return early and keeps both buttons disabled
 * while one runs. Keyboard, camera and profile edits stay as shown drafts until an apply or save
 * button writes them into the data folder.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ZenraFen.Input;

namespace ZenraFen;

public sealed partial class MainWindow : Window {
  /// <summary>
  /// Recomputes the game and add-on state and derives every label, badge and button from it. When
  /// the Guard body fails partway, the screen falls back to an unrecognised build with the Changed
  /// state.
  /// </summary>
  void RefreshGame() {
    InvalidateDiagnostic();
    // Stays false unless the add-on is installed and its files match the payload shipped beside
    // this app. When true, the install button is hidden because there is nothing to update.
    var currentPayload = false;
    if (root is null) {
      knownGame = false;  inspection = new(ModState.Missing, "");
      gameState.Text = "Game not found · choose its folder";
    } else {
      // A skipped or interrupted check must not inherit a previous game result.
      knownGame = false;  inspection = new(ModState.Changed, "");
      Guard(() => {
        // Recognition is an exact hash match of the game executable against one constant. Any
        // other build leaves knownGame false, which keeps installation and launch disabled below.
        knownGame = Installer.Hash(Path.Combine(Root(), "VisionsofMana-Win64-Shipping.exe"))
          == Installer.TestedExeHash;
        gameState.Text = knownGame ? "Visions of Mana found" : "Different executable · installation blocked";
        inspection = InstalledState.Inspect(Root());
        // The payload comparison runs only for an installed add-on, so a disabled or absent add-on
        // always keeps the install button visible.
        if (inspection.State == ModState.Enabled) {
          currentPayload = Installer.MatchesPackagedPayload(
            Root(), Path.Combine(AppContext.BaseDirectory, "payload"));
        }
      });
    }
    // Read once and reused for the texts and for install enablement. Launch enablement ignores it,
    // so the launch button stays usable as "Return to game" while the game runs.
    var running = Installer.Running();
    ReadPlayRoute();
    gameBadge.Set(knownGame ? Signal.Ready : Signal.Unavailable);
    gameDetail.Text = knownGame ? "Steam · tested build 15634602 · checked automatically" : "Find the game in Steam or choose its folder.";
    gameDetail.ToolTip = root;
    // Missing and any state not listed fall through to "Co-op not installed".
    installState.Text = inspection.State switch {
      ModState.Enabled => "Co-op enabled · " + inspection.Version,
      ModState.Disabled => "Co-op disabled",
      ModState.Changed => "Managed files changed · review required",
      ModState.Conflict => "Existing loader or mods · automatic replacement blocked",
      _ => "Co-op not installed",
    };
    // For example, Disabled gives "Enable co-op", Enabled gives "Update co-op", and every other
    // state gives "Install co-op".
    install.Content = inspection.State == ModState.Disabled ? "Enable co-op"
      : inspection.State == ModState.Enabled ? "Update co-op" : "Install co-op";
    install.Visibility = currentPayload ? Visibility.Collapsed : Visibility.Visible;
    modBadge.Set(inspection.State == ModState.Enabled ? Signal.Ready
      : inspection.State is ModState.Changed or ModState.Conflict ? Signal.Changed : Signal.Unavailable);
    // Priority is: an unrecognised game, then a running game, then an installed add-on. Example: a
    // known game that is closed and installed, with a payload that differs, shows "A co-op update
    // is available."
    installDetail.Text = !knownGame ? "Find your game in step 1."
      : running ? "Close the game before installation or changes."
      : inspection.State == ModState.Enabled ? currentPayload
        ? "Ready to launch. Load a party save and press controller Start."
        : "A co-op update is available." : "Prepare co-op once. Your saved games stay in place.";
    launch.Content = running ? "Return to game ↗" : "Launch Visions of Mana ↗";
    RefreshPlayStatus();
    // Besides CanInstall, the Disabled state also enables this button, so re-enabling the add-on
    // goes through the same install path.
    install.IsEnabled = !preview && knownGame && !running && !busy &&
      (inspection.CanInstall || inspection.State == ModState.Disabled);
    launch.IsEnabled = !preview && knownGame &&
      (inspection.CanLaunch || inspection.CanLaunchNative) && !busy;
  }

  /// <summary>
  /// Writable and Root run before busy is set, so if either throws, the message still reaches the
  /// footer and finally still refreshes. The install itself runs on the thread pool so the window
  /// stays responsive.
  /// </summary>
  async Task InstallAsync() {
    if (busy) return;
    try {
      Writable();
      var target = Root();
      if (Directory.Exists(@"F:\Workspaces\Vision of Mana") && !File.Exists(@"F:\Workspaces\Vision of Mana\Evidence\baseline-20261101-game.json")) throw new IOException("The complete verified game backup must finish before this development test.");
      busy = true; install.IsEnabled = launch.IsEnabled = false;
      footer.Text = "Installing the development build · checking files and recovery journal…";
      // Backups go to the workspace folder when it exists, otherwise to a Backups folder under the
      // app's data folder.
      var backups = Directory.Exists(@"F:\Workspaces") ? @"F:\Workspaces\Vision of Mana\Backups\Companion" : Path.Combine(data, "Backups");
      // The payload is read from the payload folder beside the running app, the same folder
      // RefreshGame compares against.
      await Task.Run(() => Installer.Install(
        target,
        Path.Combine(AppContext.BaseDirectory, "payload"), backups, true));
      footer.Text = "Development build installed and verified. Recovery journal saved.";
    } catch (Exception ex) { footer.Text = ex.Message; } finally { busy = false; RefreshGame(); }
  }

  /// <summary>
  /// Builds a context menu with three actions and opens it at once. Each item's enabled state is
  /// computed when the menu is built, not when it is clicked.
  /// </summary>
  void Manage() {
    var menu = new ContextMenu();
    foreach (var (text, action) in new (string,Action)[]{
      ("Disable development build", () => Installer.SetEnabled(Root(), false)),
      ("Enable development build",  () => Installer.SetEnabled(Root(), true)),
      ("Uninstall owned probe files…", () => { if (MessageBox.Show(this, "Remove only this app's unchanged, manifest-owned probe files? Saves and original game files are preserved.", "Remove development build", MessageBoxButton.YesNo) == MessageBoxResult.Yes) footer.Text = Installer.Uninstall(Root()); })}) {
      // An item is enabled only when this is not a preview, nothing is busy, the game is not
      // running and the inspected installation is managed.
      var item = new MenuItem {
        Header = text,
        IsEnabled = !preview && !busy && !Installer.Running() && inspection.Managed,
      };
      // Whatever the action does, RefreshGame then redraws the state. Uninstall's confirmation
      // text is aimed at keeping saves and original game files.
      item.Click += (_, _) => Guard(() => { Writable();  action();  RefreshGame(); });
      menu.Items.Add(item);
    }
    menu.IsOpen = true;
  }

  /// <summary>
  /// The recording flag chooses the larger windowed target when the startup preference is applied.
  /// A launch while the game runs returns to its window instead of starting another copy.
  /// </summary>
  async Task LaunchAsync(bool recording = false) {
    if (busy) return;
    try {
      // RefreshGame runs first so the checks below use the current executable and add-on state,
      // not what was shown earlier.
      Writable();  RefreshGame();
      if (!knownGame || (!inspection.CanLaunch && !inspection.CanLaunchNative)) throw new IOException("Review or remove the conflicting/disabled probe before launch.");
      // A recording launch needs a closed game, because the startup preference is only applied
      // before a fresh start.
      if (recording && Installer.Running())
        throw new IOException("Close Visions before preparing a high-resolution recording launch.");
      if (Installer.Running()) {
        // Pad observation starts only when the co-op add-on can launch. The previous observer is
        // passed in and replaced by the returned one.
        if (inspection.CanLaunch) physicalPadObserver = PhysicalPadObservation.Start(physicalPadObserver);
        footer.Text = GameWindowActivation.Return(Root())
          ? "Returned to your running Visions game."
          : "Visions is running. Select its game window to return.";
        return;
      }
      if (!Installer.Running()) {
        busy = true;  install.IsEnabled = launch.IsEnabled = false;
        footer.Text = "Preparing your backed-up Visions startup preference…";
        var backups = Directory.Exists(@"F:\Workspaces")
          ? @"F:\Workspaces\Vision of Mana\Backups\StartupPolicy"
          : Path.Combine(data, "Backups", "StartupPolicy");
        // The startup preference is backed up and applied off the UI thread before Steam starts
        // the game, so the game reads it at startup.
        await Task.Run(() => StartupPolicy.Apply(StartupPolicy.NativePath, backups, recording));
      }
      if (inspection.CanLaunch) physicalPadObserver = PhysicalPadObservation.Start(physicalPadObserver);
      // UseShellExecute must be true so Windows hands the Steam protocol link to its registered
      // handler instead of treating it as a file to run.
      Process.Start(new ProcessStartInfo("steam://rungameid/" + GameDefinition.AppId) { UseShellExecute = true });
      footer.Text = "Steam launch requested · " +
        (recording
          ? "Medium · windowed · recording target 1920 × 1080; verify native pixels before capture"
          : "Medium · windowed · small native window (target 1280 × 720)") +
        " prepared; confirm in native graphics settings after startup.";
    } catch (Exception ex) { footer.Text = ex.Message; } finally { busy = false; RefreshGame(); }
  }

  /// <summary>
  /// Builds the devices page. Saving the plan writes only input.ini in the data folder, while
  /// applying writes the native route for the next game. Both clear deviceChoicesEdited so later
  /// refreshes may adjust slots again.
  /// </summary>
  FrameworkElement Devices() {
    var page = Theme.Stack();
    Theme.Title(page, "See your actual devices.", "Device presence and planned roles are separate from in-game participation.");
    page.Children.Add(GamePadCard());
    page.Children.Add(ModelDisplayCard());
    page.Children.Add(Buttons(Button("Change player devices…", ShowDeviceManager),
      Button("Model labels…", EditModelDisplay)));
    page.Children.Add(deviceSummary);
    page.Children.Add(Theme.Text("Axes and button names below are SYSTEM XInput observations. Each GAME row is a separate fresh in-game route; Steam can use a different order. Use deliberate Start identification to match your physical controller.", 12, Theme.Gold));
    // One card for each system XInput slot, indices 0 to 3, each pairing the slot label with its
    // live axes.
    for (var i = 0; i < 4; i++) {
      var detail = Theme.Stack(0);
      detail.Children.Add(slots[i]);
      detail.Children.Add(DeviceAxes(i));
      page.Children.Add(Theme.Card(detail));
    }
    page.Children.Add(KeyboardTest());
    var card = Theme.Stack();
    card.Children.Add(Theme.Text("Prepare a player profile", 18, null, true));
    card.Children.Add(Theme.Text("Save a plan, or apply a supported two-player route for the next game. Player 1 uses native slot 0; player 2 uses slot 1, 2 or 3.", 13, Theme.Gold));
    card.Children.Add(mode);
    foreach (var (label, box) in new[] { ("Player 1 controller", first), ("Player 2 controller", second), ("Player 3 controller", third) }) {
      card.Children.Add(Theme.Text(label, 12, Theme.Muted));  card.Children.Add(box);
    }
    card.Children.Add(Button("Save planned devices", () => { Writable();  SelectedDevices().Save(Path.Combine(data, "input.ini"));  deviceChoicesEdited = false;  devicePlanNote.Text = "Device plan saved.";  footer.Text = "Planned devices saved for Visions only. No game routing changed."; }));
    card.Children.Add(Button("Apply devices for the next game", () => {
      Writable();  var applied = NativeInputRoute.Save(data, SelectedDevices());
      deviceChoicesEdited = false;
      devicePlanNote.Text = $"Applied: player 1 slot 0; player 2 slot {applied.Secondary}. Restart the game after changes.";
      RefreshAppliedRoute();
      footer.Text = "Devices applied for the next game. Controller Start or F8 joins; F8 leaves manually.";
    }));
    RefreshAppliedRoute();
    card.Children.Add(appliedRouteNote);
    card.Children.Add(devicePlanNote);
    card.Children.Add(Theme.Help("Steam Input and controller identity", "A system XInput slot is temporary. Steam may expose or reorder translated slots only inside a game. SDL model names identify devices; a native HID name alone does not prove a game route. Use one translator per physical controller. Keyboard interfaces are grouped by device container. No global key logging, drivers, vibration, LEDs or Steam setting changes are performed."));
    page.Children.Add(Theme.Card(card));
    return page;
  }

  /// <summary>
  /// The mode index maps to two independent flags. Index 0 sets neither, 1 sets only the first, 2
  /// sets only the second, and 3 sets both. The player slots are the combo indices as they stand.
  /// </summary>
  InputAssignment SelectedDevices() =>
    new(mode.SelectedIndex is 1 or 3,
        first.SelectedIndex,
        second.SelectedIndex,
        plannedSteamMask,
        mode.SelectedIndex is 2 or 3,
        third.SelectedIndex);

  /// <summary>
  /// A missing applied route shows the default slot 1 note. Only IO and invalid-data errors are
  /// turned into a review message; any other exception propagates.
  /// </summary>
  void RefreshAppliedRoute() {
    ReadPlayRoute();
    try {
      var applied = NativeInputRoute.Read(data);
      appliedRouteNote.Text = applied is null
        ? "No applied profile: the development join uses player 2 slot 1."
        : $"Applied for the next game: player 1 slot 0; player 2 slot {applied.Secondary}.";
    } catch (Exception ex) when (ex is IOException or InvalidDataException) {
      appliedRouteNote.Text = "Applied native profile needs review: " + ex.Message;
    }
  }

  /// <summary>
  /// Asks the assignment to replace slots that are no longer connected. It passes whether a
  /// dropdown is open and whether the user has edited choices, so Refresh can leave the plan alone.
  /// </summary>
  void RefreshDeviceChoices(int connectedMask, bool gameRunning) {
    // The visible placeholder means the controller page is not ready. Never
    // rewrite omission as an intentional three-player route.
    if (busy || new[] { mode, first, second, third }.Any(static c => c.SelectedIndex < 0))
      return;
    var selected = SelectedDevices();
    var retained = selected.Refresh(connectedMask, gameRunning,
      new[] { mode, first, second, third }.Any(static c => c.IsDropDownOpen), deviceChoicesEdited);
    // Compared with the assignment record's equality. An unchanged plan leaves the combos and the
    // note untouched.
    if (retained == selected) return;
    // Raised while the combos are written and cleared in finally, even if a setter throws. Only
    // the three player slots are rewritten, never the mode.
    applyingDeviceChoices = true;
    try {
      first.SelectedIndex = retained.Player1Slot;  second.SelectedIndex = retained.Player2Slot;
      third.SelectedIndex = retained.Player3Slot;
    } finally { applyingDeviceChoices = false; }
    devicePlanNote.Text = "A missing slot was replaced in this plan. Review the choices and save.";
  }

  /// <summary>
  /// Every button works on the text box. Save and Export parse it first, so invalid text never
  /// reaches a file, while Import and Reset only change what is shown.
  /// </summary>
  FrameworkElement Profiles() {
    var page = Theme.Stack();
    Theme.Title(page, "Your Visions profile.", "Save, import or export a validated profile plan. Apply supported bindings in Controls and distances in Camera.");
    page.Children.Add(profileText);
    page.Children.Add(Buttons(
      Button("Save profile", () => {
        Writable();
        var parsed = Profile.Parse(profileText.Text);
        parsed.Save(Path.Combine(data, "profile.ini"));  footer.Text = "Profile saved. Apply Controls, Camera and Recovery separately for the next game.";
      }),
      Button("Import…", () => {
        var dialog = new OpenFileDialog { Filter = "Profile (*.ini)|*.ini" };
        if (dialog.ShowDialog(this) == true)
          profileText.Text = Profile.Parse(File.ReadAllText(dialog.FileName)).Serialize();
      }),
      Button("Export…", () => {
        Writable();
        var text = Profile.Parse(profileText.Text).Serialize();
        var dialog = new SaveFileDialog { FileName = "visions-profile.ini", Filter = "Profile (*.ini)|*.ini" };
        // The serialized text is parsed again before saving, so the exported file is exactly what
        // a parse-and-serialize round trip produces.
        if (dialog.ShowDialog(this) == true) Profile.Parse(text).Save(dialog.FileName);
      }),
      Button("Reset shown values", () => profileText.Text = new Profile().Serialize()))
      );
    return page;
  }

  /// <summary>
  /// Uses the invariant culture, matching the parsing in ShownCamera, so a shown value always reads
  /// back the same.
  /// </summary>
  void ShowCamera(NativeCameraSettings settings) {
    cameraFields["warning"].Text = settings.Warning.ToString(CultureInfo.InvariantCulture);
    cameraFields["limit"].Text = settings.Limit.ToString(CultureInfo.InvariantCulture);
    cameraFields["slow_zone"].Text = settings.SlowZone.ToString(CultureInfo.InvariantCulture);
  }

  /// <summary>
  /// Updates both the draft and the button caption for each key in the settings, and leaves other
  /// keys' drafts unchanged. Each key must already have a button, so call this only after Controls
  /// has built its rows.
  /// </summary>
  void ShowKeyboard(NativeKeyboardSettings settings) {
    foreach (var (key, value) in settings.Values) {
      keyboardDraft[key] = value;
      keyboardButtons[key].Content = value;
    }
  }

  /// <summary>
  /// Opens a modal dialog that accepts either a key press or a click on the mouse area. Unsupported
  /// input keeps the dialog open with a note, supported input updates one draft entry and closes
  /// it, and Cancel closes it with nothing changed.
  /// </summary>
  void CaptureKeyboard(string control) {
    var dialog = new Window {
      Title = "Choose " + control + " binding", Owner = this,
      Width = 490, Height = 245, WindowStartupLocation = WindowStartupLocation.CenterOwner,
      ResizeMode = ResizeMode.NoResize, Background = Background, Foreground = Theme.Ink,
      FontFamily = FontFamily, Resources = Theme.Resources(),
    };
    var stack = Theme.Stack();  stack.Margin = new Thickness(20);  dialog.Content = stack;
    stack.Children.Add(Theme.Text("Press the key for " + control + ".", 17, null, true));
    var note = Theme.Text("Use its native default or B, I, N, V. Capture listens only while this dialog has focus.", 12, Theme.Muted);
    stack.Children.Add(note);
    var mouseArea = new Border {
      Padding = new Thickness(10), Margin = new Thickness(0, 8, 0, 8),
      Background = Theme.Brush("#1B3550"),
      Child = Theme.Text("For a native mouse binding, click here.", 12, null, false),
    };
    mouseArea.MouseDown += (_, mouse) => {
      if (!NativeKeyboardSettings.TryFromMouseButton(mouse.ChangedButton, out var binding)) {
        note.Text = "This mouse button is unavailable for keyboard + mouse controls.";
        return;
      }
      // A settings value with a single entry, so only this control's draft and button change.
      ShowKeyboard(new(control, binding.Name));  keyboardStatus.Text = control + " shown as " + binding.Name + ". Apply to save.";
      dialog.DialogResult = true; mouse.Handled = true;
    };
    stack.Children.Add(mouseArea);
    stack.Children.Add(Button("Cancel", () => dialog.DialogResult = false));
    // PreviewKeyDown runs before focused controls see the key. Marking it handled keeps keys such
    // as Space or Enter from also pressing the Cancel button.
    dialog.PreviewKeyDown += (_, pressed) => {
      if (!NativeKeyboardSettings.TryFromKey(pressed.Key, out var binding)) {
        note.Text = "That key is unavailable for keyboard + mouse controls.";  pressed.Handled = true;  return;
      }
      ShowKeyboard(new(control, binding.Name));  keyboardStatus.Text = control + " shown as " + binding.Name + ". Apply to save.";
      dialog.DialogResult = true;  pressed.Handled = true;
    };
    dialog.ShowDialog();
  }

  /// <summary>
  /// Builds seven binding rows whose buttons start at the native defaults and are registered in
  /// keyboardButtons. It then loads any saved bindings over them and wraps the page with the device
  /// controls.
  /// </summary>
  FrameworkElement Controls() {
    var page = Theme.Stack();
    var keyboard = Theme.Stack();
    keyboard.Children.Add(Theme.Text("Keyboard + mouse", 18, null, true));
    keyboard.Children.Add(keyboardStatus);
    foreach (var (key, label) in new[] { ("W","Move forward"),("S","Move back"),
        ("A","Move left"),("D","Move right"),
        ("Jump","Jump"),("Attack","Attack"),("Strong","Strong attack") }) {
      var row = new DockPanel { Margin = new Thickness(0, 5, 0, 3) };
      var choose = Button(NativeKeyboardSettings.Defaults[key],
        () => CaptureKeyboard(key));
      choose.MinWidth = 160;  AutomationProperties.SetName(choose, "Choose " + label + " binding");
      DockPanel.SetDock(choose, Dock.Right);  row.Children.Add(choose);
      keyboardButtons[key] = choose;
      row.Children.Add(Theme.Text(label, 14, null, false));
      keyboard.Children.Add(row);
    }
    keyboard.Children.Add(Buttons(
      Button("Apply for next game", () => {
        Writable();
        // The whole draft is saved, including keys never changed in this session.
        NativeKeyboardSettings.Save(data, new(keyboardDraft));
        keyboardStatus.Text = "Applied. Release Start after joining; F8 restores native controls.";
        footer.Text = "Keyboard controls applied for the next game in keyboard + controller mode.";
      }),
      Button("Use native defaults", () => {
        ShowKeyboard(new(NativeKeyboardSettings.Defaults));
        keyboardStatus.Text = "Native defaults shown. Apply to save.";
      }),
      Button("Use shown profile controls", () => {
        var plan = Profile.Parse(profileText.Text);
        // Builds a draft from the shown profile's "keyboard." entry for each default key, so keys
        // outside the defaults are ignored.
        ShowKeyboard(new(NativeKeyboardSettings.Defaults.Keys.Select(key => new KeyValuePair<string, string>(
          key, plan["keyboard." + key]))));
        keyboardStatus.Text = "Shown profile controls loaded. Apply to save.";
      })));
    keyboard.Children.Add(Theme.Help("Supported bindings",
      "Use each action's native default or the free keys B, I, N, V. Other native keys remain reserved. Choose distinct keys. Native shortcuts: E abilities, Q items, Up/Down character switch, Y interaction, L alternate strong attack. Close native menus before leaving co-op. Controls are applied separately from the saved profile plan."));
    try {
      // Runs after every row's button exists, because ShowKeyboard indexes keyboardButtons. A
      // damaged file is reported and left in place rather than replaced.
      ShowKeyboard(NativeKeyboardSettings.Read(data));
      if (File.Exists(Path.Combine(data, "native-keyboard.ini")))
        keyboardStatus.Text = "Saved controls loaded. Applied in keyboard + controller mode after joining.";
    } catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException) {
      keyboardStatus.Text = "Saved controls need review. The file was preserved. " + ex.Message;
    }
    keyboard.Children.Add(Theme.Help("Quick controls reference",
      "Move: WASD · Jump: Space · Attack: left mouse · Strong: right mouse or native alternate L. This build remaps seven core actions; alternate strong attack remains native. E opens abilities, Q items, Up/Down changes the free AI character and Y interacts. Controller D-pad Up/Down opens the native rings; Left/Right changes the free character. Start / Options / + joins. F8 joins or leaves manually."));
    page.Children.Add(Theme.Card(keyboard));
    return DeviceControls(page);
  }

  /// <summary>
  /// Reads the three camera fields and validates the combination. A bad field throws
  /// InvalidDataException, so no partial settings are returned.
  /// </summary>
  NativeCameraSettings ShownCamera() {
    int Number(string key) {
      // NumberStyles.None accepts digits only. For example, "-5", " 40" and "1,000" are all
      // rejected, while "40" parses to 40.
      if (!int.TryParse(cameraFields[key].Text, NumberStyles.None, CultureInfo.InvariantCulture, out var value))
        throw new InvalidDataException("Enter whole-number camera distances.");
      return value;
    }
    var candidate = new NativeCameraSettings(Number("warning"), Number("limit"), Number("slow_zone"));
    candidate.Validate();  return candidate;
  }
}
