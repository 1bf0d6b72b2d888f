/*
 * Tests LinkSession over real loopback TCP connections, where a phone end and a mac end share a
 * 32-byte pairing key and then exchange text, files and screen frames. Open pairs
 * LinkSession.Connect on the phone side with Accept on the mac side. Accept acts as the listener
 * would: it writes a plain hello, reads the plain request, then calls LinkSession.Accept with a
 * key lookup. The screen test performs the phone's half by hand with LinkWire to show the order of
 * the handshake: plain hello, plain session packet with a nonce, plain challenge, then sealed
 * ready packets under the derived keys. Sessions that open are kept in a list and disposed, along
 * with the temporary folder, after each test.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Kept.Core;

namespace Kept.Tests;

public sealed class LinkSessionTests : IAsyncLifetime
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
    private readonly string folder = Directory.CreateTempSubdirectory("kept-link-").FullName;
    private readonly byte[] key = RandomNumberGenerator.GetBytes(32);
    private readonly Guid mac = Guid.NewGuid(), phone = Guid.NewGuid();
    /// <summary>
    /// Cancels after 30 seconds, which bounds every socket call and every RunAsync loop in a test.
    /// </summary>
    private readonly CancellationToken token = new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token;

    /// <summary>
    /// Every session that completes its handshake is added here, so DisposeAsync closes it even
    /// when an assertion fails.
    /// </summary>
    private readonly List<LinkSession> opened = [];

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        foreach (var session in opened) await session.DisposeAsync();
        Directory.Delete(folder, recursive: true);
    }

    [Fact]
    public async Task Both_ends_with_the_pairing_key_carry_text_each_way()
    {
        var (macEnd, phoneEnd) = await Open(key);
        // The handlers are attached before the receive loops start, so text that arrives at once
        // is still caught.
        var atMac = Received(macEnd);
        var atPhone = Received(phoneEnd);
        // RunAsync is not awaited because it is the session's receive loop. Its first argument is
        // the name the session gives the peer, which the screen test sees as ScreenStream.Name.
        _ = macEnd.RunAsync("Phone", folder, token);
        _ = phoneEnd.RunAsync("Mac", folder, token);

        await phoneEnd.SendText("from the phone", token);
        await macEnd.SendText("from the mac", token);

        Assert.Equal("from the phone", await atMac.WaitAsync(Wait));
        Assert.Equal("from the mac", await atPhone.WaitAsync(Wait));
        // Peer holds the id that the other end presented during the handshake.
        Assert.Equal(phone, macEnd.Peer);
        Assert.Equal(mac, phoneEnd.Peer);
    }

    [Fact]
    public async Task A_wrong_key_opens_no_session_on_either_end()
    {
        // Only the phone uses a random key, while the mac still looks up the real one. Open also
        // asserts that the mac side throws.
        var opening = Open(RandomNumberGenerator.GetBytes(32));
        await Assert.ThrowsAsync<InvalidDataException>(() => opening);
    }

    [Fact]
    public async Task A_sent_file_arrives_whole_and_a_bad_checksum_is_refused()
    {
        var (macEnd, phoneEnd) = await Open(key);
        var arrived = new TaskCompletionSource<string>();
        macEnd.FileReceived += (path, _) => arrived.TrySetResult(path);
        _ = macEnd.RunAsync("Phone", folder, token);
        _ = phoneEnd.RunAsync("Mac", folder, token);
        var source = Path.Combine(Directory.CreateTempSubdirectory("kept-send-").FullName, "photo.bin");
        // At 600,000 bytes the file spans several chunks, because the out-of-order test shows that
        // LinkChunk.MaxBytes is below 300,000.
        var bytes = RandomNumberGenerator.GetBytes(600_000);
        File.WriteAllBytes(source, bytes);
        var file = await OutgoingFile.Prepare(source, null, null, token);

        await phoneEnd.SendFile(file, null, token);
        var path = await arrived.Task.WaitAsync(Wait);

        Assert.Equal(bytes, File.ReadAllBytes(path));
        Assert.Equal("photo.bin", Path.GetFileName(path));
        // The same file is re-sent with a digest that does not match its content, and the refusal
        // must mention the checksum.
        var refused = await Assert.ThrowsAsync<InvalidDataException>(
            () => phoneEnd.SendFile(file with { Sha256 = new string('0', 64) }, null, token));
        Assert.Contains("checksum", refused.Message);
        // Only the first copy exists, so the refused transfer left no partial file behind.
        Assert.Single(Directory.GetFiles(folder, "*", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task A_chunk_out_of_order_leaves_no_file()
    {
        var (macEnd, phoneEnd) = await Open(key);
        var files = 0;
        macEnd.FileReceived += (_, _) => files++;
        var atMac = Received(macEnd);
        _ = macEnd.RunAsync("Phone", folder, token);
        // The source is placed beside the receive folder rather than inside it, so the final
        // emptiness check sees only what was received.
        var source = Path.Combine(folder, "..", $"kept-{Guid.NewGuid():N}.bin");
        File.WriteAllBytes(source, RandomNumberGenerator.GetBytes(300_000));
        var file = await OutgoingFile.Prepare(source, null, null, token);
        var id = Guid.NewGuid();

        // Sends the header and then chunk 1 directly, skipping chunk 0. The chunk's size is what
        // would remain after a full first chunk: 300,000 − MaxBytes.
        await phoneEnd.Write(file.Header(id), token);
        await phoneEnd.WriteChunk(new LinkChunk(id, 1, new byte[300_000 - LinkChunk.MaxBytes]), token);
        // The mac reads the stream in order, so once this text arrives, the stray chunk has
        // already been handled.
        await phoneEnd.SendText("after", token);
        await atMac.WaitAsync(Wait);

        File.Delete(source);
        Assert.Equal(0, files);
        Assert.Empty(Directory.GetFiles(folder, "*", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task A_phones_screen_reaches_the_stream_and_requests_reach_the_phone()
    {
        // The phone end is written out by hand, as a phone app speaks the protocol.
        var (macStream, phoneStream) = await Loopback();
        var accepting = Accept(macStream, key);
        // Max is the highest version in the mac's plain hello, and the phone answers with that
        // version.
        var version = (await LinkSession.ReadPlain(phoneStream, token)).Max!.Value;
        var phoneChallenge = RandomNumberGenerator.GetBytes(16);
        // The phone's session packet carries its id and a 16-byte challenge encoded as the Nonce.
        await LinkSession.WritePlain(phoneStream, new LinkPacket("session", version, null, LinkSession.Id(phone),
            null, null, null, 2, version, Nonce: Convert.ToBase64String(phoneChallenge)), token);
        var challenge = await LinkSession.ReadPlain(phoneStream, token);
        // The mac's plain reply carries its own nonce. Deriving with the mac nonce first and the
        // phone nonce second gives the phone its send and receive keys.
        var (send, receive) = LinkWire.DeriveKeys(key, Convert.FromBase64String(challenge.Nonce!), phoneChallenge);
        await Seal(phoneStream, Json(new LinkPacket("ready", version, null, null, null, null, null)), send);
        Assert.Equal("ready", (await Unseal(phoneStream, receive)).Type);
        // The accepting task completes only after the sealed ready packets have been exchanged.
        var macEnd = await accepting;
        opened.Add(macEnd);
        var started = new TaskCompletionSource<ScreenStream>();
        macEnd.ScreenStarted += stream => started.TrySetResult(stream);
        _ = macEnd.RunAsync("Pixel", folder, token);

        await Seal(phoneStream, Json(new LinkPacket("screen", version, null, null, null, null, null, Width: 1080, Height: 2400)), send);
        var screen = await started.Task.WaitAsync(Wait);
        var frame = new TaskCompletionSource<(byte[] Data, bool Key, ulong Pts)>();
        screen.FrameReady += (data, keyframe, pts) => frame.TrySetResult((data, keyframe, pts));
        // Screen frames are sealed binary from ScreenFrame.Encode rather than JSON: a keyframe
        // flag, a pts of 42 and the payload.
        await Seal(phoneStream, new ScreenFrame(true, 42, [0, 0, 0, 1, 0x65]).Encode(), send);

        var shown = await frame.Task.WaitAsync(Wait);
        // The name comes from the RunAsync argument, and the size comes from the screen packet.
        Assert.Equal(("Pixel", 1080, 2400), (screen.Name, screen.Width, screen.Height));
        Assert.Equal(new byte[] { 0, 0, 0, 1, 0x65 }, shown.Data);
        Assert.True(shown.Key);
        Assert.Equal(42UL, shown.Pts);
        // Calls on the stream go back to the phone as sealed packets of type screen-keyframe and
        // screen-stop.
        screen.RequestKeyframe();
        Assert.Equal("screen-keyframe", (await Unseal(phoneStream, receive)).Type);
        screen.Stop();
        Assert.Equal("screen-stop", (await Unseal(phoneStream, receive)).Type);
        Assert.True(screen.IsStopped);
    }

    private Task<string> Received(LinkSession session)
    {
        var text = new TaskCompletionSource<string>();
        // TrySetResult keeps the first text and ignores any later ones.
        session.TextReceived += value => text.TrySetResult(value);
        return text.Task;
    }

    private async Task<(LinkSession Mac, LinkSession Phone)> Open(byte[] phoneKey)
    {
        var (macStream, phoneStream) = await Loopback();
        var accepting = Accept(macStream, key);
        LinkSession phoneEnd;
        try { phoneEnd = await LinkSession.Connect(phoneStream, phone, mac, phoneKey, token); }
        catch
        {
            await Assert.ThrowsAsync<InvalidDataException>(() => accepting);
            throw;
        }
        opened.Add(phoneEnd);
        opened.Add(await accepting);
        // opened[^1] is the mac session that was added just above.
        return (opened[^1], phoneEnd);
    }

    private async Task<LinkSession> Accept(Stream stream, byte[] macKey)
    {
        try
        {
            await LinkSession.WritePlain(stream, LinkSession.Hello(), token);
            var request = await LinkSession.ReadPlain(stream, token);
            // The lookup returns macKey only for the known phone id and null for any other id.
            return await LinkSession.Accept(stream, request, mac, id => id == phone ? macKey : null, token);
        }
        catch
        {
            // As the listener does: a failed handshake closes the connection.
            await stream.DisposeAsync();
            throw;
        }
    }

    private async Task<(Stream Mac, Stream Phone)> Loopback()
    {
        // Port 0 picks a free port. The connect is started before the accept so both can finish,
        // and disposing the listener leaves the accepted connection open.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var client = new TcpClient();
        var connecting = client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port, token);
        var server = await listener.AcceptTcpClientAsync(token);
        await connecting;
        return (server.GetStream(), client.GetStream());
    }

    private static byte[] Json(LinkPacket packet) =>
        JsonSerializer.SerializeToUtf8Bytes(packet, new JsonSerializerOptions(JsonSerializerDefaults.Web));

    private Task Seal(Stream stream, byte[] plain, byte[] sendKey) =>
        LinkWire.WriteFrameAsync(stream, LinkWire.Seal(plain, sendKey), token);

    private async Task<LinkPacket> Unseal(Stream stream, byte[] receiveKey) =>
        JsonSerializer.Deserialize<LinkPacket>(LinkWire.Open(await LinkWire.ReadFrameAsync(stream, LinkWire.MaxFrameBytes, token), receiveKey),
            new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
}
