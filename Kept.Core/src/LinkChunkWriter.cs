/*
 * Turns one file chunk into a byte frame: a leading byte of 1, the 16-byte id, a big-endian index,
 * then the data.
 */
using System.Buffers.Binary;
using System.IO;

namespace Kept.Core;

internal static class LinkChunkWriter
{
    internal static byte[] Encode(this LinkChunk chunk)
    {
        // Empty chunks and chunks over MaxBytes are both rejected.
        if (chunk.Data.Length is > LinkChunk.MaxBytes or 0)
        {
            throw new InvalidDataException("Invalid file chunk.");
        }

        // 21 is 1 + 16 + 4 header bytes, so 1000 data bytes give a 1021-byte frame.
        var bytes = new byte[21 + chunk.Data.Length];
        bytes[0] = 1;
        chunk.Id.TryWriteBytes(bytes.AsSpan(1, 16), bigEndian: true, out _);
        BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(17, 4), chunk.Index);
        chunk.Data.Span.CopyTo(bytes.AsSpan(21));

        return bytes;
    }
}
