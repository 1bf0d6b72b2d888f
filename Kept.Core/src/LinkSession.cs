using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Kept.Core;

/// <summary>
/// A sealed Kept Link session between the two ends of a pairing over one stream. The computer
/// that listens is the "mac" end and the device that connects is the "phone" end. After the plain
/// version hello and the two challenges, every frame is sealed with the sender's direction key.
/// Payloads are LinkPacket JSON, LinkChunk (first byte 1) and ScreenFrame (first byte 0x02).
/// </summary>
public sealed class LinkSession : IAsyncDisposable
{
    public const int MinVersion = 2;
    private const int PlainLimit = 65536;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly Stream stream;
    private readonly byte[] sendKey;
    private readonly byte[] receiveKey;
    private readonly SemaphoreSlim writing = new(1, 1);
    private readonly ConcurrentDictionary<Guid, TaskCompletionSource<LinkPacket>> outcomes = new();
    private bool closed;

    private LinkSession(Stream stream, Guid peer, int version, byte[] sendKey, byte[] receiveKey)
    {
        this.stream = stream;
        Peer = peer;
        Version = version;
        this.sendKey = sendKey;
        this.receiveKey = receiveKey;
    }

    /// <summary>The other end's device id.</summary>
    public Guid Peer { get; }
    /// <summary>The version both ends speak: the highest that both ranges hold.</summary>
    public int Version { get; }

    public event Action<string>? TextReceived;
    /// <summary>A received file, kept under the folder given to RunAsync: its path and type.</summary>
    public event Action<string, string>? FileReceived;
    public event Action<ScreenStream>? ScreenStarted;

    /// <summary>How ids travel: the Guid's plain lowercase form.</summary>
    public static string Id(Guid id) => id.ToString("D");

    /// <summary>
    /// A device name as it may be shown: control characters dropped, outer spaces trimmed, at most
    /// 64 characters; null when nothing is left.
    /// </summary>
    public static string? Name(string? name)
    {
        if (name is null) return null;
        var cleaned = string.Concat(name.EnumerateRunes().Where(r => !Rune.IsControl(r))).Trim();
        if (cleaned.Length > 64) cleaned = cleaned[..64].TrimEnd();
        return cleaned.Length == 0 ? null : cleaned;
    }

    /// <summary>Whether the text fits one sealed text packet.</summary>
    public static bool CanSend(string text) =>
        text.Length > 0 && Encode(TextPacket(text)).Length + LinkWire.SealOverheadBytes <= LinkWire.MaxFrameBytes;

    public static Task WritePlain(Stream stream, LinkPacket packet, CancellationToken token) =>
        LinkWire.WriteFrameAsync(stream, Encode(packet), token);

    public static async Task<LinkPacket> ReadPlain(Stream stream, CancellationToken token) =>
        Decode(await LinkWire.ReadFrameAsync(stream, PlainLimit, token));

    /// <summary>The plain hello the listening end writes first: the versions it speaks.</summary>
    public static LinkPacket Hello() => new(null, 0, null, null, null, null, null, MinVersion, LinkWire.MaxVersion);

    /// <summary>
    /// The phone end: reads the listener's hello, sends its challenge and its id, and checks that
    /// the listener is <paramref name="peer"/> and holds the same pairing key.
    /// </summary>
    public static async Task<LinkSession> Connect(Stream stream, Guid ownId, Guid peer, byte[] key, CancellationToken token)
    {
        var version = Negotiate(await ReadPlain(stream, token));
        var phoneChallenge = RandomNumberGenerator.GetBytes(16);
        await WritePlain(stream, new LinkPacket("session", version, null, Id(ownId), null, null, null,
            MinVersion, LinkWire.MaxVersion, Nonce: Convert.ToBase64String(phoneChallenge)), token);
        var reply = await ReadPlain(stream, token);
        if (reply.Type != "challenge" || !Guid.TryParse(reply.Sender, out var sender) || sender != peer
            || reply.Version != version)
            throw new InvalidDataException(reply.Error ?? "The device didn't open a session.");
        var (phoneToMac, macToPhone) = LinkWire.DeriveKeys(key, Challenge(reply.Nonce), phoneChallenge);
        var session = new LinkSession(stream, peer, version, phoneToMac, macToPhone);
        await session.Confirm(first: true, token);
        return session;
    }

