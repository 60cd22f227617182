/*
 * Measures the client area and DPI of the main window of the game process that
 * GameProcessObservation records for a root.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ZenraFen;

internal sealed record GameWindowObservation(int ClientWidth, int ClientHeight, uint WindowDpi)
{
    private struct Rect { public int Left, Top, Right, Bottom; }
    [DllImport("user32.dll")] private static extern bool GetClientRect(nint window, out Rect rect);
    [DllImport("user32.dll")] private static extern uint GetDpiForWindow(nint window);

    /// <summary>Null without a game process or a main window.</summary>
    internal static GameWindowObservation? Read(string root)
    {
        var image = GameProcessObservation.Read(root);
        if (image is null) return null;
        try
        {
            using var process = Process.GetProcessById(image.ProcessId);
            var window = process.MainWindowHandle;
            if (window == nint.Zero || !GetClientRect(window, out var rect)) return null;
            return new(rect.Right - rect.Left, rect.Bottom - rect.Top, GetDpiForWindow(window));
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { return null; }
    }
}
