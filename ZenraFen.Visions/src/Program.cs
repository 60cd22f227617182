/*
 * Dispatches on command-line arguments. Four two-argument flags run a hidden helper role and
 * return. --export-branding writes preview assets. Any other arguments show the splash and then
 * the main window.
 */
using System.IO;

namespace ZenraFen;

internal static class Program {
    [STAThread]
    public static void Main(string[] args) {
        // Helper roles are checked before any Application is created, so they run without WPF
        // startup and the process ends when their Run call returns.
        if (args.Length == 2 && args[0] == "--read-native-input") {
            NativeInputObservation.Run(args[1]);
            return;
        }
        if (args.Length == 2 && args[0] == "--serve-native-registry") {
            // A non-numeric, zero or negative launcher id ends with exit code 2 before the server
            // starts.
            if (!int.TryParse(args[1], out var launcherPid) || launcherPid <= 0) {
                Environment.ExitCode = 2;
                return;
            }
            NativeRegistryServer.Run(launcherPid);
            return;
        }
        if (args.Length == 2 && args[0] == "--read-native-registry") {
            NativeRegistryObservation.Run(args[1]);
            return;
        }
        if (args.Length == 2 && args[0] == "--prepare-native-physical-pads") {
            if (!int.TryParse(args[1], out var launcherPid) || launcherPid <= 0) {
                Environment.ExitCode = 2;
                return;
            }
            PhysicalPadObservation.Run(launcherPid);
            return;
        }
        var app = new System.Windows.Application();
        // Assets-only regeneration; it must not open or write launcher configuration.
        if (args.Length == 2 && args[0] == "--export-branding") {
            Branding.ExportPreviews(Path.GetFullPath(args[1]));
            return;
        }
        // Preview mode turns on if the flag appears anywhere in the arguments, or if a
        // ui-preview.flag file sits beside the executable.
        var preview = args.Contains("--preview") || File.Exists(Path.Combine(AppContext.BaseDirectory, "ui-preview.flag"));
        var splash = new SplashWindow("Visions of Mana", GameDefinition.Version);
        app.Startup += async (_, _) => {
            splash.Show();
            // The splash stays up for 2.5 seconds. The main window is shown before the splash
            // closes, so at least one window stays open and the default last-window shutdown never
            // fires.
            await System.Threading.Tasks.Task.Delay(2500);
            var window = new MainWindow(preview);
            app.MainWindow = window;
            window.Show();
            splash.Close();
        };
        app.Run();
    }
}
