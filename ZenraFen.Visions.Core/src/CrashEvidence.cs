/*
 * Turns an Unreal crash context XML into a record holding the lowercase hex SHA-256 of the raw
 * bytes, a correlation tag and the crash type, then queues at most one qualifying record until
 * timing lets it be offered. Parse produces the records; Observe keeps the single pending record
 * across calls.
 */
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Linq;

namespace ZenraFen;

public sealed record CrashEvidence(string ContextSha256, string Correlation, string Type)
{
    public static CrashEvidence Parse(byte[] bytes, IReadOnlySet<int> observedProcesses)
    {
        // Accepts only 1 to 262144 bytes.
        if (bytes.Length is > 262144 or 0) throw new InvalidDataException("Crash context is too large or empty.");
        using var stream = new MemoryStream(bytes);
        // Prohibiting DTDs makes any document containing a DOCTYPE throw while loading.
        using var reader = XmlReader.Create(stream, new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = 262_144
        });
        var document = XDocument.Load(reader);
        var properties = document.Root?.Name == "FGenericCrashContext"
            ? document.Root.Elements("RuntimeProperties").ToArray()
            : Array.Empty<XElement>();
        var runtime = properties.Length == 1 ? properties[0] : null;
        // Requires exactly one RuntimeProperties element holding exactly one CrashType and one
        // ProcessId.
        if (runtime is null
            || runtime.Elements("CrashType").Count() != 1 || runtime.Elements("ProcessId").Count() != 1)
            throw new InvalidDataException("An unambiguous Unreal crash context is required.");
        var type = (string?)runtime.Element("CrashType");
        if (type is not ("Crash" or "Assert" or "Ensure")) throw new InvalidDataException("Not a recognised Unreal crash context.");
        // NumberStyles.None rejects signs and whitespace, so "+12" or " 12" fail.
        if (!int.TryParse((string?)runtime.Element("ProcessId"), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var pid) || pid <= 0)
            throw new InvalidDataException("A valid crash process identity is required.");
        var observed = observedProcesses.Contains(pid);
        return new(Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(), observed ? "observed-game-process" : "game-crash-folder", type);
    }
}

public sealed class CrashOfferQueue
{
    private CrashEvidence? pending;
    public CrashEvidence? Observe(CrashEvidence? evidence, bool gameRunning, CrashOfferTiming timing)
    {
        // Ensure reports and unobserved processes are never queued, and while one record is
        // pending, new ones are dropped.
        if (evidence is { Correlation: "observed-game-process", Type: "Crash" or "Assert" } && evidence.ContextSha256.Length == 64 &&
            evidence.ContextSha256.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f') && pending is null) pending = evidence;
        // Returning clears pending, so each record is offered once.
        if (pending is null || (timing is CrashOfferTiming.AfterGameExit && gameRunning)) return null;
        var result = pending; pending = null; return result;
    }
}
