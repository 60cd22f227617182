/*
 * Builds the main window: it creates the controls that the page builders place and the refreshes
 * rewrite, loads the saved display and timing choices, builds every page once and wires the poll
 * timer. It also holds the shared helpers the pages call: buttons whose clicks run inside Guard,
 * navigation between the basic and expert page sets, the preview-mode write check, the device
 * manager dialog and the remote-play actions.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using ZenraFen.Input;

namespace ZenraFen;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Pairs a model key with its shown label; SelectedModelLabel uses the key as the label when
    /// the item's content is not a string.
    /// </summary>
    private sealed record ModelLabelChoice(string Key, string Label);
    /// <summary>
    /// presence and peer are handed to each short-lived ParsecPage that RefreshPresence, OpenParsec
    /// and LaunchGuest create, so the status text and the typed Peer ID stay the same across those
    /// calls.
    /// </summary>
    TextBlock presence = Theme.Text("");
    TextBox peer = new();

    /// <summary>
    /// The controls the pages place are created first, then the saved settings are read, then every
    /// page is built. The handlers and the timer are wired last, after the layout and the first
    /// refresh.
    /// </summary>
    public MainWindow(bool preview)
    {
        this.preview = preview;
        Title = preview ? "ZenraFen · Visions of Mana · preview" : "ZenraFen · Visions of Mana";
        Width = 1180; Height = 820; MinWidth = 900; MinHeight = 640;
        Background = Theme.Brush("#0B1830"); Foreground = Theme.Ink; Resources = Theme.Resources();
        FontFamily = new FontFamily("Segoe UI");
        // The ! assumes ConfigPath has a directory part; profile, timing and input files are all
        // read from this folder.
        data = Path.GetDirectoryName(RegistryCompanionBinding.ConfigPath)!;
        // root may stay null here, and Root() then throws until ChooseFolder sets it.
        root = GameLocator.Find();
        models = []; namedDesktop = [];
        TextBlock Line(double size = 13, Brush? color = null) => Theme.Text("", size, color ?? Theme.Muted);
        CheckBox Check(string text) => new() { Content = text, Foreground = Theme.Ink };
        controlsDevice = new ComboBox { MinWidth = 350, Margin = new Thickness(0, 4, 0, 12) };
        controlsBody = new ContentControl();
        // Four entries, one for each of the four system XInput slots.
        systemPadButtons = new uint?[4];
        identificationStatus = Line(12);
        identifyGamePad = new Button { Content = "Identify system slot" };
        cancelIdentification = new Button { Content = "Cancel", IsEnabled = false };
        gameBadge = new StatusBadge(); modBadge = new StatusBadge();
        gameState = Theme.Text("", 17, null, true); gameDetail = Line(12);
        installState = Theme.Text("", 15, null, true); installDetail = Line(12); playHint = Line(12, Theme.Gold);
        playerKind = [Theme.Text("", 15, null, true), Theme.Text("", 15, null, true)];
        playerDevice = [Line(12), Line(12)]; playerSession = [Line(12), Line(12)];
        playerArt = [new ContentControl(), new ContentControl()];
        playRoute = Line(12); detectedOnPlay = Line(12);
        // Four slots by six axes; DeviceAxes fills one row of bars per slot.
        deviceAxes = new ProgressBar[4, 6];
        easyMode = new Button { Content = "Easy" }; expertMode = new Button { Content = "Expert" };
        // SetMode disables whichever of these two buttons matches the current mode.
        easyMode.Click += StandardModeClick; expertMode.Click += ExpertModeClick;
        nav = Theme.Stack(); page = new ContentControl(); emblem = new ContentControl { Margin = new Thickness(0, 0, 0, 12) };
        scroller = new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(28, 24, 28, 24) };
        footer = Line(12);
        deviceSummary = Line(12); probeSummary = Line(13); nativeWindow = Line(13); gamePadSummary = Line(12);
        slots = [Line(12, Theme.Ink), Line(12, Theme.Ink), Line(12, Theme.Ink), Line(12, Theme.Ink)];
        gamePadReader = new NativePadHeartbeatReader();
        partySummary = Line(13); partyDetails = Line(13); joinedRoles = Line(13); nativeSessionSummary = Line(13);
        install = new Button { Content = "Install co-op" }; launch = new Button { Content = "Launch Visions of Mana ↗" };
        // At 250 ms the timer gives about four ticks a second, but none run until Start at the end
        // of the constructor, after TimerTick is attached.
        timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        // A load warning is kept for the footer, where it replaces the usual ready text.
        var (profile, profileWarning) = Profile.Load(Path.Combine(data, "profile.ini"));
        profileText = new TextBox { Text = profile.Serialize(), AcceptsReturn = true, MinHeight = 320, FontFamily = new FontFamily("Consolas") };
        cameraFields = []; cameraApplied = Line(13, Theme.Ink); cameraDraft = Line(12);
        keyboardDraft = new(NativeKeyboardSettings.Defaults); keyboardButtons = []; keyboardStatus = Line(12);
        inputRecovery = Check("Optional input recovery for the next game"); recoveryStatus = Line(12);
        diagnostics = new TextBox { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, MinHeight = 220, AcceptsReturn = true };
        // MaxLength caps the typed reproduction steps at 1200 characters.
        diagnosticSteps = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 90, MaxLength = 1200 };
        diagnosticPlan = Check("Include the shown profile plan"); includePrivateLog = Check("Include a private redacted log excerpt");
        captureState = Line(12);
        useSessionEvents = Check("Use this session's events"); saveLocalSession = Check("Save a local session log");
        crashWatcher = new CrashWatcher(); crashOffers = new CrashOfferQueue();
        crashNoticeText = Theme.Text("", 13, Theme.Gold); crashEvidenceSummary = Line(12);
        immediateCrashOffers = Check("Offer crash reports immediately"); includeCrash = Check("Include the offered crash fingerprint");
        includeCrash.IsEnabled = false;
        devicePlanNote = Line(12); appliedRouteNote = Line(12);
        // The index order of these four routes matters to whatever reads mode.SelectedIndex, so
        // new entries belong at the end.
        mode = new ComboBox { ItemsSource = new[] { "Player 1 keyboard + mouse · Player 2 controller", "Two controllers", "Keyboard + mouse · Player 3 plan", "Two controllers · Player 3 plan" } };
        first = new ComboBox(); second = new ComboBox(); third = new ComboBox();
        // Each of the three boxes gets its own freshly built array of the four slot choices, 0 to
        // 3.
        foreach (var box in new[] { first, second, third }) box.ItemsSource = Enumerable.Range(0, 4).Select(slot => ControllerChoice(slot)).ToArray();
        // Every name in both sets must be a key of pages, or Navigate throws KeyNotFoundException;
        // SetMode shows "Parsec" as "Remote play".
        basic = ["Play", "Controls", "Camera", "Parsec", "Help", "Support"];
        expert = ["Play", "Devices", "Controls", "Camera", "Profiles", "Parsec", "Probe", "Diagnostics", "Help", "Support"];
        // loadingSettings stays true for the whole read and is reset in finally, even when a read
        // throws.
        loadingSettings = true;
        try
        {
            var timing = Path.Combine(data, "crash-offer-timing.txt");
            // The file must hold exactly "immediate" and one "\n". "immediate\r\n" or a text with
            // no newline leaves the box unchecked.
            immediateCrashOffers.IsChecked = File.Exists(timing) && File.ReadAllText(timing) == "immediate\n";
            if (File.Exists(ModelDisplayPath))
            {
                var document = JsonSerializer.Deserialize<ModelDisplayDocument>(File.ReadAllText(ModelDisplayPath));
                // The ?. also catches a file whose JSON is just null: Schema is then null, which
                // is not 1, so it throws like any other unsupported schema.
                if (document?.Schema != 1) throw new InvalidDataException("Unsupported display settings.");
                // Only a schema-1 document reaches this line, and the labels and the
                // shown-estimates flag are taken from it together.
                displayLabels = ControllerModelLabels.Parse(document.Labels); showModelEstimates = document.Enabled;
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException or UnauthorizedAccessException) { modelDisplayFileValid = false; }
        finally { loadingSettings = false; }
        // All ten pages are built once, even in the basic set, so switching sets only rebuilds the
        // navigation and each page keeps its controls' state.
        pages = new()
        {
            ["Play"] = Play(), ["Devices"] = Devices(), ["Controls"] = Controls(), ["Camera"] = Camera(), ["Profiles"] = Profiles(),
            ["Parsec"] = RemotePlay(), ["Probe"] = Probe(), ["Diagnostics"] = Diagnostic(), ["Help"] = HelpPage(), ["Support"] = SupportPage()
        };
        var notice = Theme.Stack();
        notice.Children.Add(crashNoticeText);
        // Both crash buttons run inside Guard through Button, so a failed review shows in the
        // footer.
        notice.Children.Add(Buttons(Button("Review local report", ReviewCrash), Button("Dismiss", DismissCrash)));
        // The crash notice starts collapsed.
        crashNotice = Theme.Card(notice); crashNotice.Visibility = Visibility.Collapsed;
        var side = Theme.Stack(20);
        side.Children.Add(emblem); side.Children.Add(nav);
        var modes = new WrapPanel { Margin = new Thickness(0, 16, 0, 16) }; modes.Children.Add(easyMode); modes.Children.Add(expertMode);
        side.Children.Add(modes); side.Children.Add(PatreonButton());
        var body = new DockPanel();
        // Footer and notice are added before the scroller so that, as the DockPanel's last child,
        // the scroller fills the space left between them.
        footer.Margin = new Thickness(28, 8, 28, 12); DockPanel.SetDock(footer, Dock.Bottom); body.Children.Add(footer);
        crashNotice.Margin = new Thickness(28, 16, 28, 0); DockPanel.SetDock(crashNotice, Dock.Top); body.Children.Add(crashNotice);
        body.Children.Add(scroller);
        var layout = new Grid();
        // The sidebar column is fixed at 230 pixels and the content column takes the remaining
        // width.
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(230) }); layout.ColumnDefinitions.Add(new ColumnDefinition());
        var sideScroll = new ScrollViewer { Content = side, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Background = Theme.Brush("#0E1F38") };
        Grid.SetColumn(body, 1); layout.Children.Add(sideScroll); layout.Children.Add(body);
        Content = layout;
        SelectEmblem(0);
        // A bad saved device plan leaves a note asking for review and does not stop the window.
        try { LoadDeviceChoices(); }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException) { devicePlanNote.Text = "Saved device plan needs review. " + ex.Message; }
        // Handlers are attached only after LoadDeviceChoices, so selections made while loading do
        // not raise DeviceChoiceChanged.
        foreach (var box in new[] { mode, first, second, third }) box.SelectionChanged += DeviceChoiceChanged;
        // A profile warning takes precedence over both the preview text and "Ready.".
        footer.Text = profileWarning ?? (preview ? "Preview mode · nothing is written." : "Ready.");
        RefreshGame();
        // At this point page.Content is still empty, so SetMode finds no matching page and opens
        // Play.
        SetMode(false);
        timer.Tick += TimerTick;
        Closing += WindowClosing;
        Closed += WindowClosed;
        timer.Start();
    }

    Button Button(string text, Action action)
    {
        var button = new Button { Content = text, Margin = new Thickness(0, 6, 8, 6) };
        // The click runs the action through Guard, so exceptions from Writable or Root become
        // footer text.
        button.Click += (_, _) => Guard(action);
        return button;
    }

    static WrapPanel Buttons(params UIElement[] buttons)
    {
        var row = new WrapPanel { Margin = new Thickness(0, 4, 0, 8) };
        foreach (var button in buttons) row.Children.Add(button);
        return row;
    }

    /// <summary>Any failure of a UI action is shown in the footer instead of ending the program.</summary>
    void Guard(Action action)
    {
        // Every exception type is caught here.
        try { action(); }
        catch (Exception ex) { footer.Text = ex.Message; }
    }

    void Writable()
    {
        // Callers run this before any write; in preview it throws, and Guard shows the message.
        if (preview) throw new InvalidOperationException("Preview mode · changes are disabled.");
    }

    string Root() => root ?? throw new InvalidOperationException("Choose the Visions of Mana folder first.");

    void Navigate(string name)
    {
        // An unknown name throws, and the scroll position is reset for every page shown.
        page.Content = pages[name];
        scroller.ScrollToTop();
    }

    /// <summary>The expert set adds the device, profile, probe and diagnostic pages.</summary>
    void SetMode(bool expertMode)
    {
        advanced = expertMode;
        // The navigation buttons are rebuilt on every call, so they always match the chosen set.
        nav.Children.Clear();
        foreach (var name in advanced ? expert : basic)
        {
            // foreach gives each iteration its own name, so every button opens its own page.
            var item = Button(name == "Parsec" ? "Remote play" : name, () => Navigate(name));
            item.HorizontalContentAlignment = HorizontalAlignment.Left; item.Margin = new Thickness(0, 0, 0, 6);
            nav.Children.Add(item);
        }
        // this.expertMode is the button field, which the parameter of the same name hides.
        easyMode.IsEnabled = advanced; this.expertMode.IsEnabled = !advanced;
        // If the page shown is not in the new set, the window falls back to Play. Switching to
        // basic while on Probe opens Play; switching while on Camera keeps Camera.
        if (!pages.Any(p => p.Value == page.Content && (advanced ? expert : basic).Contains(p.Key))) Navigate("Play");
    }

    void ChooseFolder()
    {
        var dialog = new OpenFolderDialog { Title = "Choose the Visions of Mana folder" };
        // A cancelled dialog leaves root and the game state as they were.
        if (dialog.ShowDialog(this) != true) return;
        // The chosen folder goes through Installer.BinaryDirectory before it is stored.
        root = Installer.BinaryDirectory(dialog.FolderName);
        RefreshGame();
    }

    void SelectEmblem(int choice)
    {
        emblemChoice = choice;
        emblem.Content = Branding.Emblem(choice);
    }

    /// <summary>Keys are read only while this box has focus, never globally.</summary>
    FrameworkElement KeyboardTest()
    {
        var stack = Theme.Stack();
        stack.Children.Add(Theme.Text("Keyboard test", 16, null, true));
        var result = Theme.Text("Click here, then press a key.", 12, Theme.Muted);
        // The border must be focusable, or it would never get the focus that KeyDown needs.
        var box = new Border { Focusable = true, Background = Theme.Brush("#0D2037"), Padding = new Thickness(12), Child = result };
        box.MouseDown += (_, e) => { box.Focus(); e.Handled = true; };
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey, so Alt+F shows
        // F. Handled stops the key from going on to the window.
        box.KeyDown += (_, e) => { result.Text = "Pressed: " + (e.Key == Key.System ? e.SystemKey : e.Key); e.Handled = true; };
        stack.Children.Add(box);
        return Theme.Card(stack);
    }

    /// <summary>Six bars per slot: both sticks' X and Y, then the two triggers, each 0 to 1.</summary>
    FrameworkElement DeviceAxes(int slot)
    {
        var row = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        string[] names = ["LX", "LY", "RX", "RY", "LT", "RT"];
        for (var axis = 0; axis < 6; axis++)
        {
            var cell = Theme.Stack(); cell.Margin = new Thickness(0, 0, 12, 0);
            cell.Children.Add(Theme.Text(names[axis], 10, Theme.Muted));
            // Each call replaces the bars stored for that slot, so slot must be 0 to 3. A Maximum
            // of 1 expects axis values from 0 to 1.
            cell.Children.Add(deviceAxes[slot, axis] = new ProgressBar { Maximum = 1, Width = 70, Height = 8 });
            row.Children.Add(cell);
        }
        return row;
    }

    /// <summary>Saved physical roles make the game use controllers, so exact label bindings wait.</summary>
    bool DeviceControllersMatter()
    {
        // A read failure counts as true, the same as saved roles.
        try { return NativeInputRoute.ReadPhysicalModels(data) is not null; }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException) { return true; }
    }

    /// <summary>Fills both label pickers the way the physical-role picker fills its lists.</summary>
    void ResolveModelLabels(ComboBox route, ComboBox secondary, ComboBox labelFirst, ComboBox labelSecond, TextBlock firstLabel)
        => new PhysicalModelPicker(this, labelFirst, firstLabel, route, labelSecond, secondary, new TextBlock(), new TextBlock()).UpdateVisibility();

    /// <summary>Null for the automatic entry or no selection.</summary>
    static ModelLabelChoice? SelectedModelLabel(ComboBox box)
        => box.SelectedItem is ComboBoxItem { Tag: string key } item ? new(key, item.Content as string ?? key) : null;

    /// <summary>The system XInput slot of the detected device, or -1 without one.</summary>
    int ObservedSlot(string key) => models.FirstOrDefault(device => device.Key == key)?.Slot ?? -1;

    /// <summary>
    /// Each call builds a new ParsecPage over the same shared presence and peer controls.
    /// </summary>
    void RefreshPresence() => new ParsecPage(presence, this, peer).Refresh();
    void OpenParsec() => new ParsecPage(presence, this, peer).Open();
    void LaunchGuest() => new ParsecPage(presence, this, peer).RequestConnection();

    /// <summary>
    /// Route index 1 puts player 1 on controller slot 0; the slot box's index plus one is player
    /// 2's slot. Nothing is written until Apply or Save.
    /// </summary>
    Window BuildDeviceManager()
    {
        // The dialog starts from input.ini and only changes it through its Apply and Save buttons.
        var current = InputAssignment.Load(Path.Combine(data, "input.ini"));
        var dialog = new Window
        {
            Owner = this, Title = "Change player devices", Width = 720, Height = 780, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Background, Foreground = Theme.Ink, Resources = Theme.Resources(), FontFamily = FontFamily
        };
        var stack = Theme.Stack(24);
        dialog.Content = new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        stack.Children.Add(Theme.Text("Who plays with what?", 22, null, true));
        TextBlock inventory = Theme.Text("", 12, Theme.Muted), live = Theme.Text("", 12, Theme.Muted), firstRoute = Theme.Text("", 12, Theme.Gold, true),
            desktopInfo = Theme.Text("", 12, Theme.Muted), note = Theme.Text("", 12, Theme.Gold), feedback = Theme.Text("", 12, Theme.Gold),
            pickLabel = Theme.Text("PLAYER 1 CONTROLLER", 10, Theme.Muted, true), bindingStatus = Theme.Text("", 12, Theme.Muted);
        // Index 0 is keyboard and mouse and index 1 is a controller, matching TwoControllers.
        var routeMode = new ComboBox { ItemsSource = new[] { "Player 1 · keyboard + mouse", "Player 1 · controller" }, SelectedIndex = current.TwoControllers ? 1 : 0 };
        // Items cover slots 1 to 3, so the index is the slot minus one. A saved slot of 2 selects
        // index 1, and a slot of 0 is clamped to index 0, which is slot 1.
        var slotBox = new ComboBox { ItemsSource = Enumerable.Range(1, 3).Select(slot => ControllerChoice(slot, slot == current.Player2Slot)).ToArray(), SelectedIndex = Math.Max(0, current.Player2Slot - 1) };
        var firstController = new ContentControl();
        // The box starts checked whenever the saved mask is nonzero.
        var reserve = new CheckBox { Content = "Keep empty slots reserved for Steam Input", IsChecked = current.SteamMask != 0 };
        ComboBox firstPick = new(), secondPick = new();
        // The picker shares routeMode and slotBox with DeviceDialog, so both react to the same
        // selections.
        var picker = new PhysicalModelPicker(this, firstPick, pickLabel, routeMode, secondPick, slotBox, feedback, bindingStatus);
        // PlayerModelLabels returns the label element and gives back, through refreshLabels, the
        // delegate that refills it.
        var labels = PlayerModelLabels(routeMode, slotBox, feedback, out var refreshLabels);
        var refresh = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // DeviceDialog gets a callback that refills the labels and then updates the picker,
        // keeping both in step with its device refreshes.
        var devices = new DeviceDialog(this, current, inventory, live, firstRoute, routeMode, firstController, desktopInfo, slotBox,
            () => { refreshLabels(); picker.UpdateVisibility(); }, refresh, dialog, reserve, note);
        foreach (var element in new UIElement[] { inventory, live, routeMode, firstRoute, firstController, desktopInfo, Theme.Text("PLAYER 2 · GAME SLOT", 10, Theme.Muted, true), slotBox, reserve, note, labels })
            stack.Children.Add(element);
        var roles = Theme.Stack();
        foreach (var element in new UIElement[] { pickLabel, firstPick, Theme.Text("PLAYER 2 CONTROLLER", 10, Theme.Muted, true), secondPick, bindingStatus,
            Buttons(Button("Bind physical roles", picker.Apply), Button("Use applied game slots", picker.UseConfiguredSlots), Button("Save player labels", picker.Save)) })
            roles.Children.Add(element);
        stack.Children.Add(new Expander { Header = "Physical controller roles", Content = roles, Foreground = Theme.Muted, Margin = new Thickness(0, 8, 0, 8) });
        stack.Children.Add(feedback);
        stack.Children.Add(Buttons(Button("Apply for next game", devices.ApplyClicked), Button("Save plan", devices.SaveClicked),
            Button("Set up controllers…", devices.SetupControllers), Button("Cancel", devices.CancelClicked)));
        // Both handlers hang on the same event and run in the order they are attached:
        // DeviceDialog first, then the picker.
        routeMode.SelectionChanged += devices.RouteChanged; routeMode.SelectionChanged += picker.Changed;
        slotBox.SelectionChanged += picker.SecondaryChanged; slotBox.DropDownClosed += devices.DropDownClosed;
        refresh.Tick += (_, _) => devices.Refresh();
        dialog.Loaded += devices.DialogLoaded; dialog.Closed += devices.DialogClosed;
        // Both are filled once before the dialog is shown, so it never opens empty.
        devices.Refresh(); picker.RefreshBindingStatus();
        // The dialog is returned unopened; the caller decides how to show it.
        return dialog;
    }
}