    /// <summary>
    /// The mac end, after it wrote Hello and read the phone's request: answers with its own
    /// challenge and checks that the phone holds the key that <paramref name="keyFor"/> gives for
    /// the sender.
    /// </summary>
    public static async Task<LinkSession> Accept(
        Stream stream, LinkPacket request, Guid ownId, Func<Guid, byte[]?> keyFor, CancellationToken token)
    {
        if (!Guid.TryParse(request.Sender, out var peer) || keyFor(peer) is not { } key)
        {
            await WritePlain(stream, new LinkPacket("challenge", 0, null, null, null, null, null,
                Error: "This computer doesn't know this device. Pair it again."), token);
            throw new InvalidDataException("An unpaired device tried to connect.");
        }
        var version = Negotiate(request);
        var phoneChallenge = Challenge(request.Nonce);
        var macChallenge = RandomNumberGenerator.GetBytes(16);
        await WritePlain(stream, new LinkPacket("challenge", version, null, Id(ownId), null, null, null,
            Nonce: Convert.ToBase64String(macChallenge)), token);
        var (phoneToMac, macToPhone) = LinkWire.DeriveKeys(key, macChallenge, phoneChallenge);
        var session = new LinkSession(stream, peer, version, macToPhone, phoneToMac);
        await session.Confirm(first: false, token);
        return session;
    }

    private static int Negotiate(LinkPacket hello)
    {
        var version = Math.Min(LinkWire.MaxVersion, hello.Max ?? 0);
        if (version < Math.Max(MinVersion, hello.Min ?? MinVersion))
            throw new InvalidDataException("The other device runs a Kept version this one can't talk to. Update Kept on both.");
        return version;
    }

    private static byte[] Challenge(string? text)
    {
        var bytes = Convert.FromBase64String(text ?? "");
        return bytes.Length == 16 ? bytes : throw new InvalidDataException("Invalid session challenge.");
    }

    // The phone end speaks first; each side proves it holds the key by sealing "ready".
    private async Task Confirm(bool first, CancellationToken token)
    {
        var ready = new LinkPacket("ready", Version, null, null, null, null, null);
        if (first) await Write(ready, token);
        if ((await ReadSealed(PlainLimit, token)) is not { } answer || Decode(answer).Type != "ready")
            throw new InvalidDataException("The device didn't confirm the session.");
        if (!first) await Write(ready, token);
    }

    public Task Write(LinkPacket packet, CancellationToken token) => WriteFrame(Encode(packet), token);

    internal Task WriteChunk(LinkChunk chunk, CancellationToken token) => WriteFrame(chunk.Encode(), token);

    public Task SendText(string text, CancellationToken token) => Write(TextPacket(text), token);

    internal async Task WriteFrame(byte[] plaintext, CancellationToken token)
    {
        var sealedBytes = LinkWire.Seal(plaintext, sendKey);
        // One writer at a time, so a length prefix and its payload stay together.
        await writing.WaitAsync(token);
        try { await LinkWire.WriteFrameAsync(stream, sealedBytes, token); }
        finally { writing.Release(); }
    }

    /// <summary>
    /// Sends a prepared file and waits for the other end's outcome. A refusal arrives as an
    /// InvalidDataException carrying the receiver's reason.
    /// </summary>
    internal async Task SendFile(OutgoingFile file, IProgress<double>? progress, CancellationToken token)
    {
        var id = Guid.NewGuid();
        var outcome = new TaskCompletionSource<LinkPacket>(TaskCreationOptions.RunContinuationsAsynchronously);
        outcomes[id] = outcome;
        try
        {
            await file.Write(this, id, progress, () => outcome.Task.IsCompleted, token);
            var answer = await outcome.Task.WaitAsync(TimeSpan.FromMinutes(1), token);
            if (answer.Error is { } error) throw new InvalidDataException(error);
        }
        finally { outcomes.TryRemove(id, out _); }
    }

