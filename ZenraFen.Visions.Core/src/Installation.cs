namespace ZenraFen;

/// <summary>
/// Represents a game mod installation.
/// </summary>
/// <param name="Version">Mod version for compatibility.</param>
/// <param name="Files">List of files installed/managed by this mod.</param>
/// <param name="State">Current state (enabled, disabled, error).</param>
/// <param name="RegistryHelper">Optional RegistryHelper configuration for mods that require registry access.</param>
public sealed record Installation(
    string Version,
    PayloadFile[] Files,
    string State = "enabled",
    RegistryCompanionBinding? RegistryHelper = null);

/// <summary>
/// A managed file, relative to the game root, with its uppercase hex SHA-256.
/// </summary>
public sealed record PayloadFile(string Path, string Sha256);

/// <summary>
/// The release payload manifest (payload.json) beside the packaged files.
/// </summary>
public sealed record Payload(string Version, PayloadFile[] Files);
