/*
 * Chooses the picture asset, label and source note for a player slot's controller. ForRoute
 * decides which detected device belongs to the slot, and ForDevice maps that device's family to
 * one of four artwork sets.
 */
namespace ZenraFen.Input;

public sealed record ControllerArtwork(string Asset, string Label, string Source)
{
    /// <summary>
    /// A null device or an unlisted family falls to the generic pad. Only a null device swaps the
    /// source for the unlinked-slot text.
    /// </summary>
    public static ControllerArtwork ForDevice(InputDevice? device, string source = "Detected device") =>
        device?.Family switch
        {
            ControllerFamily.Xbox360 or ControllerFamily.XboxOne => new("xinput-pad", "Xbox controller", source),
            ControllerFamily.Standard => new("xinput-pad", "Controller", source + " · standard gamepad layout"),
            ControllerFamily.PlayStation3 or ControllerFamily.DualShock4 or ControllerFamily.DualSense => new("ps4-pad", "PlayStation controller", source),
            ControllerFamily.SwitchPro or ControllerFamily.JoyConLeft or ControllerFamily.JoyConRight or ControllerFamily.JoyConPair => new("switch-pad", "Nintendo controller", source),
            _ => new("generic-pad", "Controller", device == null ? "Model not linked to this game slot" : source),
        };

    public static ControllerArtwork ForRoute(
        IEnumerable<InputDevice> devices,
        ControllerModelLabels labels,
        int slot,
        int? gameMask)
    {
        // Only controllers count, one per Key, so a device reported twice doesn't spoil the
        // single-device checks below.
        var controllers = devices.Where(d => d.Kind == InputKind.Controller).DistinctBy(d => d.Key).ToArray();
        var requested = labels.Key(slot);
        var exact = requested is null ? null : controllers.FirstOrDefault(d => d.Key == requested);
        if (exact != null) return ForDevice(exact, "Your device label · recheck after reconnecting");
        var bySystemSlot = controllers.Where(d => d.Slot == slot).ToArray();
        if (gameMask == null && bySystemSlot.Length == 1) return ForDevice(bySystemSlot[0], "Detected system slot");
        // Last resort: one controller in total and a game mask holding only this slot's bit, e.g.
        // slot 2 needs mask 4.
        if (controllers.Length == 1 && gameMask == (1 << slot)) return ForDevice(controllers[0], "Only detected device and game slot");
        return ForDevice(null);
    }
}
