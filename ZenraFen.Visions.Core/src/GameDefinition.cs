/*
 * Holds the fixed identity values of the target game and this tool, such as the title, Steam app
 * id, executable and process names, data folder and version. It also holds flags that state which
 * co-op features are enabled or accepted.
 */
namespace ZenraFen;

public static class GameDefinition
{
    public const string Title = "Visions of Mana";
    public const string Product = "Mana Co-op for Visions of Mana";
    public const string AppId = "2490990";
    public const string Build = "15634602";
    public const string Executable = "VisionsofMana-Win64-Shipping.exe";
    /// <summary>
    /// Process matches Executable without its ".exe" extension.
    /// </summary>
    public const string Process = "VisionsofMana-Win64-Shipping";
    public const string DataFolder = "ZenraFen.Visions";
    public const string Version = "0.1.0-alpha.178";
    public const int CapabilityGeneration = 150;
    public const bool NativePlayerCreationEnabled = true;
    public const bool NativeCoopAccepted = false;
    public const bool SharedCameraAccepted = false;
    public const bool ThreeHumansAccepted = false;
    public const bool SupportBoardEnabled = true;
    public const string Stage = "Native join and manual leave prototype; physical input acceptance pending";
}
