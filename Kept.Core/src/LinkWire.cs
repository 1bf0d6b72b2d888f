/*
 * Secures and frames link traffic. DeriveKeys stretches a 32-byte pairing key and two 16-byte
 * challenges with HKDF-SHA256 into one AES-256-GCM key per direction. Seal and Open encrypt and
 * decrypt single messages under such a key. The frame methods write and read payloads on a stream,
 * each behind a 4-byte big-endian length.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Kept.Core;

public static class LinkWire
{
    public const int MaxFrameBytes = 2097152;
    public const int MaxVersion = 6;
    public const int ScreenVersion = 6;
    /// <summary>
    /// Sealed layout is the 12-byte nonce, then ciphertext as long as the plaintext, then the
    /// 16-byte tag, so 5 plaintext bytes seal to 33.
    /// </summary>
    public const int SealOverheadBytes = 12 + 16;
    public static (byte[] PhoneToMac, byte[] MacToPhone) DeriveKeys(byte[] pairingKey, byte[] macChallenge, byte[] phoneChallenge)
    {
        // Both keys share the salt, nonces and pairing key, and differ only in the direction label
        // inside the HKDF info.
        static byte[] Derive(byte[] key, string direction, byte[] macNonce, byte[] phoneNonce) =>
            HKDF.DeriveKey(HashAlgorithmName.SHA256, key, 32,
                Encoding.UTF8.GetBytes("kept-link-v2"), [.. Encoding.UTF8.GetBytes(direction), .. macNonce, .. phoneNonce]);
        if (pairingKey.Length != 32 || macChallenge.Length != 16 || phoneChallenge.Length != 16)
        {
            throw new ArgumentException("Invalid Kept Link key or challenge size.");
        }
        return (Derive(pairingKey, "phone-to-mac", macChallenge, phoneChallenge),
                Derive(pairingKey, "mac-to-phone", macChallenge, phoneChallenge));
    }

    /// <summary>
    /// A fresh random nonce per call keeps nonces from repeating under one key.
    /// </summary>
    public static byte[] Seal(byte[] plaintext, byte[] key) => Seal(plaintext, key, RandomNumberGenerator.GetBytes(12));
    internal static byte[] Seal(byte[] plaintext, byte[] key, byte[] nonce)
    {
        if (key.Length != 32 || nonce.Length != 12)
        {
            throw new ArgumentException("Invalid AES-256-GCM input.");
        }
        var output = new byte[12 + plaintext.Length + 16];
        nonce.CopyTo(output, 0);
        using var gcm = new AesGcm(key, 16);
        gcm.Encrypt(nonce, plaintext, output.AsSpan(12, plaintext.Length), output.AsSpan(12 + plaintext.Length, 16));
        return output;
    }

    public static byte[] Open(byte[] sealedBytes, byte[] key)
    {
        if (sealedBytes.Length < SealOverheadBytes || key.Length != 32)
        {
            throw new CryptographicException("Invalid sealed frame.");
        }
        var plain = new byte[sealedBytes.Length - SealOverheadBytes];
        using var gcm = new AesGcm(key, 16);
        // Decrypt throws when the tag does not match, so a wrong key or altered bytes yield an
        // exception, not plaintext.
        gcm.Decrypt(sealedBytes.AsSpan(0, 12), sealedBytes.AsSpan(12, plain.Length),
            sealedBytes.AsSpan(12 + plain.Length, 16), plain);
        return plain;
    }

    public static async Task WriteFrameAsync(Stream stream, byte[] payload, CancellationToken token)
    {
        if (payload.Length > MaxFrameBytes)
        {
            throw new InvalidDataException("Frame too large.");
        }
        var length = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(length, payload.Length);
        await stream.WriteAsync(length, token);
        await stream.WriteAsync(payload, token);
    }

    public static async Task<byte[]> ReadFrameAsync(Stream stream, int maximum, CancellationToken token)
    {
        if (maximum is < 0 or > MaxFrameBytes)
        {
            throw new ArgumentOutOfRangeException(nameof(maximum));
        }
        var header = new byte[4];
        // ReadExactlyAsync throws if the stream ends before the header or payload is complete.
        await stream.ReadExactlyAsync(header, token);
        var length = BinaryPrimitives.ReadInt32BigEndian(header);
        // A prefix with its high bit set reads as negative; such lengths, and any above the
        // caller's maximum, fail before the payload buffer is allocated.
        if (length < 0 || length > maximum)
        {
            throw new InvalidDataException("Frame too large.");
        }
        var payload = new byte[length];
        await stream.ReadExactlyAsync(payload, token);
        return payload;
    }
}
