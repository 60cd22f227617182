/*
 * Sorts a game folder into a ModState by checking the install marker's size, then the recorded
 * file ledger and its hashes, then signs of other loaders or mods. The record's flags turn that
 * state into the actions a caller may offer.
 */
namespace ZenraFen;
public sealed record ModInspection(ModState State, string Version = "")
{
    public bool CanLaunch => State == ModState.Enabled;
    public bool CanLaunchNative => State == ModState.Missing;
    public bool CanInstall => State is ModState.Missing or ModState.Enabled or ModState.Disabled;
    public bool Managed => State is ModState.Enabled or ModState.Disabled;
}
public static class InstalledState
{
    static readonly string[] ForeignLoaders = ["xinput1_3.dll", "dinput8.dll", "version.dll", "dxgi.dll", "winmm.dll"];
    public static ModInspection Inspect(string root)
    {
        try
        {
            var markerPath = Path.Combine(root, "zenrafen-visions-install.json");
            // A marker larger than 32 KiB (32 << 10 bytes) is reported as Changed before the
            // ledger is read.
            if (File.Exists(markerPath) && new FileInfo(markerPath).Length > 32 << 10) return new(ModState.Changed);
            var ledger = Installer.ReadInstalled(root);
            if (ledger is not null)
            {
                // A single missing file or hash mismatch among the ledger entries reports Changed
                // and keeps the ledger's version.
                if (ledger.Files.Any(entry =>
                {
                    var path = Installer.SafePath(root, entry.Path);
                    return !File.Exists(path) || Installer.Hash(path) != entry.Sha256;
                })) return new(ModState.Changed, ledger.Version);
                return new(ledger.State == "enabled" ? ModState.Enabled : ModState.Disabled, ledger.Version);
            }
            // With no ledger, any expected mod file, listed loader DLL, existing mod or foreign
            // signature means the folder is reported as a Conflict.
            if (Installer.Allowed.Any(relative => File.Exists(Installer.SafePath(root, relative))) ||
                ForeignLoaders.Any(file => File.Exists(Path.Combine(root, file))) ||
                Installer.HasExistingMods(root) || Installer.HasForeignSignatures(root, null)) return new(ModState.Conflict);
            return new(ModState.Missing);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or System.Text.Json.JsonException) { return new(ModState.Changed); }
    }
}
