/*
 * Receives one file in order-checked chunks into a temporary file, hashing each chunk as it is
 * written, and publishes the file under its destination only after the full length and SHA-256
 * match. Callers append chunks until Append returns true, then call Keep. DisposeAsync closes the
 * stream and deletes the temporary file.
 */
using System.Security.Cryptography;

namespace Kept.Core;

/// <summary>Verifies one file while it downloads and atomically publishes it.</summary>
internal sealed class IncomingFile(Guid id, long size, string sha256, string temporary)
    : IAsyncDisposable
{
    internal const long MaxBytes = 100L * 1024 * 1024;
    /// <summary>
    /// Field initializers run in order, so bad metadata throws before the temporary file is
    /// created. The digest must be 64 hex characters, which is 32 bytes.
    /// </summary>
    private readonly byte[] expectedHash = size <= 0 || size > MaxBytes || sha256?.Length != 64
        ? throw new InvalidDataException("Invalid file metadata.") : Convert.FromHexString(sha256);
    private readonly FileStream stream = new(temporary, FileMode.CreateNew,
        FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.Asynchronous);
    private readonly IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
    private long written;
    private uint index;

    internal Guid Id { get; } = id;
    internal long Size { get; } = size;

    /// <summary>Returns true only after the completed file hash matches.</summary>
    internal async Task<bool> Append(LinkChunk chunk, CancellationToken token)
    {
        // Every chunk but the last must be exactly LinkChunk.MaxBytes. With Size of 2.5 times
        // MaxBytes, the chunks are MaxBytes, MaxBytes, then half. Any chunk after completion is
        // rejected.
        if (chunk.Id != Id || chunk.Index != index || written >= Size
            || chunk.Data.Length != Math.Min(LinkChunk.MaxBytes, Size - written))
            throw new InvalidDataException("Invalid file chunk order or length.");
        await stream.WriteAsync(chunk.Data, token);
        hash.AppendData(chunk.Data.Span);
        index++;
        written += chunk.Data.Length;
        if (written != Size) return false;
        if (!CryptographicOperations.FixedTimeEquals(expectedHash, hash.GetHashAndReset()))
            throw new InvalidDataException("The file checksum did not match.");
        // The stream is closed here so Keep can move the file.
        await stream.FlushAsync(token);
        await stream.DisposeAsync();
        return true;
    }

    internal async Task<bool> Keep(string destination, CancellationToken token)
    {
        // If the destination already exists, its size and hash must match. It then counts as
        // already received, and false means nothing was moved.
        if (!File.Exists(destination))
        {
            File.Move(temporary, destination);
            return true;
        }
        await using var existing = File.OpenRead(destination);
        if (existing.Length != Size) throw new InvalidDataException(
            "A different file already uses this transfer ID.");
        byte[] existingHash = await SHA256.HashDataAsync(existing, token);
        if (!CryptographicOperations.FixedTimeEquals(expectedHash, existingHash))
            throw new InvalidDataException("A different file already uses this transfer ID.");
        return false;
    }

    public async ValueTask DisposeAsync()
    {
        try { await stream.DisposeAsync(); }
        finally { hash.Dispose(); File.Delete(temporary); }
    }
}
