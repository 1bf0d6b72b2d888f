/*
 * Parses a chunk: a leading byte of 1, a big-endian 16-byte id, a big-endian 32-bit index, then 1
 * to 262144 data bytes.
 */
using System.Buffers.Binary;

namespace Kept.Core;

internal sealed record LinkChunk(Guid Id, uint Index, ReadOnlyMemory<byte> Data)
{
    internal const int MaxBytes = 262144;
    private const int HeaderBytes = 21;
    internal static LinkChunk Decode(byte[] bytes)
    {
        if (bytes.Length <= HeaderBytes || bytes.Length > HeaderBytes + MaxBytes || bytes[0] != 1)
        {
            throw new InvalidDataException("Invalid file chunk.");
        }
        // Data is a view over the input array from byte 21, not a copy.
        return new(new Guid(bytes.AsSpan(1, 16), bigEndian: true), BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(17, 4)), bytes.AsMemory(HeaderBytes));
    }
}