    /// <summary>
    /// Reads until the other end closes: texts, files (kept under <paramref name="folder"/>), file
    /// outcomes and a phone's screen share. A wrong key, a tampered frame or a broken rule ends the
    /// session with an exception; a close, from either end, ends it quietly.
    /// </summary>
    public async Task RunAsync(string peerName, string folder, CancellationToken token)
    {
        IncomingFile? incoming = null;
        string destination = "", mime = "";
        ScreenStream? screen = null;
        try
        {
            while (await ReadSealed(LinkWire.MaxFrameBytes, token) is { } plain)
            {
                if (plain.Length > 0 && plain[0] == 1)
                {
                    var chunk = LinkChunk.Decode(plain);
                    // Chunks of a refused or abandoned transfer may still be on their way.
                    if (incoming is null || chunk.Id != incoming.Id) continue;
                    string? failure = null;
                    try
                    {
                        if (!await incoming.Append(chunk, token)) continue;
                        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                        await incoming.Keep(destination, token);
                    }
                    catch (Exception error) when (error is InvalidDataException or IOException or UnauthorizedAccessException)
                    {
                        failure = error.Message;
                    }
                    await incoming.DisposeAsync();
                    incoming = null;
                    await Write(Outcome(chunk.Id, failure), token);
                    if (failure is null) FileReceived?.Invoke(destination, mime);
                }
                else if (ScreenFrame.IsFrame(plain))
                {
                    if (Version < LinkWire.ScreenVersion) throw new InvalidDataException("Screen frames need a newer Kept Link version.");
                    if (ScreenFrame.Decode(plain) is { } frame) screen?.Deliver(frame);
                }
                else
                {
                    var packet = Decode(plain);
                    switch (packet.Type)
                    {
                        case "text" when !string.IsNullOrEmpty(packet.Text):
                            TextReceived?.Invoke(packet.Text);
                            break;
                        case "file" when Guid.TryParse(packet.Sender, out var id):
                            // A new header abandons an unfinished transfer and its partial file.
                            if (incoming is not null) await incoming.DisposeAsync();
                            incoming = null;
                            try
                            {
                                Directory.CreateDirectory(folder);
                                destination = Path.Combine(folder, id.ToString("N"), OutgoingFile.SafeName(packet.Name ?? ""));
                                mime = packet.Mime ?? OutgoingFile.MimeFor(destination);
                                incoming = new IncomingFile(id, packet.Size ?? 0, packet.Sha256!, Path.Combine(folder, id.ToString("N") + ".part"));
                            }
                            catch (Exception error) when (error is InvalidDataException or IOException or UnauthorizedAccessException)
                            {
                                await Write(Outcome(id, error.Message), token);
                            }
                            break;
                        case "received" when Guid.TryParse(packet.Sender, out var id):
                            if (outcomes.TryGetValue(id, out var waiting)) waiting.TrySetResult(packet);
                            break;
                        case "screen" when Version >= LinkWire.ScreenVersion:
                            screen?.End();
                            screen = new ScreenStream(peerName, Size(packet.Width), Size(packet.Height), this);
                            ScreenStarted?.Invoke(screen);
                            break;
                        case "screen-size":
                            screen?.Resize(Size(packet.Width), Size(packet.Height));
                            break;
                        case "screen-stop":
                            screen?.End();
                            screen = null;
                            break;
                    }
                }
            }
        }
        catch (Exception) when (closed)
        {
            // Closed from this end: nothing went wrong.
        }
        finally
        {
            if (incoming is not null) await incoming.DisposeAsync();
            screen?.End();
            foreach (var waiting in outcomes.Values)
                waiting.TrySetException(new IOException("The connection closed before the device answered."));
        }
    }

    private static int Size(int? value) =>
        value is >= 1 and <= 4096 ? value.Value : throw new InvalidDataException("Invalid screen size.");

    private static LinkPacket Outcome(Guid id, string? error) =>
        new("received", 0, null, Id(id), null, null, null, Error: error);

    private static LinkPacket TextPacket(string text) =>
        new("text", 0, null, null, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), null, null, Text: text);

    // Null when the other end closed the connection between frames.
    private async Task<byte[]?> ReadSealed(int maximum, CancellationToken token)
    {
        byte[] frame;
        try { frame = await LinkWire.ReadFrameAsync(stream, maximum, token); }
        catch (EndOfStreamException) { return null; }
        try { return LinkWire.Open(frame, receiveKey); }
        catch (CryptographicException error)
        {
            throw new InvalidDataException("The device's key didn't match, or a frame was changed on the way. Pair it again.", error);
        }
    }

    private static byte[] Encode(LinkPacket packet) => JsonSerializer.SerializeToUtf8Bytes(packet, Json);

    private static LinkPacket Decode(byte[] json)
    {
        try { return JsonSerializer.Deserialize<LinkPacket>(json, Json) ?? throw new InvalidDataException("Empty Kept Link packet."); }
        catch (JsonException error) { throw new InvalidDataException("Invalid Kept Link packet.", error); }
    }

    public async ValueTask DisposeAsync()
    {
        closed = true;
        await stream.DisposeAsync();
    }
}
