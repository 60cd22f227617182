/*
 * Reads the four system XInput slots and whether Windows reports a keyboard and a mouse. Both use
 * the Windows calls directly and report nothing on another system.
 */
using System.Runtime.InteropServices;

namespace ZenraFen;

internal static class XInput
{
    internal struct Gamepad { public ushort Buttons; public byte LeftTrigger, RightTrigger; public short LX, LY, RX, RY; }
    internal struct State { public uint Packet; public Gamepad Pad; }
    [DllImport("xinput1_4.dll", EntryPoint = "XInputGetState")] private static extern uint GetState(uint index, out State state);

    /// <summary>Null when the slot is empty or XInput is unavailable.</summary>
    internal static State? Read(int index)
    {
        try { return OperatingSystem.IsWindows() && GetState((uint)index, out var state) == 0 ? state : null; }
        catch (DllNotFoundException) { return null; }
    }

    /// <summary>A signed stick value scaled to -1..1; -32768 is clamped to -1.</summary>
    internal static double Axis(short value) => Math.Max(-1, value / 32767.0);

    private static readonly (ushort Bit, string Name)[] Names =
    [
        (0x0001, "Up"), (0x0002, "Down"), (0x0004, "Left"), (0x0008, "Right"), (0x0010, "Start"), (0x0020, "Back"),
        (0x0040, "LS"), (0x0080, "RS"), (0x0100, "LB"), (0x0200, "RB"), (0x1000, "A"), (0x2000, "B"), (0x4000, "X"), (0x8000, "Y")
    ];

    internal static string Buttons(State state)
    {
        var held = Names.Where(n => (state.Pad.Buttons & n.Bit) != 0).Select(n => n.Name).ToArray();
        return held.Length == 0 ? "no buttons held" : "held: " + string.Join(" ", held);
    }
}

internal static class DesktopDevices
{
    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll")] private static extern int GetKeyboardType(int type);

    /// <summary>Null for each when it cannot be asked; SM_MOUSEPRESENT is metric 19.</summary>
    internal static (bool? KeyboardConnected, bool? MouseConnected) Read() => OperatingSystem.IsWindows()
        ? (GetKeyboardType(0) != 0, GetSystemMetrics(19) != 0)
        : (null, null);
}
