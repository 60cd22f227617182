/*
 * Nested helper classes run the main window's dialogs: choosing which detected physical controller
 * plays each player, capturing one keyboard or mouse binding, opening the remote-play launcher,
 * and choosing the player input route. Each takes its dialog's controls through its primary
 * constructor and reads or updates state on the owning MainWindow, such as its detected models,
 * data folder, keyboard draft and footer. Methods that write files call the owner's Writable
 * first. Most of them catch the expected IO and data exception types and show the message in a
 * feedback or note text block instead of letting it propagate.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ZenraFen.Input;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace ZenraFen;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// route index 1 means player 1 also uses a controller, and the secondary combo's index plus
    /// one is player 2's game slot (1 to 3).
    /// </summary>
    private sealed class PhysicalModelPicker(MainWindow owner, ComboBox first, TextBlock firstLabel, ComboBox route,
        ComboBox second, ComboBox secondary, TextBlock feedback, TextBlock bindingStatus)
    {
        /// <summary>
        /// Skips while the list is open so a periodic refresh doesn't rebuild it under the user.
        /// When the box already shows this slot, the current selection's key is kept; otherwise the
        /// saved label key for the slot is loaded.
        /// </summary>
        internal void FillComboList(ComboBox box, int slot)
        {
            if (box.IsDropDownOpen) return;
            var key = Equals(box.Tag, slot) ? (box.SelectedItem as ComboBoxItem)?.Tag as string : owner.displayLabels.Key(slot);
            var choices = new List<(string? Key, string Name)> { (null, "Automatic · detected possibilities") };
            choices.AddRange(owner.models.Where(d => d.Kind == InputKind.Controller).DistinctBy(d => d.Key)
                .Select(d => (d.Key, d.Name + " · " + ControllerIdentity.ConnectionLabel(d.Connection))));
            // Keeps a saved key selectable when its device isn't connected, so a refresh doesn't
            // silently drop the choice.
            if (key != null && !choices.Any(e => e.Key == key)) choices.Add((key, "Previously selected device · not detected now"));
            // Rebuilds only when the slot changed or the (key, text) list differs, so a repeated
            // refresh keeps the user's pick.
            if (!Equals(box.Tag, slot) || !box.Items.Cast<ComboBoxItem>().Select(i => (Tag: (string?)i.Tag, Content: (string)i.Content!)).SequenceEqual(choices.Select(e => (e.Key, e.Name))))
            {
                box.ItemsSource = choices.Select(e => new ComboBoxItem { Content = e.Name, Tag = e.Key }).ToArray();
                box.Tag = slot;
                // FindIndex returns -1 for an unknown key, and Max turns that into 0 (Automatic).
                // A null key matches the Automatic entry at index 0 directly.
                box.SelectedIndex = Math.Max(0, choices.FindIndex(e => e.Key == key));
            }
        }

        internal void UpdateVisibility()
        {
            first.Visibility = firstLabel.Visibility = route.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
            // The first box is filled even while collapsed, so it is ready when the route switches
            // to controllers.
            FillComboList(first, 0);
            FillComboList(second, secondary.SelectedIndex + 1);
        }

        internal void Changed(object? sender, SelectionChangedEventArgs e) => UpdateVisibility();
        internal void SecondaryChanged(object? sender, SelectionChangedEventArgs e) => UpdateVisibility();

        internal void Save()
        {
            try
            {
                var firstKey = (first.SelectedItem as ComboBoxItem)?.Tag as string;
                var secondKey = (second.SelectedItem as ComboBoxItem)?.Tag as string;
                // Two Automatic (null) picks pass this check; only the same concrete device chosen
                // twice in controller mode is rejected.
                if (route.SelectedIndex == 1 && firstKey != null && firstKey == secondKey)
                    throw new InvalidDataException("Choose a different physical controller for each player.");
                var labels = ControllerModelLabels.Parse(owner.displayLabels.Serialize());
                // In keyboard mode the player 1 label is left as it was.
                if (route.SelectedIndex == 1) labels.Set(0, firstKey);
                labels.Set(secondary.SelectedIndex + 1, secondKey);
                owner.SaveModelDisplay(labels, owner.showModelEstimates);
                feedback.Text = "Player device labels saved. Input routes and joined characters are unchanged.";
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or InvalidOperationException)
            {
                feedback.Text = ex.Message;
            }
        }

        internal void RefreshBindingStatus()
        {
            try
            {
                // Saved roles count only while the applied route's AssignmentSha256 equals the
                // hash stored with them. With no applied route the comparison fails, so the
                // message about an older profile is shown.
                var saved = NativeInputRoute.ReadPhysicalModels(owner.data);
                bindingStatus.Text = saved == null ? "Physical roles use the applied game slots."
                    : NativeInputRoute.Read(owner.data)?.AssignmentSha256 == saved.Value.Item1
                        ? "Saved physical roles: P1 " + ModelName(saved.Value.Item2) + " · P2 " + ModelName(saved.Value.Item3)
                        : "The physical roles belong to an older profile. Bind these devices again or use the applied slots.";
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException) { bindingStatus.Text = ex.Message; }
        }

        /// <summary>
        /// An undetected model shows as eight uppercase hex digits, for example 0x1A2B becomes
        /// "00001A2B".
        /// </summary>
        internal string ModelName(uint model) => owner.models.FirstOrDefault(device => device.PhysicalModel == model)?.Name ?? $"{model:X8}";

        internal void Apply()
        {
            try
            {
                owner.Writable();
                var applied = NativeInputRoute.Read(owner.data);
                // Roles are bound to the route that is actually applied. For example, with the
                // secondary combo at index 1, the applied route must be in "controllers" mode with
                // Secondary 2.
                if (route.SelectedIndex != 1 || applied?.Mode != "controllers" || applied.Secondary != secondary.SelectedIndex + 1)
                    throw new InvalidDataException("Apply this two-controller profile first, then reopen Change devices.");
                var firstModel = SelectedModel(first);
                var secondModel = SelectedModel(second);
                // SelectedModel gives 0 for Automatic or for a device that is no longer detected,
                // and that value goes to MatchesConnectedPair unchanged.
                if (!PhysicalControllerModels.MatchesConnectedPair(firstModel, secondModel))
                    throw new InvalidDataException("Select the two connected, distinct controller models in player order.");
                NativeInputRoute.SetPhysicalModels(owner.data, applied, firstModel, secondModel);
                // Re-reads the saved roles so the status text reflects the hash just written.
                RefreshBindingStatus();
                feedback.Text = "Roles saved. In the loaded game, leave Player 1 neutral and press Start / Options on Player 2.";
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or InvalidOperationException)
            {
                feedback.Text = ex.Message;
            }
        }

        private uint SelectedModel(ComboBox box)
        {
            var key = (box.SelectedItem as ComboBoxItem)?.Tag as string;
            return owner.models.FirstOrDefault(device => device.Kind == InputKind.Controller && device.Key == key)?.PhysicalModel ?? 0;
        }

        internal void UseConfiguredSlots()
        {
            try
            {
                owner.Writable();
                NativeInputRoute.UseConfiguredSlots(owner.data);
                RefreshBindingStatus();
                feedback.Text = "The applied game slots are in use.";
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
            {
                feedback.Text = ex.Message;
            }
        }
    }

    private sealed class KeyboardBindingDialog(Window dialog, string control, TextBlock note, MainWindow main)
    {
        internal void Capture(string key)
        {
            // Ignores input that arrives once the dialog is no longer active.
            if (!dialog.IsActive) return;
            if (!NativeKeyboardSettings.Supported(control, key))
            {
                // An unsupported key keeps the dialog open so the user can try another.
                note.Text = "This native key is reserved. Choose the default or B, I, N, V.";
                return;
            }
            // Only the draft and the button text change; nothing is written until the controls are
            // applied.
            main.keyboardDraft[control] = key; main.keyboardButtons[control].Content = key;
            main.keyboardStatus.Text = "Unsaved controls. Apply with the game closed.";
            dialog.Close();
        }

        internal void Mouse(object? sender, MouseButtonEventArgs e)
        {
            // Every button other than left and right, including the extra side buttons, is
            // recorded as the middle button.
            Capture(e.ChangedButton == MouseButton.Left ? "LeftMouseButton"
                : e.ChangedButton == MouseButton.Right ? "RightMouseButton" : "MiddleMouseButton");
            e.Handled = true;
        }

        internal void Cancel() { dialog.Close(); }

        internal void Key(object? sender, KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Escape) { Cancel(); return; }
            if (Keyboard.Modifiers != ModifierKeys.None) { note.Text = "Choose a key without modifiers."; e.Handled = true; return; }
            // Other keys use the WPF Key enum name, for example Key.B becomes "B".
            Capture(e.Key == System.Windows.Input.Key.Space ? "SpaceBar" : e.Key.ToString()); e.Handled = true;
        }
    }

    private sealed class ParsecPage(TextBlock presence, MainWindow main, TextBox peer)
    {
        internal void Refresh() => presence.Text = ParsecLauncher.Find() == null
            ? "Parsec was not found in its standard install locations."
            : "Parsec is installed. Sign in and approve guests in Parsec.";

        internal void Open()
        {
            main.Writable();
            // Passing null opens the launcher without a peer; RequestConnection passes the typed
            // peer instead.
            ParsecLauncher.Open(null);
            main.footer.Text = "Parsec opened. Sign-in and host approval happen in Parsec.";
        }

        internal void OpenPage()
        {
            main.Writable();
            Process.Start(new ProcessStartInfo("https://parsec.app/") { UseShellExecute = true });
        }

        internal void RequestConnection()
        {
            main.Writable();
            ParsecLauncher.Open(peer.Text);
            main.footer.Text = "Connection requested in Parsec. The host must approve access there.";
        }
    }

    private sealed class DeviceDialog(MainWindow main, InputAssignment current, TextBlock inventory, TextBlock live,
        TextBlock firstRoute, ComboBox routeMode, ContentControl firstController, TextBlock desktopInfo,
        ComboBox slotBox, Action refreshModels, DispatcherTimer refresh, Window dialog, CheckBox reserve, TextBlock note)
    {
        private readonly ComboBox slotBox = slotBox;
        private readonly Window dialog = dialog;
        internal readonly TextBlock note = note;
        private ComboBoxItem Choice(int slot) => main.ControllerChoice(slot, slot == current.Player2Slot);
        internal void Refresh()
        {
            inventory.Text = main.models.Count == 0
                ? "No controller model reported. Steam Input may expose it only inside the game."
                : string.Join("\n", main.models.DistinctBy(d => d.Key).Select(d => $"✓ Detected: {d.Name} · {ControllerIdentity.ConnectionLabel(d.Connection)}"));
            // Polls XInput slots 0 to 3 on each refresh and reports each one as empty ("waiting")
            // or connected ("detected").
            live.Text = "System input now: " + string.Join(" · ", Enumerable.Range(0, 4).Select(i => $"slot {i}: {(XInput.Read(i) is null ? "waiting" : "detected")}"))
                + "\n" + (main.observedGamePads?.Message ?? "Game-side controller slots: unknown. A fresh reader from the current Visions process is required.");
            firstRoute.Text = routeMode.SelectedIndex == 1 ? "PLAYER 1 · Configured controller slot 0" : "PLAYER 1 · Keyboard + mouse";
            firstController.Content = routeMode.SelectedIndex == 1 ? main.ControllerChoice(0, true).Content : null;
            firstController.Visibility = routeMode.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
            desktopInfo.Text = string.Join("\n", main.namedDesktop.Select(d => (d.Kind == InputKind.Keyboard ? "Keyboard interface: " : "Mouse: ") + d.Name));
            if (desktopInfo.Text.Length == 0) desktopInfo.Text = "Keyboard + mouse · Windows combines connected keyboards and mice.";
            desktopInfo.Visibility = routeMode.SelectedIndex == 1 ? Visibility.Collapsed : Visibility.Visible;
            // Slot items 1 to 3 sit at indices 0 to 2. They are rebuilt only when their tags
            // differ, and the previous index is restored afterwards.
            if (!slotBox.IsDropDownOpen)
            {
                var selected = slotBox.SelectedIndex;
                var items = Enumerable.Range(1, 3).Select(s => main.ControllerChoice(s, s == selected + 1)).ToArray();
                if (!slotBox.Items.Cast<ComboBoxItem>().Select(v => v.Tag).SequenceEqual(items.Select(v => v.Tag)))
                {
                    slotBox.ItemsSource = items; slotBox.SelectedIndex = selected;
                }
            }
            refreshModels();
        }
        internal void RouteChanged(object? sender, SelectionChangedEventArgs e) => Refresh();
        internal void DropDownClosed(object? sender, EventArgs e) => Refresh();
        /// <summary>
        /// The polling timer runs only between Loaded and Closed, so it stops once the dialog is
        /// gone.
        /// </summary>
        internal void DialogClosed(object? sender, EventArgs e) => refresh.Stop();
        internal void DialogLoaded(object? sender, RoutedEventArgs e) => refresh.Start();
        internal void SetupControllers() { dialog.Close(); main.Navigate("Devices"); }
        internal InputAssignment Selected()
        {
            var controllers = routeMode.SelectedIndex == 1;
            int slot = slotBox.SelectedIndex + 1;
            // With reserve checked, a bit is set for each needed slot that currently reads empty:
            // the player 2 slot, and slot 0 in controller mode. For example, player 2 on an empty
            // slot 2 while slot 0 is connected gives 1 << 2 = 4.
            int reservation = reserve.IsChecked == true
                ? (XInput.Read(slot) is null ? 1 << slot : 0)
                | (controllers && XInput.Read(0) is null ? 1 << 0 : 0)
                : 0;
            return new(controllers, 0, slot, reservation, false, 1);
        }
        internal void Save(bool apply)
        {
            try
            {
                main.Writable();
                // Refuses to write while the game is running. The exception is caught below and
                // shown in the note.
                if (Installer.Running()) throw new IOException("Close Visions of Mana before changing player devices.");
                var selected = Selected();
                selected.Validate();
                // Applying writes the native route; saving only writes input.ini in the data
                // folder as a plan.
                if (apply) NativeInputRoute.Save(main.data, selected); else selected.Save(Path.Combine(main.data, "input.ini"));
                main.applyingDeviceChoices = true;
                // The flag is raised around these programmatic selection changes and cleared in
                // finally even if one of them throws. second's index is set to the slot number
                // itself.
                try { main.mode.SelectedIndex = selected.TwoControllers ? 1 : 0; main.first.SelectedIndex = 0; main.second.SelectedIndex = selected.Player2Slot; main.plannedSteamMask = selected.SteamMask; } finally { main.applyingDeviceChoices = false; }
                main.deviceChoicesEdited = false;
                main.RefreshAppliedRoute(); main.RefreshPlayStatus();
                main.footer.Text = apply ? "Player devices applied. Restart Visions of Mana to use them."
                    : "Device plan saved. Apply devices before launching to change the active route.";
                // The dialog closes only on success; on a caught failure it stays open with the
                // message in its note.
                dialog.Close();
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or InvalidOperationException) { note.Text = ex.Message; }
        }
        internal void ApplyClicked() { Save(true); }
        internal void SaveClicked() { Save(false); }
        internal void CancelClicked() { dialog.Close(); }
    }
}
