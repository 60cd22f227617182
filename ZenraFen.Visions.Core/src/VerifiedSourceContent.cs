/*
 * Hashes whole files and keeps the bytes from each first read, keyed by full path. Later calls for
 * the same path read the file again, compare it byte by byte with the kept copy and return the
 * first SHA-256 hex. Calls are tied to the creating thread. BeginObservation resets the counters,
 * and Dispose drops the kept bytes.
 */
using System.Security.Cryptography;

namespace ZenraFen;

public sealed class VerifiedSourceContent : IDisposable
{
    /// <summary>
    /// Captured at construction; Current compares against it on every call except Dispose.
    /// </summary>
    private readonly int thread = Environment.CurrentManagedThreadId;
    private readonly Dictionary<string, Seed> seeds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The 1 MiB buffer serves as the stream buffer size and as the chunk size for comparisons.
    /// </summary>
    private readonly byte[] buffer = new byte[1024 * 1024];
    private long retained;
    private bool disposed;
    public long BytesRead { get; private set; }
    public int FilesRead { get; private set; }
    public int HashesComputed { get; private set; }
    private sealed record Seed(byte[] Bytes, string Sha256);

    private void Current()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (Environment.CurrentManagedThreadId != thread) throw new InvalidDataException("Original source-reader thread required.");
    }

    public void BeginObservation()
    {
        Current();
        BytesRead = 0;
        FilesRead = 0;
        HashesComputed = 0;
    }

    public string Hash(string path)
    {
        Current();
        path = Path.GetFullPath(path);
        if (File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint)) throw new InvalidDataException("Linked source file is not supported.");
        using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, buffer.Length, FileOptions.SequentialScan);
        var length = input.Length;
        if (length < 0 || length > 128L * 1024 * 1024) throw new InvalidDataException("Source file exceeds reviewed bounds.");
        if (!seeds.TryGetValue(path, out var seed))
        {
            // Limits are at most 32 files kept and 192 MiB in total, with each file capped at 128
            // MiB.
            if (seeds.Count >= 32 || retained + length > 192L * 1024 * 1024) throw new InvalidDataException("Source proof storage exceeds reviewed bounds.");
            var bytes = new byte[checked((int)length)];
            input.ReadExactly(bytes);
            BytesRead += bytes.Length;
            // Reading one byte past the expected length, or finding a new length, shows the file
            // grew or changed while it was read.
            if (input.ReadByte() != -1 || input.Length != length) throw new InvalidDataException("Source changed during complete read.");
            var sha256 = Convert.ToHexString(SHA256.HashData(bytes));
            ++HashesComputed;
            seed = new Seed(bytes, sha256);
            seeds.Add(path, seed);
            retained += length;
        }
        else
        {
            if (length != seed.Bytes.LongLength) throw new InvalidDataException("Verified source length changed.");
            // Compares in buffer-sized chunks: a 2.5 MiB file is checked as 1 MiB, 1 MiB and then
            // 0.5 MiB.
            for (var offset = 0; offset < seed.Bytes.Length;)
            {
                var chunk = Math.Min(buffer.Length, seed.Bytes.Length - offset);
                input.ReadExactly(buffer.AsSpan(0, chunk));
                BytesRead += chunk;
                if (!buffer.AsSpan(0, chunk).SequenceEqual(seed.Bytes.AsSpan(offset, chunk))) throw new InvalidDataException("Verified source content changed.");
                offset += chunk;
            }
            if (input.ReadByte() != -1 || input.Length != length) throw new InvalidDataException("Source changed during complete comparison.");
        }
        // FilesRead counts both first reads and repeat checks, while HashesComputed counts only
        // first reads.
        ++FilesRead;
        return seed.Sha256;
    }

    public void Dispose()
    {
        // After this, Hash and BeginObservation throw ObjectDisposedException through Current.
        disposed = true;
        seeds.Clear();
        retained = 0;
    }
}
