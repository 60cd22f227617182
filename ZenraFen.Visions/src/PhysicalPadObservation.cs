/*
 * Decides whether a hidden physical-pad helper is needed and starts it. Start keeps at most one
 * observer: it hands back a process that is still running, disposes one that has exited, and
 * otherwise launches this program's own executable with the prepare flag and the current process
 * id. It launches nothing unless the saved controller route and the verified physical models
 * beside the config file agree.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace ZenraFen;

internal static class PhysicalPadObservation {
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint window, out uint processId);
    [DllImport("kernel32.dll")] private static extern ulong GetTickCount64();

    private static (uint Touch, uint Pad)? SelectedModels(string folder) {
        NativeInputRoute? route = NativeInputRoute.Read(folder);
        var models = NativeInputRoute.ReadPhysicalModels(folder);
        // Null unless the route is in controllers mode and the model record was verified against
        // the same assignment hash as the route.
        if (route?.Mode != "controllers" || models is not { } verified || verified.Assignment != route.AssignmentSha256)
            return null;
        // The pad must be one of the two listed models and the touch device must be neither of
        // them.
        if (verified.PadModel is not (0x054C05C4u or 0x054C09CCu)
         || verified.TouchModel is 0x054C05C4u or 0x054C09CCu)
            return null;
        return (verified.TouchModel, verified.PadModel);
    }

    /// <summary>
    /// The helper role: while the launcher runs, samples the verified pair every 50 ms and writes
    /// each changed sample as one JSON line with its tick. Input is captured only while a window of
    /// another process than the launcher is in front. Without a verified pair, or when the launcher
    /// is not running, it ends with exit code 2.
    /// </summary>
    internal static void Run(int launcherPid) {
        if (SelectedModels(Path.GetDirectoryName(RegistryCompanionBinding.ConfigPath)!) is not { } models) {
            Environment.ExitCode = 2;
            return;
        }
        Process launcher;
        try { launcher = Process.GetProcessById(launcherPid); }
        catch (ArgumentException) { Environment.ExitCode = 2; return; }
        using (launcher) {
            var observer = new ZenraFen.Input.PhysicalControllerModels.Observer();
            ZenraFen.Input.PhysicalControllerModels.Sample? last = null;
            while (!launcher.WaitForExit(50)) {
                GetWindowThreadProcessId(GetForegroundWindow(), out var front);
                var sample = observer.Read(models.Touch, models.Pad, front != (uint)launcherPid);
                if (sample == last) continue;
                last = sample;
                Console.WriteLine(sample is not { } value ? $"{{\"tick\":{GetTickCount64()},\"ok\":false}}"
                    : $"{{\"tick\":{GetTickCount64()},\"ok\":true,\"touch\":{value.PrimaryToken},\"pad\":{value.SecondaryToken},\"touchGesture\":\"{value.Primary}\",\"padGesture\":\"{value.Secondary}\"}}");
            }
        }
    }

    internal static Process? Start(Process? observer) {
        if (observer is not null) {
            if (!observer.HasExited) return observer;
            observer.Dispose();
        }
        var folder = Path.GetDirectoryName(RegistryCompanionBinding.ConfigPath);
        if (SelectedModels(folder!) is null) return null;
        return Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "ZenraFen.Visions.exe")) {
            UseShellExecute = false, CreateNoWindow = true,
            ArgumentList = { "--prepare-native-physical-pads", Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture) }
        });
    }
}
