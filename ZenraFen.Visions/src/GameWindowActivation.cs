/*
 * Finds the game process recorded by GameProcessObservation, checks that its main window belongs
 * to that same process and image, and asks Windows to bring that window to the front. Success is
 * reported only when the foreground window actually becomes that window.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ZenraFen;

/// <summary>Brings only an exactly matched native game surface forward over this launcher.</summary>
internal static class GameWindowActivation
{
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint window, out uint pid);
    [DllImport("user32.dll")] private static extern bool IsIconic(nint window);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint window, int command);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint window);
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();

    /// <summary>Returns true only when the exactly matched game surface is present.</summary>
    public static bool Return(string root)
    {
        var image = GameProcessObservation.Read(root);
        if (image == null) return false;
        try
        {
            // GetProcessById throws ArgumentException when the process has exited, and that leads
            // to false below.
            using var process = Process.GetProcessById(image.ProcessId);
            var window = process.MainWindowHandle;
            if (window == nint.Zero) return false;
            GetWindowThreadProcessId(window, out var windowProcess);
            // The window must belong to the recorded process id, and a fresh ReadImage of that id
            // must still compare equal to the earlier observation.
            if (windowProcess != image.ProcessId || GameProcessObservation.ReadImage(image.ProcessId) != image)
                return false;
            if (IsIconic(window)) ShowWindow(window, 9);
            SetForegroundWindow(window);
            // Windows can refuse a foreground change, so the result is checked rather than
            // assumed.
            return GetForegroundWindow() == window;
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or Win32Exception)
        {
            return false;
        }
    }
}
