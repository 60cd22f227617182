/*
 * Identifies each controller by a model number with its 16-bit vendor id above its 16-bit product
 * id. Raw Input lists HID joysticks and gamepads by handle, and the WinMM joystick API supplies
 * positions, buttons and capabilities. MatchesConnectedPair checks that exactly the expected pair
 * is present, trying Raw Input first and WinMM second. Observer.Read gives each Raw Input pad a
 * token, then can match WinMM devices to the pair by model and classify each pad's state.
 */
using System.Runtime.InteropServices;

namespace ZenraFen.Input;

public static class PhysicalControllerModels
{
    /// <summary>
    /// Unavailable covers a pad that is absent, not sampled, or not reported by WinMM; Other means
    /// a stick is off centre or some button is held.
    /// </summary>
    public enum Gesture : uint { Unavailable, Quiet, Other, Options }
    public readonly record struct Sample(uint PrimaryToken, uint SecondaryToken, Gesture Primary, Gesture Secondary);
    private struct JoyInfo { public uint X, Y, Z, Buttons; }
    private struct JoyPosition { public uint Size, Flags, X, Y, Z, R, U, V, Buttons, ButtonNumber, Pov, Reserved1, Reserved2; }
    /// <summary>
    /// Limits holds the unsigned fields after the name; entries 0 to 3 are read as the X minimum, X
    /// maximum, Y minimum and Y maximum.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct JoyCaps { public ushort Manufacturer, Product; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Name; [MarshalAs(UnmanagedType.ByValArray, SizeConst = 19)] public uint[] Limits; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string RegistryKey; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string Oem; }
    private struct RawDevice { public nint Handle; public uint Type; }
    [StructLayout(LayoutKind.Sequential, Size = 32)]
    private struct RawHidInfo { public uint Size, Type, Vendor, Product, Version; public ushort UsagePage, Usage; }
    [DllImport("winmm.dll", EntryPoint = "joyGetNumDevs")] private static extern uint joyGetNumDevs();
    [DllImport("winmm.dll", EntryPoint = "joyGetPos")] private static extern uint joyGetPos(uint id, out JoyInfo info);
    [DllImport("winmm.dll", EntryPoint = "joyGetPosEx")] private static extern uint joyGetPosEx(uint id, ref JoyPosition position);
    [DllImport("winmm.dll", EntryPoint = "joyGetDevCapsW", ExactSpelling = true)] private static extern uint joyGetDevCapsW(nuint id, out JoyCaps caps, uint size);
    [DllImport("user32.dll", EntryPoint = "GetRawInputDeviceList")] private static extern uint GetRawInputDeviceList([Out] RawDevice[]? devices, ref uint count, uint size);
    [DllImport("user32.dll", EntryPoint = "GetRawInputDeviceInfoW")] private static extern uint GetRawInputDeviceInfo(nint device, uint command, ref RawHidInfo info, ref uint size);
    /// <summary>
    /// Keeps HID devices with usage page 1 and usage 4 or 5. Returns null on a failed call, more
    /// than 128 devices, a zero or over-16-bit id, or a third such pad, rather than returning part
    /// of the list.
    /// </summary>
    private static (nint Handle, uint Model)[]? ReadHidPads()
    {
        uint count = 0, itemSize = (uint)Marshal.SizeOf<RawDevice>();
        // A null array makes this call only report the device count.
        if (GetRawInputDeviceList(null, ref count, itemSize) != 0 || count > 128) return null;
        var list = new RawDevice[(int)count];
        uint read = GetRawInputDeviceList(list, ref count, itemSize);
        if (read > list.Length) return null;
        var pads = new List<(nint Handle, uint Model)>(2);
        // Only the entries the second call reports as filled are read.
        foreach (var device in list.Take((int)read))
        {
            if (device.Type != 2) continue;
            uint infoSize = (uint)Marshal.SizeOf<RawHidInfo>();
            var info = new RawHidInfo { Size = infoSize };
            const uint dataCommand = 0x2000000B;
            if (GetRawInputDeviceInfo(device.Handle, dataCommand, ref info, ref infoSize) == uint.MaxValue) return null;
            if (info.Type != 2 || info.UsagePage != 1 || info.Usage is not (4 or 5)) continue;
            if (info.Vendor is 0 or > ushort.MaxValue || info.Product is 0 or > ushort.MaxValue || pads.Count == 2) return null;
            pads.Add((device.Handle, info.Vendor << 16 | info.Product));
        }
        return [.. pads];
    }
    public static bool MatchesConnectedPair(uint primary, uint secondary)
    {
        // Zero or equal models, or a platform other than Windows, can never match.
        if (primary == 0 || secondary == 0 || primary == secondary || !OperatingSystem.IsWindows()) return false;
        var pads = ReadHidPads();
        if (pads is { Length: 2 } && pads.Any(p => p.Model == primary) && pads.Any(p => p.Model == secondary)) return true;
        // Fallback: counts WinMM ids whose position can be read and needs exactly two, carrying
        // both distinct models, so each appears once.
        var models = new List<uint>();
        uint devices = joyGetNumDevs();
        for (uint id = 0; id < devices; id++)
        {
            if (joyGetPos(id, out _) != 0) continue;
            // A capability failure on a readable id ends the check as false instead of skipping
            // that id.
            if (joyGetDevCapsW(id, out var caps, (uint)Marshal.SizeOf<JoyCaps>()) != 0) return false;
            models.Add((uint)caps.Manufacturer << 16 | caps.Product);
        }
        return models.Count == 2 && models.Contains(primary) && models.Contains(secondary);
    }
    public sealed class Observer
    {
        /// <summary>
        /// Tokens run from 1 to 32 in order of first sight and last for the observer's life, so a
        /// pad keeps its token while its handle and model stay the same.
        /// </summary>
        private readonly Dictionary<(nint Handle, uint Model), uint> tokens = [];

