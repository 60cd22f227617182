/*
 * Builds the main window's controls page, the slot-identification card and the Play page, and
 * refreshes the live player and join status shown on them. The layout builders put long-lived
 * fields such as `playerArt`, `playerDevice`, `gameState` and `playHint` into the visual tree, and
 * `RefreshPlayStatus` later rewrites those same fields in place. Identification state is shared by
 * `BeginIdentification`, `PollIdentification` and `EndIdentification` through `identifyingPad`,
 * `identifyingSystemPad` and `identifyUntil`. Each poll checks the deadline and observes input
 * only once, so identification advances only as often as it is polled. `ReadPlayRoute` fills
 * `playAppliedRoute` and `playRouteError`, which the status refresh and the controller-choice
 * labels read.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZenraFen.Input;

namespace ZenraFen;

public sealed partial class MainWindow:Window
{
    const string EditorLabel="Edit this controller's layout for Visions of Mana in Steam. Choose the matching controller tab, then Edit layout. Steam keeps the device-specific buttons, triggers, sticks and action layers together.";

    /// <summary>
    /// Replaces the controls body for the selected entry. The desktop entry reuses the prebuilt
    /// keyboard view, and any controller entry gets a freshly built card on each call. If the
    /// selection is not a `ControlsDevice`, including null, the current content stays as it is.
    /// </summary>
    void ShowControlsDevice()
    {
        if(controlsDevice.SelectedItem is not ControlsDevice choice) return;
        if(choice.Key=="desktop") { controlsBody.Content=keyboardControls; return; }
        var panel=Theme.Stack(); var header=new DockPanel();
        // `choice.Device` may be null here, so the artwork lookup gets a fallback label to use in
        // that case.
        var artwork=ControllerArtwork.ForDevice(choice.Device,"Detected device");
        header.Children.Add(CompatibilityStrip.Icon(artwork.Asset,88));
        var text=Theme.Stack();
        // Without a detected device the entry's own label serves as the heading, and the subtitle
        // tells the user to pick the tab in Steam.
        text.Children.Add(Theme.Text(choice.Device?.Name??choice.Label,18,null,true));
        text.Children.Add(Theme.Text(choice.Device is not null?ControllerIdentity.ConnectionLabel(choice.Device.Connection):"Choose the controller's tab in Steam.",12,Theme.Muted));
        header.Children.Add(text);
        panel.Children.Add(header);
        Theme.Gap(panel,12); panel.Children.Add(Theme.Text(EditorLabel,14,Theme.Ink));
        // In preview mode the button is shown but cannot be clicked.
        var open=Button("Open Steam controller settings ↗",OpenSteamControllerSettings); open.IsEnabled=!preview;
        panel.Children.Add(open);
        panel.Children.Add(Theme.Text("Your co-op player assignment stays in Change devices. Use the live game-slot identification to match a physical pad to a player.",12,Theme.Muted));
        panel.Children.Add(Buttons(Button("Change player devices…",ShowDeviceManager),
            Button("Live devices / identify slot",()=>Navigate("Devices"))));
        panel.Children.Add(Theme.Help("What is shown here?","Detected model names and live input routes come from Windows, SDL and the current game reader. Your complete custom Steam layout is shown in Steam's editor. Open the matching pad's tab there; a Steam slot and a model name are separate from a joined character."));
        controlsBody.Content=Theme.Card(panel);
    }
    /// <summary>
    /// The Click handlers are attached to the shared `identifyGamePad` and `cancelIdentification`
    /// button fields each time this card is built.
    /// </summary>
    FrameworkElement GamePadCard()
    {
        var panel=Theme.Stack(); panel.Children.Add(gamePadSummary);
        identifyGamePad.Click+=(_,_)=>BeginIdentification();
        cancelIdentification.Click+=(_,_)=>EndIdentification("Identification cancelled. No assignment changed.");
        var row=new WrapPanel(); row.Children.Add(identifyGamePad); row.Children.Add(cancelIdentification);
        panel.Children.Add(row); panel.Children.Add(identificationStatus);
        return Theme.Card(panel);
    }

    /// <summary>
    /// Starts one of two identification modes. When no game-side pad observation exists, an
    /// observer is built from `systemPadButtons`. Otherwise one is built from `observedGamePads`.
    /// Either way the deadline is set 30 seconds from now in UTC.
    /// </summary>
    void BeginIdentification()
    {
        if(observedGamePads is null)
        {
            identifyingSystemPad=new(systemPadButtons);
            // Clearing the other observer keeps at most one mode active, which
            // `PollIdentification` depends on when it checks the system mode first.
            identifyingPad=null; identifyUntil=DateTime.UtcNow.AddSeconds(30);
            identificationStatus.Text="Within 30 seconds, release held buttons, then press a face or shoulder button on ONE controller. This identifies a SYSTEM XInput slot. Steam may use a different GAME slot. No assignment changes automatically.";
            identifyGamePad.IsEnabled=false; cancelIdentification.IsEnabled=true;
            return;
        }
        // The game-slot mode clears the system observer for the same reason.
        identifyingSystemPad=null; identifyingPad=new(observedGamePads); identifyUntil=DateTime.UtcNow.AddSeconds(30);
        identificationStatus.Text="Within 30 seconds, focus loaded gameplay and press Start / Options / + on ONE pad. This may join co-op or open its menu. Release held Start buttons first. This identifies a GAME slot, not a controller model. No assignment changes automatically.";
        identifyGamePad.IsEnabled=false; cancelIdentification.IsEnabled=true;
    }
    /// <summary>
    /// Shared exit for success, cancel and timeout. It clears both observers, so the next poll sees
    /// an idle state and leaves the identify button enabled.
    /// </summary>
    void EndIdentification(string message)
    {
        identifyingPad=null; identifyingSystemPad=null; identificationStatus.Text=message;
        identifyGamePad.IsEnabled=true; cancelIdentification.IsEnabled=false;
    }
    /// <summary>
    /// The button caption and enabled state are refreshed on every call, even when idle, so the
    /// caption follows whether game slots are currently observed.
    /// </summary>
    void PollIdentification()
    {
        identifyGamePad.Content=observedGamePads is null?"Identify system slot":"Identify game slot";
        identifyGamePad.IsEnabled=identifyingPad is null&&identifyingSystemPad is null;
        if(identifyingPad is null&&identifyingSystemPad is null) return;
        // The deadline is checked before any input is observed. For example, if identification
        // starts at 10:00:00, a poll at exactly 10:00:30 times out even if a button is held.
        if(DateTime.UtcNow>=identifyUntil) { EndIdentification("Identification timed out. No assignment changed."); return; }
        if(identifyingSystemPad is not null)
        {
            // `Observe` yields a nullable slot, and `is { }` matches only when a slot was found.
            // With no press, the system mode simply waits for the next poll.
            if(identifyingSystemPad.Observe(systemPadButtons) is { } systemSlot)
                EndIdentification($"Button detected on SYSTEM slot {systemSlot}. Steam's GAME slot may differ. No player assignment changed.");
            return;
        }
        // Reaching this line means the system observer is null and the early return did not fire,
        // so the game-slot observer is the active one.
        if(identifyingPad!.Observe(observedGamePads!) is { } slot)
            EndIdentification($"Start detected on GAME slot {slot}. Match it to the pad you pressed. System slot numbers may differ. Recheck after reconnecting; change the planned devices only when ready. No assignment changed.");
    }

    /// <summary>
    /// The button's content is an image plus text instead of a string, which is why the automation
    /// name is set explicitly for screen readers. The page opens through shell execution, so the
    /// system's default handler for web addresses handles it.
    /// </summary>
    Button PatreonButton()
    {
        var panel=new StackPanel { Orientation=Orientation.Horizontal };
        panel.Children.Add(new Image { Source=new BitmapImage(new Uri("pack://application:,,,/Assets/patreon-symbol.png")), Width=23, Height=18, Stretch=Stretch.Uniform, Margin=new Thickness(0,0,6,0) });
        panel.Children.Add(Theme.Text("Support on Patreon",11,null,true));
        // The button is created with empty text, and its content is replaced by the icon panel
        // just below.
        var button=Button("",()=>Process.Start(new ProcessStartInfo("https://www.patreon.com/brilefen"){UseShellExecute=true}));
        button.Content=panel; button.Padding=new(8); button.HorizontalContentAlignment=HorizontalAlignment.Left;
        button.ToolTip="Optional support · patreon.com/brilefen";
        System.Windows.Automation.AutomationProperties.SetName(button,"Support on Patreon");
        return button;
    }

    /// <summary>
    /// Builds the Play page as a header card followed by three numbered cards (game, players,
    /// actions) and the compatibility strip. The field controls added here are updated later in
    /// place, so this layout is built without any status values.
    /// </summary>
    FrameworkElement Play()
    {
        var stack=Theme.Stack();
        var hero=Theme.Stack(); hero.Children.Add(Theme.Text("ONE SCREEN. TWO HEROES.",10,Theme.Gold,true));
        hero.Children.Add(Theme.Text("Your next adventure, together.",26,null,true));
        var heroBorder=Theme.Card(hero,new(18,12,18,12)); heroBorder.Background=new LinearGradientBrush(Color.FromRgb(24,51,85),Color.FromRgb(14,29,51),20); heroBorder.Margin=new(0,0,0,10);
        stack.Children.Add(heroBorder);
        var gamePanel=Theme.Stack(); gamePanel.Children.Add(Theme.Text("01  YOUR GAME",10,Theme.Gold,true)); Theme.Gap(gamePanel,6);
        var pathRow=new DockPanel();
        pathRow.Children.Add(gameBadge);
        // In a DockPanel the right-docked button must be added before the text stack, because the
        // last child fills the remaining width.
        var change=Button("Change folder…",ChooseFolder); change.FontSize=12; change.Padding=new(10,7,10,7); change.Margin=new(8,0,0,0); change.VerticalAlignment=VerticalAlignment.Center; DockPanel.SetDock(change,Dock.Right); pathRow.Children.Add(change);
        var gameText=Theme.Stack(); gameState.FontSize=17; gameText.Children.Add(gameState); gameText.Children.Add(gameDetail);
        pathRow.Children.Add(gameText);
        gamePanel.Children.Add(pathRow);
        var gameBorder=Theme.Card(gamePanel,new(18,12,18,12)); gameBorder.Margin=new(0,0,0,10);
        stack.Children.Add(gameBorder);
        var players=Theme.Stack();
        var playersHeader=new DockPanel();
        // The devices button is added before the heading for the same last-child-fill reason.
        var devices=Button("Change devices…",ShowDeviceManager); devices.FontSize=11; devices.Padding=new(9,4,9,4); devices.Margin=new(0); DockPanel.SetDock(devices,Dock.Right);
        playersHeader.Children.Add(devices);
        playersHeader.Children.Add(Theme.Text("02  YOUR PLAYERS",10,Theme.Gold,true));
        players.Children.Add(playersHeader);
        Theme.Gap(players,8);
        // Two equal star-sized columns, one per player.
        var playerGrid=new Grid(); playerGrid.ColumnDefinitions.Add(new()); playerGrid.ColumnDefinitions.Add(new());
        for(int i=0;i<2;i++)
        {
            // Column 0 gets a 12-unit right margin and column 1 a 12-unit left margin, leaving a
            // 24-unit gap between the player cards.
            var column=new DockPanel { Margin=new(i==0?0:12,0,i==0?12:0,0) };
            playerArt[i].Width=88; playerArt[i].Height=78; playerArt[i].Margin=new(0,0,12,0); column.Children.Add(playerArt[i]);
            var card=Theme.Stack(); card.Children.Add(Theme.Text("PLAYER "+(i+1),10,Theme.Gold,true));
            card.Children.Add(playerKind[i]); card.Children.Add(playerDevice[i]); card.Children.Add(playerSession[i]); column.Children.Add(card);
            Grid.SetColumn(column,i); playerGrid.Children.Add(column);
        }
        players.Children.Add(playerGrid); Theme.Gap(players,7);
        players.Children.Add(detectedOnPlay);
        players.Children.Add(playRoute);
        players.Children.Add(modelEstimatesPlay);
        var playersBorder=Theme.Card(players,new(18,12,18,12)); playersBorder.Margin=new(0,0,0,10);
        stack.Children.Add(playersBorder);
        var actions=Theme.Stack(); actions.Children.Add(Theme.Text("03  LET'S PLAY",10,Theme.Gold,true)); Theme.Gap(actions,6);
        var modRow=new DockPanel(); modRow.Children.Add(modBadge);
        var modText=Theme.Stack(); modText.Children.Add(installState); modText.Children.Add(installDetail); modRow.Children.Add(modText);
        actions.Children.Add(modRow);
        Theme.Gap(actions,9);
        install.Background=launch.Background=Theme.Gold;
        install.Foreground=launch.Foreground=Theme.Brush("#14263E");
        // The install button does double duty. If the mod is already present, it runs `Writable`,
        // sets the mod enabled and refreshes, all inside `Guard`. Otherwise it runs the full
        // asynchronous install.
        install.Click+=async(_,_)=>
        {
            if(inspection.State==ModState.Disabled) Guard(()=>{Writable();Installer.SetEnabled(Root(),true);RefreshGame();});
            else await InstallAsync();
        };
        launch.Click+=async(_,_)=>await LaunchAsync();
        actions.Children.Add(Buttons(install,launch,Button("Manage co-op",Manage),Button("Need help?",()=>MessageBox.Show(this,"Install co-op with the game closed. Use Change devices to choose keyboard + mouse and a controller, or two controllers. Apply the devices for the next game.\n\nLaunch through Steam, load your existing party save and press Player 2 Start / Options / +. F8 joins or leaves manually. Each player needs a separate game input route.\n\nThe player cards distinguish detected devices from joined characters. Device manager shows live system input and can identify a fresh game slot. Close the game before changing devices or settings.","Ready to play?",MessageBoxButton.OK,MessageBoxImage.Information))));
        actions.Children.Add(playHint);
        var border=Theme.Card(actions,new(18,12,18,12)); border.Margin=new(0);
        stack.Children.Add(border);
        stack.Children.Add(CompatibilityStrip.Create());
        return stack;
    }

    /// <summary>
    /// Only I/O, invalid-data and access errors are caught; any other exception propagates to the
    /// caller. On failure the route is cleared and the message is kept for the route text and
    /// tooltip.
    /// </summary>
    void ReadPlayRoute()
    {
        try { playAppliedRoute=NativeInputRoute.Read(data); playRouteError=null; }
        catch(Exception error) when(error is IOException or InvalidDataException or UnauthorizedAccessException)
        { playAppliedRoute=null; playRouteError=error.Message; }
    }
    /// <summary>
    /// Derives the two player routes from the applied route. In `controllers` mode player 1 uses
    /// slot 0 and player 2 uses the secondary slot. Otherwise player 1 is keyboard and mouse. With
    /// no applied route the secondary slot defaults to 1, so player 1 is keyboard and mouse and
    /// player 2 uses slot 1.
    /// </summary>
    void RefreshPlayStatus()
    {
        var twoControllers=playAppliedRoute?.Mode=="controllers"; int secondary=playAppliedRoute?.Secondary??1;
        var desktop=DesktopDevices.Read();
        for(int player=0;player<2;player++)
        {
            bool keyboard=player==0&&!twoControllers;
            var slot=player==0?0:secondary;
            // Artwork is looked up even for the keyboard player, but its asset is replaced by the
            // keyboard-and-mouse one just below.
            var art=ControllerArtwork.ForRoute(models,displayLabels,slot,observedGamePads?.ConnectedMask);
            string asset=keyboard?"keyboard-mouse":art.Asset;
            // The Tag caches the asset name, so the icon is rebuilt only when the asset actually
            // changes between refreshes.
            if(playerArt[player].Tag?.ToString()!=asset)
            {
                playerArt[player].Content=CompatibilityStrip.Icon(asset,82);
                playerArt[player].Tag=asset;
            }
            playerKind[player].Text=keyboard?"Keyboard + mouse":art.Label;
            // The keyboard player counts as connected only when both keyboard and mouse report
            // true. A controller's system bit is tested by shifting, so slot 2 checks bit 4 of
            // `lastSystemPadMask`.
            bool connected=keyboard
                ?desktop.KeyboardConnected==true&&desktop.MouseConnected==true
                :ControllerIdentity.RouteConnected(slot,(lastSystemPadMask&(1<<slot))!=0,observedGamePads?.ConnectedMask);
            var detected=models.FirstOrDefault(device=>device.Key==displayLabels.Key(slot));
            // A keyboard route is ready only when connected. A controller route is also ready when
            // a model is matched to its slot, or when enough models are detected overall: 2 in
            // two-controller mode, otherwise 1.
            bool ready=connected||(!keyboard&&(detected is not null
                ||ControllerIdentity.EnoughDetected(models,twoControllers?2:1)));
            // A positive `observedPid` is passed as the flag that the game process is being
            // observed.
            var status=NativePlayStatus.ForPlayer(currentRoles,player,slot,observedPid>0);
            bool gameSlot=observedGamePads is not null;
            playerDevice[player].Text=keyboard
                ?(connected?DesktopDeviceNames():"Check keyboard and mouse")
                :(detected is not null?$"{detected.Name}\n":"")+$"{(gameSlot?"Game":"System")} slot {slot} · {(connected?"input detected":ready?"controller detected; game input pending":"waiting for controller input")}";
            // A model estimate is appended only when no exact model matches the slot and estimates
            // are switched on.
            if(!keyboard&&detected is null&&showModelEstimates)
            {
                var hint=displayLabels.Hint(models,slot,observedGamePads?.ConnectedMask);
                if(hint is not null) playerDevice[player].Text+=$"\nModel estimate: {hint}";
            }
            playerSession[player].Text=status.Text;
            playerSession[player].Foreground=status.Joined?Theme.Brush("#98E6AF"):Theme.Muted;
            // Art for routes that are not ready is dimmed to 48% opacity.
            playerArt[player].Opacity=ready?1:.48;
            playerArt[player].ToolTip=keyboard?"Keyboard and mouse":art.Source;
            System.Windows.Automation.AutomationProperties.SetName(playerArt[player],
                $"Player {player+1} {(keyboard?"keyboard and mouse":art.Label)} illustration");
        }
        // Lists only game pads that have no slot assigned, joined with dots. The line collapses
        // when there are none.
        detectedOnPlay.Text=string.Join(" · ",models.Where(d=>d.Kind==InputKind.Controller&&d.Slot is null)
            .Select(d=>$"Detected: {d.Name} · {ControllerIdentity.ConnectionLabel(d.Connection)}"));
        detectedOnPlay.Visibility=detectedOnPlay.Text.Length>0?Visibility.Visible:Visibility.Collapsed;
        // A read error takes precedence over everything else, then the built-in default when no
        // route is applied, then the applied route.
        playRoute.Text=playRouteError is not null?"Applied devices need review. Open Change devices."
            :playAppliedRoute is null?"Built-in route: keyboard + mouse and game slot 1. Choose devices before your first game."
            :$"Applied for next game: {(twoControllers?$"two controllers · slots 0 + {secondary}":$"keyboard + mouse + controller slot {secondary}")}";
        playRoute.ToolTip=playRouteError??"Game and system slots can differ under Steam Input. A detected device is separate from a joined character.";
        // A null phase gets the waiting text only while a game process is observed. Every other
        // case, including unknown phases, falls through to the join instructions.
        playHint.Text=currentRoles?.Phase switch
        {
            "joined-unaccepted" => "Both character roles are joined. F8 leaves co-op.",
            "solo-town" => "Player 1 controls the story character here. Co-op is available again when the party returns.",
            "reconnect" => "Reconnect the controller, release Start, then press it again to resume co-op.",
            null when observedPid>0 => "Waiting for a fresh co-op observation. The game may already have joined players.",
            _ => "Load a party save, then press Player 2 Start / Options / + to join. F8 also joins and leaves manually."
        };
    }
    /// <summary>
    /// Shows the first keyboard and first mouse name and counts the extra entries. For example,
    /// three keyboard entries give the first name followed by "(+2 interfaces)". With no named
    /// entries a generic detected line is shown instead.
    /// </summary>
    string DesktopDeviceNames()
    {
        var keyboards=namedDesktop.Where(device=>device.Kind==InputKind.Keyboard).ToArray();
        var mice=namedDesktop.Where(device=>device.Kind==InputKind.Mouse).ToArray();
        return (keyboards.Length==0?"Keyboard detected":$"{keyboards[0].Name}{(keyboards.Length>1?$" (+{keyboards.Length-1} interfaces)":"")}")+"\n"+
            (mice.Length==0?"Mouse detected":$"{mice[0].Name}{(mice.Length>1?$" (+{mice.Length-1})":"")}");
    }
    /// <summary>
    /// Builds one slot entry for the controller picker. Overall detection counts toward readiness
    /// only when `selected` is true. The plain label is also stored in Tag because the visible
    /// content is a TextBlock.
    /// </summary>
    ComboBoxItem ControllerChoice(int slot,bool selected=true)
    {
        bool connected=ControllerIdentity.RouteConnected(slot,(lastSystemPadMask&(1<<slot))!=0,observedGamePads?.ConnectedMask);
        bool ready=connected||(selected&&ControllerIdentity.EnoughDetected(models,playAppliedRoute?.Mode=="controllers"?2:1));
        string? model=displayLabels.Hint(models,slot,observedGamePads?.ConnectedMask);
        string label=$"Game slot {slot}{(connected?" · ✓ game input":ready?" · ✓ detected; game input pending":" · waiting for input")}{(model is null?"":$" ({model})")}";
        return new() { Content=Theme.Text(label,12,(connected||ready)?Theme.Mint:Theme.Muted), Tag=label };
    }

    /// <summary>
    /// Shows the device manager modally, so this call blocks until that dialog closes.
    /// </summary>
    void ShowDeviceManager()
    {
        BuildDeviceManager().ShowDialog();
    }
}
