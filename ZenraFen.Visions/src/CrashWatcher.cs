/*
 * Watches the game's crash folder for crash contexts written after the watcher started. Each new
 * context is read once and matched against the game processes the window has observed.
 */
using System.IO;

namespace ZenraFen;

internal sealed class CrashWatcher
{
    private static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VisionsofMana", "Saved", "Crashes");
    private readonly HashSet<int> observed = [];
    private readonly HashSet<string> seen;
    private readonly object gate = new();

    /// <summary>Reports folders that already exist now are treated as seen.</summary>
    internal CrashWatcher() => seen = Contexts().ToHashSet(StringComparer.OrdinalIgnoreCase);

    private static IEnumerable<string> Contexts() => Directory.Exists(Folder)
        ? Directory.EnumerateFiles(Folder, "CrashContext.runtime-xml", SearchOption.AllDirectories)
        : [];

    /// <summary>
    /// The observation comes from GameProcessObservation.Read(root), which already matched its image
    /// to the root's game executable, so its process is recorded as it is.
    /// </summary>
    internal void ObserveProcess(ProcessImageObservation observation)
    {
        lock (gate) observed.Add(observation.ProcessId);
    }

    /// <summary>
    /// Returns the newest unseen crash context, or null. With includeSeen, contexts read before are
    /// read again.
    /// </summary>
    internal CrashEvidence? Check(bool includeSeen)
    {
        lock (gate)
        {
            var fresh = Contexts().Where(path => includeSeen || seen.Add(path)).Select(path => new FileInfo(path))
                .OrderByDescending(file => file.LastWriteTimeUtc).FirstOrDefault();
            return fresh is null ? null : CrashEvidence.Parse(File.ReadAllBytes(fresh.FullName), observed);
        }
    }
}
