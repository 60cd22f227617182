/*
 * Answers a base64 JSON request about input routing for a running game process by writing one JSON
 * object to the console. Observe checks the request's schema, clock name, nonce format, process id
 * and age. It then checks the companion binding, the ledger's enabled state and file hashes, and
 * the process executable's path and hash before reporting. Run size-limits and decodes the input,
 * and turns any failure into an ok=false object with exit code 2.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace ZenraFen;
public sealed record NativeInputRequest(int Schema, string Nonce, int ProcessId, double IssuedUtc, string Clock);
public static class NativeInputObservation
{
    static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    public static object Observe(NativeInputRequest request)
    {
        // IssuedUtc must be 0 to 30 seconds earlier than RegistryClock.UtcSeconds, so a request
        // stamped in the future or more than 30 seconds old fails.
        if (!OperatingSystem.IsWindows() || request.Schema != 1 || request.Clock != "windows-filetime-ms-v1" ||
            !Regex.IsMatch(request.Nonce, "^[a-f0-9]{32}$") || request.ProcessId <= 0 ||
            RegistryClock.UtcSeconds() - request.IssuedUtc is < 0 or > 30)
            throw new InvalidDataException("Fresh typed native input request required.");
        var bindingInfo = new FileInfo(RegistryCompanionBinding.ConfigPath);
        // The binding file must be at most 8 KiB (8 << 10 bytes) and must not be a reparse point.
        if (bindingInfo.Length > 8 << 10 || bindingInfo.Attributes.HasFlag(FileAttributes.ReparsePoint))
            throw new InvalidDataException("Invalid companion binding.");
        var binding = JsonSerializer.Deserialize<RegistryCompanionBinding>(File.ReadAllText(bindingInfo.FullName)) ?? throw new InvalidDataException("Missing companion binding.");
        binding.Validate();
        // Only the companion whose base directory matches the bound CompanionRoot may answer,
        // ignoring case and a trailing separator.
        if (!string.Equals(Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar), binding.CompanionRoot.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Wrong companion instance.");
        var installed = Installer.ReadInstalled(binding.GameRoot);
        if (installed is null || installed.State != "enabled" || !binding.Same(installed.RegistryHelper) ||
            installed.Files.Any(f => Installer.Hash(Installer.SafePath(binding.GameRoot, f.Path)) != f.Sha256))
            throw new InvalidDataException("Current owned installation required.");
        var observation = GameProcessObservation.ReadImage(request.ProcessId);
        if (observation is null || !string.Equals(observation.ImagePath, Path.Combine(binding.GameRoot, "VisionsofMana-Win64-Shipping.exe"), StringComparison.OrdinalIgnoreCase) ||
            Installer.Hash(observation.ImagePath) != Installer.TestedExeHash)
            throw new InvalidDataException("Exact current title process required.");
        using var process = Process.GetProcessById(request.ProcessId);
        // IssuedUtc is in seconds, so it is multiplied by 1000 for Unix milliseconds, and a
        // process that started after the request was issued is rejected.
        if (process.StartTime.ToUniversalTime() > DateTimeOffset.FromUnixTimeMilliseconds((long)(request.IssuedUtc * 1000)).UtcDateTime)
            throw new InvalidDataException("Input request predates current process.");
        var route = NativeInputRoute.Read(Path.GetDirectoryName(RegistryCompanionBinding.ConfigPath));
        // The FILETIME is split into two 32-bit halves: shifting right by 32 gives the upper word,
        // and the uint cast keeps the lower word.
        var filetime = (ulong)process.StartTime.ToUniversalTime().ToFileTimeUtc();
        // Without a route profile, secondary defaults to 1, mode to keyboard_controller and
        // profileApplied to false, while primary is always 0.
        return new
        {
            schema = 1,
            ok = true,
            request.Nonce,
            request.ProcessId,
            clock = "windows-filetime-ms-v1",
            observedUtc = RegistryClock.UtcSeconds(),
            processCreationHigh = (uint)(filetime >> 32),
            processCreationLow = (uint)filetime,
            primary = 0,
            secondary = route?.Secondary ?? 1,
            mode = route?.Mode ?? "keyboard_controller",
            profileApplied = route is not null,
            assignmentSha256 = route?.AssignmentSha256,
            readOnly = true,
            processMemoryWritten = false,
            engineCalls = 0,
            uiInputs = 0
        };
    }
    public static void Run(string encoded)
    {
        try
        {
            // The encoded text is capped at 2048 characters and the decoded bytes at 1024.
            if (encoded.Length > 2048) throw new InvalidDataException("Input request too large.");
            var bytes = Convert.FromBase64String(encoded);
            if (bytes.Length > 1024) throw new InvalidDataException("Input request too large.");
            var request = JsonSerializer.Deserialize<NativeInputRequest>(bytes, Json) ?? throw new InvalidDataException("Missing input request.");
            Console.Write(JsonSerializer.Serialize(Observe(request), Json));
        }
        catch (Exception exception)
        {
            // Only InvalidDataException messages pass through as error codes, and any other
            // exception yields a fixed code.
            Console.Write(JsonSerializer.Serialize(new
            {
                schema = 1, ok = false,
                errorType = exception.GetType().Name,
                errorCode = exception is InvalidDataException ? exception.Message : "input-profile-unavailable"
            }, Json));
            Environment.ExitCode = 2;
        }
    }
}
