using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Kept.Core;

namespace Kept.Windows.Devices;

/// <summary>
/// Pairs two computers over one stream, after the listener's plain version hello. Each side sends a
/// "pair" offer with its id, name, listening port and an ECDH P-256 public key; both derive the
/// 32-byte pairing key and a 6-digit code from the shared secret and a transcript of both offers.
/// Once the users have compared the codes, each side sends a confirmation that the other checks. A
/// declined prompt or a mismatch pairs nobody: the side that stops sends a refusal and both throw.
/// </summary>
internal static class DesktopPairing
{
    public static async Task<PairedDevice> Initiate(Stream stream, Guid ownId, string ownName, string host, int peerPort, int ownPort,
        Func<string, string, CancellationToken, Task<bool>> compare, CancellationToken token)
    {
        var hello = await LinkSession.ReadPlain(stream, token);
        if (hello.Type is not null || (hello.Max ?? 0) < LinkSession.MinVersion)
            throw new InvalidDataException("The other computer runs a Kept version this one can't pair with. Update Kept on both.");
        using var ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var offer = Offer(ownId, ownName, ecdh, ownPort);
        await LinkSession.WritePlain(stream, offer, token);
        var reply = await LinkSession.ReadPlain(stream, token);
        var (peerId, peerName) = Check(reply, ownId);
        var key = await Agree(stream, ecdh, offer, reply, true, peerName, compare, token);
        return new PairedDevice(peerId, peerName, key, true, peerPort, host, reply.Platform, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// The listening side, after it wrote the hello and read <paramref name="request"/>. The
    /// initiator's listening port comes from the request; <paramref name="port"/> is this side's.
    /// </summary>
    public static async Task<PairedDevice> Respond(Stream stream, LinkPacket request, Guid ownId, string ownName, string host, int port,
        Func<string, CancellationToken, Task<bool>> accept, Func<string, string, CancellationToken, Task<bool>> compare,
        CancellationToken token)
    {
        var (peerId, peerName) = Check(request, ownId);
        if (request.Port is not (>= 1 and <= 65535)) throw new InvalidDataException("The other computer sent an invalid pairing request.");
        if (!await accept(peerName, token)) throw await Refused(stream, $"{ownName} declined the pairing.", token);
        using var ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var offer = Offer(ownId, ownName, ecdh, port);
        await LinkSession.WritePlain(stream, offer, token);
        var key = await Agree(stream, ecdh, request, offer, false, peerName, compare, token);
        return new PairedDevice(peerId, peerName, key, true, request.Port.Value, host, request.Platform, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow);
    }

    private static LinkPacket Offer(Guid ownId, string ownName, ECDiffieHellman ecdh, int port) =>
        new("pair", LinkSession.MinVersion, ownName, LinkSession.Id(ownId), null, null, null,
            Key: Convert.ToBase64String(ecdh.ExportSubjectPublicKeyInfo()), Platform: "windows", Port: port);

    private static (Guid Id, string Name) Check(LinkPacket packet, Guid ownId)
    {
        if (packet.Error is { } error) throw new InvalidDataException(error);
        if (packet.Type != "pair" || !Guid.TryParse(packet.Sender, out var id) || id == Guid.Empty || id == ownId || packet.Key is null)
            throw new InvalidDataException("The other computer sent an invalid pairing request.");
        return (id, LinkSession.Name(packet.Name) ?? "Computer");
    }

    /// <summary><paramref name="first"/> is the initiator's offer, <paramref name="second"/> the responder's.</summary>
    private static async Task<byte[]> Agree(Stream stream, ECDiffieHellman ecdh, LinkPacket first, LinkPacket second, bool initiator,
        string peerName, Func<string, string, CancellationToken, Task<bool>> compare, CancellationToken token)
    {
        using var peer = ECDiffieHellman.Create();
        byte[] peerKey;
        try { peerKey = Convert.FromBase64String((initiator ? second : first).Key!); }
        catch (FormatException invalid) { throw new InvalidDataException("The other computer sent an invalid key.", invalid); }
        peer.ImportSubjectPublicKeyInfo(peerKey, out _);
        var secret = ecdh.DeriveRawSecretAgreement(peer.PublicKey);
        // Both sides hash the same offers, so a changed id, name or key gives each a different code.
        var salt = SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new[]
            { first.Sender, first.Name, first.Key, second.Sender, second.Name, second.Key }));
        byte[] Derive(string label, int length) =>
            HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, length, salt, Encoding.UTF8.GetBytes(label));
        var key = Derive("kept-pair-key", 32);
        var code = (BinaryPrimitives.ReadUInt32BigEndian(Derive("kept-pair-code", 4)) % 1_000_000).ToString("D6");
        var confirmation = Derive("kept-pair-confirm", 32);
        CryptographicOperations.ZeroMemory(secret);
        byte[] Proof(string role) => Encoding.UTF8.GetBytes(Convert.ToBase64String(HMACSHA256.HashData(confirmation, Encoding.UTF8.GetBytes(role))));

        if (!await compare(peerName, code, token))
            throw await Refused(stream, "The codes weren't confirmed on the other computer. Nothing was paired.", token);
        IOException? failed = null;
        try
        {
            await LinkSession.WritePlain(stream, new LinkPacket("pair-confirm", 0, null, null, null, null, null,
                Key: Encoding.UTF8.GetString(Proof(initiator ? "initiator" : "responder"))), token);
        }
        // The other side may have refused and closed already: its refusal still waits to be read.
        catch (IOException error) { failed = error; }
        LinkPacket answer;
        try { answer = await LinkSession.ReadPlain(stream, token); }
        catch (IOException) when (failed is not null) { throw failed; }
        if (answer.Error is { } refusal) throw new InvalidDataException(refusal);
        if (failed is not null) throw failed;
        if (answer.Type != "pair-confirm" ||
            !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(answer.Key ?? ""), Proof(initiator ? "responder" : "initiator")))
            throw new CryptographicException("The codes didn't match. Nothing was paired.");
        return key;
    }

    /// <summary>
    /// Tells the other side, if it still can, that this side stopped; gives the exception to throw
    /// here. A cancelled token stays a cancellation, so a timeout reads as one.
    /// </summary>
    private static async Task<Exception> Refused(Stream stream, string reason, CancellationToken token)
    {
        if (token.IsCancellationRequested) return new OperationCanceledException(token);
        try { await LinkSession.WritePlain(stream, new LinkPacket("pair", 0, null, null, null, null, null, Error: reason), token); }
        catch (Exception error) when (error is IOException or ObjectDisposedException or OperationCanceledException) { }
        return new InvalidOperationException("Pairing was cancelled. Nothing was paired.");
    }
}
