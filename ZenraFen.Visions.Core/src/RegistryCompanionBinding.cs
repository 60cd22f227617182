/*
 * Records SHA-256 hashes of a fixed set of companion files together with absolute game and
 * companion roots, checks them again later, and saves the record as JSON. ForPackage hashes every
 * required file and validates at once. Validation checks schema, version, absolute roots and the
 * exact set of names, then each file's hash format, whether it is a link, and its recomputed hash;
 * any mismatch throws InvalidDataException.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ZenraFen;

/// <summary>One-shot proof presented by the signed game-image companion. The file binds that
/// generation only to its own unchanged application files and to one explicit Visions image.
/// Removing it restores fail-closed registry recovery; it is absent by default.</summary>
public sealed record RegistryCompanionBinding(int Schema, string Version,
    string GameRoot, string CompanionRoot, PayloadFile[] Files)
{
    /// <summary>
    /// Names are compared ordinally, so a file listed with different letter case does not match.
    /// </summary>
    public static readonly string[] RequiredFiles =
    {
        "ZenraFen.Visions.exe", "ZenraFen.Visions.dll", "ZenraFen.Visions.Core.dll",
        "ZenraFen.Visions.Input.dll", "ZenraFen.Visions.deps.json",
        "ZenraFen.Visions.runtimeconfig.json"
    };
    public static string ConfigPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ZenraFen.Visions", "registry-companion.json");

    public static RegistryCompanionBinding ForPackage(string root, string gameRoot)
    {
        // Full paths make the stored roots absolute, which validation requires.
        root = Path.GetFullPath(root); gameRoot = Path.GetFullPath(gameRoot);
        var files = RequiredFiles.Select(name => new PayloadFile(name,
            Installer.Hash(Path.Combine(root, name)))).ToArray();
        var binding = new RegistryCompanionBinding(1, GameDefinition.Version, gameRoot, root, files);
        binding.Validate();
        return binding;
    }

    public void Validate() => ValidateSources(Installer.Hash);

    /// <summary>
    /// The hash function is passed in so checks can run without Installer.Hash.
    /// </summary>
    public void ValidateSources(Func<string, string> hash)
    {
        // A running companion always remains writable; that is normal and must not permanently
        // disable registry recovery. Its read-only executable is the code being executed, so only
        // identity/hash metadata is checked rather than compared to its loaded module bytes.
        if (Schema != 1 || Version != GameDefinition.Version
            || !Path.IsPathFullyQualified(GameRoot) || !Path.IsPathFullyQualified(CompanionRoot)
            || Files.Length != RequiredFiles.Length
            || !Files.Select(file => file.Path).ToHashSet(StringComparer.Ordinal)
                .SetEquals(RequiredFiles)) throw new InvalidDataException(
            "Unsupported registry companion binding.");
        foreach (var file in Files)
        {
            var path = Path.Combine(CompanionRoot, file.Path);
            // Stored hashes must be 64 uppercase hex characters, so a lowercase hash fails even
            // when the bytes match.
            if (!Regex.IsMatch(file.Sha256, "^[A-F0-9]{64}$")
                || new FileInfo(path).Attributes.HasFlag(FileAttributes.ReparsePoint)
                || hash(path) != file.Sha256)
                throw new InvalidDataException("Registry companion files changed.");
        }
    }

    /// <summary>
    /// Roots are compared as exact strings, and Files must match in the same order.
    /// </summary>
    public bool Same(RegistryCompanionBinding? other) => other is not null && Schema == other.Schema
        && Version == other.Version && GameRoot == other.GameRoot
        && CompanionRoot == other.CompanionRoot && Files.SequenceEqual(other.Files);

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        var temporary = ConfigPath + "." + Guid.NewGuid().ToString("N") + ".writing";
        try
        {
            // Written to a random temporary name first, then moved over the config so the old file
            // is replaced in one step.
            File.WriteAllText(temporary, JsonSerializer.Serialize(this));
            File.Move(temporary, ConfigPath, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
