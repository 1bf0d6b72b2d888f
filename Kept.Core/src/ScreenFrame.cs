/*
 * Lays out one screen frame: a 0x02 marker, a flags byte whose low bit marks a keyframe, an 8-byte
 * big-endian timestamp, then the data. Encode and Decode mirror each other.
 */
using System.Buffers.Binary;

namespace Kept.Core;

// One negotiated frame, its plaintext form.
internal sealed record ScreenFrame(bool IsKeyframe, ulong Pts, byte[] Data)
{
    internal const byte Marker = 0x02;
    internal const int HeaderBytes = 10;

    private const byte KeyframeFlag = 1;

    internal static bool IsFrame(ReadOnlySpan<byte> plaintext) =>
        plaintext.Length > 0 && plaintext[0] == Marker;

    /// <summary>
    /// Leaves the seal's overhead beyond the header within LinkWire.MaxFrameBytes; the long sum
    /// can't overflow near int.MaxValue.
    /// </summary>
    internal static bool Fits(int dataBytes) =>
        HeaderBytes + (long)dataBytes + LinkWire.SealOverheadBytes <= LinkWire.MaxFrameBytes;

    internal static ScreenFrame? Decode(byte[] plaintext)
    {
        // A frame with no data past the 10-byte header, or with another marker, yields null
        // instead of throwing.
        if (plaintext.Length <= HeaderBytes || plaintext[0] != Marker)
        {
            return null;
        }

        var pts = BinaryPrimitives.ReadUInt64BigEndian(plaintext.AsSpan(2, 8));

        // Only bit 0 of the flags is read, and the range slice copies the data.
        return new ScreenFrame((plaintext[1] & KeyframeFlag) != 0, pts, plaintext[HeaderBytes..]);
    }

    internal byte[] Encode()
    {
        var bytes = new byte[HeaderBytes + Data.Length];
        bytes[0] = Marker;
        bytes[1] = IsKeyframe ? KeyframeFlag : (byte)0;
        BinaryPrimitives.WriteUInt64BigEndian(bytes.AsSpan(2, 8), Pts);
        Data.CopyTo(bytes, HeaderBytes);

        return bytes;
    }
}
