/*
 * Checks and hashes a local file, then sends it over a link session as a header followed by
 * numbered chunks. Prepare rejects missing, empty and oversized files and reads the file once for
 * a lowercase hex SHA-256. SafeName and MimeFor fill in the name and type when the caller gives
 * none. Write reopens the path, sends Header first, then streams chunks of at most
 * LinkChunk.MaxBytes, stopping early once the answered callback returns true.
 */
using System.Security.Cryptography;
using System.Text;

namespace Kept.Core;

// A file staged for sending. The path may still disappear between menu time and
// send time, which is why preparation validates and hashes up front.
internal sealed record OutgoingFile(string Path, string Name, string Mime, long Size, string Sha256)
{
    internal static async Task<OutgoingFile> Prepare(
        string path, string? name, string? mime, CancellationToken token)
    {
        var info = new FileInfo(path);
        if (!info.Exists)
        {
            throw new FileNotFoundException("The file is no longer there.", path);
        }

        // Zero-length and over-limit files fail here, before any hashing.
        if (info.Length == 0)
        {
            throw new InvalidOperationException("Empty files can't be sent.");
        }

        if (info.Length > IncomingFile.MaxBytes)
        {
            throw new InvalidOperationException("Files over 100 MB can't be sent.");
        }

        await using var stream = File.OpenRead(path);
        var digest = Convert.ToHexString(await SHA256.HashDataAsync(stream, token)).ToLowerInvariant();

        // A name from the caller is cleaned just like one taken from the path.
        return new OutgoingFile(path, SafeName(name ?? System.IO.Path.GetFileName(path)), mime ?? MimeFor(path), info.Length, digest);
    }

    /// <summary>
    /// UnixMs is read at call time, so every call stamps a fresh time.
    /// </summary>
    internal LinkPacket Header(Guid id) => new(
        Type: "file",
        Version: 0,
        Name: Name,
        Sender: LinkSession.Id(id),
        UnixMs: DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        Mime: Mime,
        Size: Size,
        Sha256: Sha256);

    internal async Task Write(LinkSession session, Guid id, IProgress<double>? progress, Func<bool> answered, CancellationToken token)
    {
        // The header goes out before the file is reopened, so a failure opening it comes after the
        // header is sent.
        await session.Write(Header(id), token);

        await using var stream = new FileStream(
            Path, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 65536, useAsync: true);

        var buffer = new byte[LinkChunk.MaxBytes];
        long sent = 0;
        uint index = 0;

        while (sent < Size)
        {
            // Checked before each chunk; if the other side has already answered, only the chunks
            // sent so far follow the header.
            if (answered())
            {
                break;
            }

            // A Size of 2.5 × MaxBytes gives two full chunks, 0 and 1, then a half-size chunk 2.
            var wanted = (int)Math.Min(LinkChunk.MaxBytes, Size - sent);
            // Throws if the file has shrunk since Prepare measured it.
            await stream.ReadExactlyAsync(buffer.AsMemory(0, wanted), token);

            // The buffer is reused, and the next read overwrites it only after this write is
            // awaited.
            await session.WriteChunk(new LinkChunk(id, index++, buffer.AsMemory(0, wanted)), token);
            sent += wanted;
            progress?.Report((double)sent / Size);
        }
    }

    // Control characters and slashes must not survive the round trip; the fallback is "File".
    internal static string SafeName(string name)
    {
        // Drops control runes and the characters /, : and \, then trims spaces and leading dots,
        // so "../a.txt" becomes "a.txt".
        var cleaned = string.Concat(name.EnumerateRunes()
                .Where(r => !Rune.IsControl(r) && r.Value is not ('/' or ':' or '\\')))
            .Trim()
            .TrimStart('.');

        if (cleaned.Length > 120)
        {
            // A character outside the basic plane is kept whole or dropped, never split in two.
            cleaned = cleaned[..(char.IsHighSurrogate(cleaned[119]) ? 119 : 120)];
        }

        return cleaned.Length == 0 ? "File" : cleaned;
    }

    /// <summary>
    /// Unknown or missing extensions give application/octet-stream.
    /// </summary>
    internal static string MimeFor(string path) => System.IO.Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".gif" => "image/gif",
        ".heic" => "image/heic",
        ".webp" => "image/webp",
        ".bmp" => "image/bmp",
        ".tif" or ".tiff" => "image/tiff",
        ".pdf" => "application/pdf",
        ".txt" => "text/plain",
        ".zip" => "application/zip",
        ".mp4" => "video/mp4",
        ".mov" => "video/quicktime",
        ".mp3" => "audio/mpeg",
        _ => "application/octet-stream",
    };
}