        /// <summary>
        /// Returns null if Raw Input fails, a pad has another model, two pads share a model, or a
        /// pad gets no token.
        /// </summary>
        public Sample? Read(uint primary, uint secondary, bool captureInput)
        {
            var pads = ReadHidPads();
            if (pads is null || pads.Any(p => p.Model != primary && p.Model != secondary) || pads.Select(p => p.Model).Distinct().Count() != pads.Length) return null;
            // Maps low..high onto -1..1; with limits 0 and 65535, value 49151 gives 98302/65535 −
            // 1 = 0.5, outside the 0.25 dead zone.
            static double Axis(uint value, uint low, uint high) => 2.0 * ((double)value - low) / (high - low) - 1.0;
            uint Token(uint model)
            {
                var entry = pads.FirstOrDefault(p => p.Model == model);
                // 0 means the model is not listed; a full table also yields 0.
                if (entry.Handle == 0) return 0;
                if (tokens.TryGetValue(entry, out var value)) return value;
                if (tokens.Count == 32) return 0;
                value = (uint)tokens.Count + 1;
                tokens.Add(entry, value);
                return value;
            }
            uint primaryToken = Token(primary), secondaryToken = Token(secondary);
            // Every listed pad must hold a token, which fails once 32 distinct pads have been
            // seen.
            if (pads.Length != (primaryToken == 0 ? 0 : 1) + (secondaryToken == 0 ? 0 : 1)) return null;
            if (!captureInput) return new Sample(primaryToken, secondaryToken, Gesture.Unavailable, Gesture.Unavailable);

            Gesture? primaryGesture = Gesture.Unavailable, secondaryGesture = Gesture.Unavailable;
            uint devices = joyGetNumDevs();
            if (devices > 64) return null;
            for (uint id = 0; id < devices; id++)
            {
                var position = new JoyPosition { Size = (uint)Marshal.SizeOf<JoyPosition>(), Flags = 0xff };
                if (joyGetPosEx(id, ref position) != 0 || joyGetDevCapsW(id, out var caps, (uint)Marshal.SizeOf<JoyCaps>()) != 0) continue;
                uint model = (uint)caps.Manufacturer << 16 | caps.Product;
                // Empty X or Y ranges are skipped because Axis would divide by zero.
                if ((model != primary && model != secondary) || caps.Limits[1] <= caps.Limits[0] || caps.Limits[3] <= caps.Limits[2]) continue;
                bool center = Math.Abs(Axis(position.X, caps.Limits[0], caps.Limits[1])) < 0.25 && Math.Abs(Axis(position.Y, caps.Limits[2], caps.Limits[3])) < 0.25;
                var gesture = !center || position.Buttons != 0 ? Gesture.Other : Gesture.Quiet;
                // Options needs centred sticks, one of two listed models, and bit 9 as the only
                // button bit set.
                if (center && (model is 0x54C09CC || model is 0x54C05C4) && position.Buttons == 1u << 9) gesture = Gesture.Options;
                // Two WinMM devices with one model make the reading ambiguous, so the sample is
                // dropped.
                if (model == primary) { if (primaryGesture != Gesture.Unavailable) return null; primaryGesture = gesture; }
                else { if (secondaryGesture != Gesture.Unavailable) return null; secondaryGesture = gesture; }
            }
            // A pad with a token but no WinMM match keeps Unavailable.
            return new Sample(primaryToken, secondaryToken, primaryToken == 0 ? Gesture.Unavailable : primaryGesture.Value, secondaryToken == 0 ? Gesture.Unavailable : secondaryGesture.Value);
        }
    }
}
