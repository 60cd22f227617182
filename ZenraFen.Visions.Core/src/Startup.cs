/*
 * Reports whether a Process is still running. A process with no running counterpart counts as
 * exited, and an access-denied query counts as alive. Also declares a record for a startup policy
 * outcome.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace ZenraFen;

public sealed record StartupPolicyResult(bool Changed, string? ConfigurationSha256, string? Backup);

public static class ProcessLiveness
{
    public static bool IsAlive(Process process)
    {
        try { return !process.HasExited; }
        // HasExited throws when the process has no associated running process.
        catch (InvalidOperationException) { return false; }
        // Access denial is not proof that the target exited; keep it live.
        catch (System.ComponentModel.Win32Exception) { return true; }
    }
}
