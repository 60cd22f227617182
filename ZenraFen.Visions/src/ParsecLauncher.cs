/*
 * Finds Parsec in its standard install locations and starts it, optionally asking it to connect to
 * a host's Peer ID. Sign-in and host approval stay in Parsec.
 */
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace ZenraFen;

internal static class ParsecLauncher
{
    /// <summary>The machine-wide install comes first, then the per-user one.</summary>
    internal static string? Find() => new[]
    {
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Parsec", "parsecd.exe"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Parsec", "parsecd.exe")
    }.FirstOrDefault(File.Exists);

    /// <summary>A Peer ID must be letters and digits only.</summary>
    internal static void Open(string? peer)
    {
        var path = Find() ?? throw new FileNotFoundException("Parsec was not found in its standard install locations.");
        var start = new ProcessStartInfo(path) { UseShellExecute = false };
        if (peer is not null)
        {
            peer = peer.Trim();
            if (!Regex.IsMatch(peer, "^[A-Za-z0-9]{1,128}$")) throw new InvalidDataException("Enter the host's Peer ID from Parsec's Computers tab.");
            start.ArgumentList.Add("peer_id=" + peer);
        }
        Process.Start(start)?.Dispose();
    }
}
