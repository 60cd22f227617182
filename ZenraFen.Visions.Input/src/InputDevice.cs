/*
 * One detected input device. Slot is its system XInput slot when known, and Key is what slot
 * labels match against.
 */
namespace ZenraFen.Input;

public sealed record InputDevice(
    string Key,
    InputKind Kind,
    string Name,
    string[] Paths,
    int? Slot = null,
    ControllerFamily Family = ControllerFamily.Unknown,
    ControllerConnection Connection = ControllerConnection.Unknown,
    bool GamepadMapped = false)
{
    public uint PhysicalModel { get; init; }
}
