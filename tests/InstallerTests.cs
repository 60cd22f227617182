/*
 * End-to-end installer tests run against a game folder inside a TempFolder. Package builds a
 * payload folder with each allow-listed file and a payload.json manifest that holds each file's
 * hash. Install, SetEnabled, Uninstall and the state readers are then checked against that folder.
 * Refusal cases check that a failed install or uninstall leaves the game folder as it was, and
 * SafePath rejects paths outside the root or the allow list.
 */
using System.Text.Json;

namespace ZenraFen.Tests;

public class InstallerTests
{
    /// <summary>
    /// Writes one file per Installer.Allowed path under name/payload. mods.txt turns the probe on,
    /// any Probe.lua gets the caller's text, and every other file gets unique content. Returns the
    /// payload folder; distinct names keep several packages side by side.
    /// </summary>
    static string Package(TempFolder temp, string name, string version, string probe)
    {
        var files = Installer.Allowed.Select(path =>
        {
            var text = path == "Mods/mods.txt" ? "VisionsProbe : 1\n" : path.EndsWith("Probe.lua") ? probe : "content of " + path;
            var file = temp.File(Path.Combine(name, "payload", path), text);
            return new PayloadFile(path, Installer.Hash(file));
        }).ToArray();
        temp.File(Path.Combine(name, "payload", "payload.json"), JsonSerializer.Serialize(new Payload(version, files)));
        return Path.Combine(temp.Path, name, "payload");
    }

    [Fact]
    public void InstallUpdateDisableAndUninstallLeaveOnlyTheGame()
    {
        using var temp = new TempFolder();
        var root = Path.GetDirectoryName(temp.File("game/VisionsofMana-Win64-Shipping.exe", "exe"))!;
        var backups = Path.Combine(temp.Path, "backups");
        var first = Package(temp, "r1", "0.1.0-alpha.177", "probe 1");
        Installer.Install(root, first, backups, false);
        Assert.Equal("enabled", Installer.ReadInstalled(root)!.State);
        Assert.True(Installer.MatchesPackagedPayload(root, first));
        Assert.Equal(ModState.Enabled, InstalledState.Inspect(root).State);

        // Disabling rewrites the mods.txt flag from 1 to 0 and records the disabled state.
        Installer.SetEnabled(root, false);
        Assert.Equal("VisionsProbe : 0\n", File.ReadAllText(Path.Combine(root, "Mods/mods.txt")));
        Assert.Equal("disabled", Installer.ReadInstalled(root)!.State);

        var second = Package(temp, "r2", "0.1.0-alpha.178", "probe 2");
        // Installing a newer package over the disabled install replaces the probe script and
        // records the new version.
        Installer.Install(root, second, backups, false);
        Assert.Equal("probe 2", File.ReadAllText(Path.Combine(root, "Mods/VisionsProbe/Scripts/Probe.lua")));
        Assert.Equal("0.1.0-alpha.178", Installer.ReadInstalled(root)!.Version);

        // After uninstalling, only the game executable may remain in root, with no manifest, mods
        // folder or backups.
        Installer.Uninstall(root);
        Assert.Equal(["VisionsofMana-Win64-Shipping.exe"], Directory.EnumerateFileSystemEntries(root).Select(Path.GetFileName));
    }

    [Fact]
    public void RefusalsChangeNothing()
    {
        using var temp = new TempFolder();
        var root = Path.GetDirectoryName(temp.File("game/VisionsofMana-Win64-Shipping.exe", "exe"))!;
        var payload = Package(temp, "r1", "0.1.0-alpha.178", "probe");
        var backups = Path.Combine(temp.Path, "backups");

        // An unowned file at a payload path is never overwritten.
        temp.File("game/UE4SS.dll", "someone else's");
        // The refusal throws IOException and writes no installed record. The unowned file is then
        // deleted so that the next case tests only the hash check.
        Assert.Throws<IOException>(() => Installer.Install(root, payload, backups, false));
        Assert.Null(Installer.ReadInstalled(root));
        File.Delete(Path.Combine(root, "UE4SS.dll"));

        // A payload file that differs from its manifest hash stops the install.
        File.AppendAllText(Path.Combine(payload, "UE4SS.dll"), "!");
        // dwmapi.dll must be absent, which shows the mismatch stopped the install before that file
        // was copied.
        Assert.Throws<InvalidDataException>(() => Installer.Install(root, payload, backups, false));
        Assert.False(File.Exists(Path.Combine(root, "dwmapi.dll")));

        // A file changed after installing stops uninstall before anything is removed.
        var good = Package(temp, "r2", "0.1.0-alpha.178", "probe");
        Installer.Install(root, good, backups, false);
        File.AppendAllText(Path.Combine(root, "UE4SS-settings.ini"), "edited");
        // The error names the edited file, and dwmapi.dll is still present, which shows nothing
        // was removed.
        var error = Assert.Throws<IOException>(() => Installer.Uninstall(root));
        Assert.Contains("UE4SS-settings.ini", error.Message);
        Assert.True(File.Exists(Path.Combine(root, "dwmapi.dll")));
    }

    [Fact]
    public void PathsOutsideTheAllowListOrRootAreRefused()
    {
        // A parent-directory escape and a Mods path that is not allow-listed are both refused.
        Assert.Throws<InvalidDataException>(() => Installer.SafePath("/tmp/game", "../evil.dll"));
        Assert.Throws<InvalidDataException>(() => Installer.SafePath("/tmp/game", "Mods/Other/main.lua"));
    }
}
