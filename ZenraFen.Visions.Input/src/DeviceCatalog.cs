/*
 * Lists the devices behind the detected models. DeviceCatalog names the keyboards and mice that
 * Raw Input reports, one entry per interface. ControllerCatalog reads the gamepads that SDL3 sees
 * through the SDL3.dll it is given; an XInput gamepad's SDL path "XInput#n" supplies its system
 * slot, its vendor and product ids form the physical model number, and the SHA-256 of ids and
 * path is its label key.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace ZenraFen.Input;

public static class DeviceCatalog
{
    private struct RawDevice { public nint Handle; public uint Type; }
    [DllImport("user32.dll")] private static extern uint GetRawInputDeviceList([Out] RawDevice[]? devices, ref uint count, uint size);
    [DllImport("user32.dll", EntryPoint = "GetRawInputDeviceInfoW", CharSet = CharSet.Unicode)] private static extern uint GetRawInputDeviceInfo(nint device, uint command, char[]? name, ref uint size);

    /// <summary>Raw Input type 1 is a keyboard and 0 a mouse; a failed listing gives no devices.</summary>
    public static IReadOnlyList<InputDevice> Desktop()
    {
        if (!OperatingSystem.IsWindows()) return [];
        uint count = 0, size = (uint)Marshal.SizeOf<RawDevice>();
        if (GetRawInputDeviceList(null, ref count, size) != 0 || count > 256) return [];
        var list = new RawDevice[(int)count];
        var read = GetRawInputDeviceList(list, ref count, size);
        if (read > list.Length) return [];
        var devices = new List<InputDevice>();
        foreach (var device in list.Take((int)read).Where(d => d.Type is 0 or 1))
        {
            uint length = 0;
            const uint deviceName = 0x20000007;
            GetRawInputDeviceInfo(device.Handle, deviceName, null, ref length);
            var name = new char[length];
            if (length == 0 || GetRawInputDeviceInfo(device.Handle, deviceName, name, ref length) == uint.MaxValue) continue;
            var path = new string(name).TrimEnd('\0');
            devices.Add(device.Type == 1
                ? new InputDevice(path, InputKind.Keyboard, "Keyboard", [path])
                : new InputDevice(path, InputKind.Mouse, "Mouse", [path]));
        }
        return devices;
    }
}

/// <summary>SDL3's gamepad subsystem, started once and shut down by Dispose.</summary>
public sealed class ControllerCatalog : IDisposable
{
    private const uint GamepadSubsystem = 0x2000;
    [DllImport("SDL3")][return: MarshalAs(UnmanagedType.U1)] private static extern bool SDL_InitSubSystem(uint flags);
    [DllImport("SDL3")] private static extern void SDL_QuitSubSystem(uint flags);
    [DllImport("SDL3")] private static extern void SDL_UpdateGamepads();
    [DllImport("SDL3")] private static extern nint SDL_GetGamepads(out int count);
    [DllImport("SDL3")] private static extern void SDL_free(nint memory);
    [DllImport("SDL3")] private static extern nint SDL_GetGamepadNameForID(uint id);
    [DllImport("SDL3")] private static extern nint SDL_GetGamepadPathForID(uint id);
    [DllImport("SDL3")] private static extern ushort SDL_GetGamepadVendorForID(uint id);
    [DllImport("SDL3")] private static extern ushort SDL_GetGamepadProductForID(uint id);
    [DllImport("SDL3")] private static extern int SDL_GetGamepadTypeForID(uint id);
    [DllImport("SDL3")] private static extern nint SDL_OpenGamepad(uint id);
    [DllImport("SDL3")] private static extern int SDL_GetGamepadConnectionState(nint gamepad);
    [DllImport("SDL3")] private static extern void SDL_CloseGamepad(nint gamepad);
    private bool started;

    /// <summary>Loads the given SDL3.dll first, so the imports bind to that file.</summary>
    public ControllerCatalog(string engine)
    {
        NativeLibrary.Load(engine);
        started = SDL_InitSubSystem(GamepadSubsystem);
    }

    /// <summary>
    /// SDL's gamepad types are numbered in ControllerFamily's order up to the joy-con pair; its
    /// connection states 1 and 2 are wired and wireless.
    /// </summary>
    public IReadOnlyList<InputDevice> Read()
    {
        if (!started) return [];
        SDL_UpdateGamepads();
        var list = SDL_GetGamepads(out var count);
        if (list == 0) return [];
        var devices = new List<InputDevice>();
        try
        {
            for (var i = 0; i < count; i++)
            {
                var id = (uint)Marshal.ReadInt32(list, i * 4);
                var path = Marshal.PtrToStringUTF8(SDL_GetGamepadPathForID(id)) ?? "";
                uint vendor = SDL_GetGamepadVendorForID(id), product = SDL_GetGamepadProductForID(id);
                var type = SDL_GetGamepadTypeForID(id);
                var gamepad = SDL_OpenGamepad(id);
                var state = gamepad == 0 ? 0 : SDL_GetGamepadConnectionState(gamepad);
                if (gamepad != 0) SDL_CloseGamepad(gamepad);
                var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{vendor:X4}:{product:X4}:{path}"))).ToLowerInvariant();
                devices.Add(new InputDevice(key, InputKind.Controller,
                    Marshal.PtrToStringUTF8(SDL_GetGamepadNameForID(id)) ?? "Controller", [path], ControllerIdentity.XInputSlot(path),
                    type is >= 1 and <= 10 ? (ControllerFamily)type : ControllerFamily.Unknown,
                    state switch { 1 => ControllerConnection.Wired, 2 => ControllerConnection.Wireless, _ => ControllerConnection.Unknown },
                    true) { PhysicalModel = vendor << 16 | product });
            }
        }
        finally { SDL_free(list); }
        return devices;
    }

    public void Dispose()
    {
        if (started) SDL_QuitSubSystem(GamepadSubsystem);
        started = false;
    }
}
