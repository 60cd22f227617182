/*
 * Text and yes/no helpers over detected devices. They parse XInput slots from paths, build names
 * and connection labels for slots and inventory lists, and decide whether a slot or the required
 * player count is connected.
 */
namespace ZenraFen.Input;

public static class ControllerIdentity
{
    /// <summary>
    /// Accepts only the exact eight-character form ending in a digit 0–3, e.g. "XInput#2" gives 2;
    /// anything else gives null.
    /// </summary>
    public static int? XInputSlot(string path) =>
        path.Length == 8 && path.StartsWith("XInput#", StringComparison.Ordinal) &&
        path[7] is >= '0' and <= '3' ? path[7] - '0' : null;

    public static string SlotName(IEnumerable<InputDevice> devices, int slot) =>
        devices.FirstOrDefault(d => d.Kind == InputKind.Controller && d.Slot == slot)?.Name ?? "Xbox-compatible controller";

    /// <summary>
    /// Lists controllers with no system slot, one per line; the result is an empty string when
    /// there are none.
    /// </summary>
    public static string OtherConnected(IEnumerable<InputDevice> devices) =>
        string.Join("\n", devices.Where(d => d.Kind == InputKind.Controller && d.Slot == null)
            .Select(d => $"{d.Name} · Connected · {ConnectionLabel(d.Connection)} · verify Steam Input in-game"));

    public static string ConnectionLabel(ControllerConnection connection) => connection switch
    {
        ControllerConnection.Wired => "Wired (SDL)",
        ControllerConnection.Wireless => "Wireless (SDL)",
        _ => "Connection type unknown",
    };

    public static string Inventory(IEnumerable<InputDevice> devices) =>
        string.Join("\n", devices.Where(d => d.Kind == InputKind.Controller)
            .Select(d => $"{d.Name} · {ConnectionLabel(d.Connection)} · " + (d.Slot is int s
                ? $"System XInput slot {s}"
                : d.GamepadMapped
                    ? "SDL gamepad · needs Steam Input gamepad route"
                    : "Unmapped HID · gamepad mapping required")));

    public static string RouteName(IEnumerable<InputDevice> devices, int slot, bool inGame) =>
        inGame ? "Game input" : SlotName(devices, slot);

    /// <summary>
    /// A known game mask overrides the system flag: slot 1 with mask 0b0101 counts as disconnected
    /// even if the system reports it.
    /// </summary>
    public static bool RouteConnected(int slot, bool systemConnected, int? gameMask) =>
        gameMask is int mask ? (mask & (1 << slot)) != 0 : systemConnected;

    public static bool EnoughDetected(IEnumerable<InputDevice> devices, int required) =>
        required > 0 && devices.Where(d => d.Kind == InputKind.Controller).DistinctBy(d => d.Key).Count() >= required;
}
