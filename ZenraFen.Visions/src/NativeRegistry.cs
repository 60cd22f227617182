/*
 * Stand-ins for the two native registry helper roles that Program.Main starts. They keep the roles'
 * command-line form and exit codes; what the real roles serve, how and to whom is not defined by
 * this code. The server stays up while its launcher runs and serves nothing; the reader answers
 * every request with a refusal in the JSON form the input reader uses.
 */
using System.Diagnostics;

namespace ZenraFen;

internal static class NativeRegistryServer
{
    /// <summary>A launcher that is not running ends with exit code 2.</summary>
    internal static void Run(int launcherPid)
    {
        try { using var launcher = Process.GetProcessById(launcherPid); launcher.WaitForExit(); }
        catch (ArgumentException) { Environment.ExitCode = 2; }
    }
}

internal static class NativeRegistryObservation
{
    internal static void Run(string encoded)
    {
        Console.Write("{\"schema\":1,\"ok\":false,\"errorType\":\"NotSupportedException\",\"errorCode\":\"registry-observation-unavailable\"}");
        Environment.ExitCode = 2;
    }
}
