using System.Diagnostics;

namespace ZenraFen;

public static class SteamControllerSettings
{
    public static string Uri => "steam://currentcontrollerconfig/" + GameDefinition.AppId;

    public static void Open() => Process.Start(new ProcessStartInfo(Uri) { UseShellExecute = true });
}
