using System.Net;
using System.Net.Sockets;
using Kept.Core;
using Kept.Windows.Devices;

namespace Kept.Tests;

public class DesktopPairingTests
{
    static readonly Guid Initiator = Guid.NewGuid(), Responder = Guid.NewGuid();

    sealed class Prompts
    {
        public bool Accept = true, InitiatorCompares = true, ResponderCompares = true;
        public string? InitiatorCode, ResponderCode;
        public int Listening;
    }

    /// <summary>
    /// Both ends over one loopback connection, as DeviceLink runs them: the listener writes the
    /// hello, reads the request and responds. Waits for both, whatever their outcome.
    /// </summary>
    static async Task<(Task<PairedDevice> Initiator, Task<PairedDevice> Responder)> Pair(Prompts prompts)
    {
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var token = deadline.Token;
        var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        try
        {
            prompts.Listening = ((IPEndPoint)server.LocalEndpoint).Port;
            using var client = new TcpClient();
            var connecting = client.ConnectAsync(IPAddress.Loopback, prompts.Listening, token);
            using var incoming = await server.AcceptTcpClientAsync(token);
            await connecting;

            var responder = Respond(incoming.GetStream());
            var initiator = DesktopPairing.Initiate(client.GetStream(), Initiator, "Sender", "127.0.0.1", prompts.Listening, 4242,
                (_, code, _) => { prompts.InitiatorCode = code; return Task.FromResult(prompts.InitiatorCompares); }, token);
            try { await Task.WhenAll(initiator, responder); } catch { }
            return (initiator, responder);

            async Task<PairedDevice> Respond(Stream stream)
            {
                await LinkSession.WritePlain(stream, LinkSession.Hello(), token);
                var request = await LinkSession.ReadPlain(stream, token);
                return await DesktopPairing.Respond(stream, request, Responder, "Receiver", "10.0.0.2", prompts.Listening,
                    (_, _) => Task.FromResult(prompts.Accept),
                    (_, code, _) => { prompts.ResponderCode = code; return Task.FromResult(prompts.ResponderCompares); }, token);
            }
        }
        finally { server.Stop(); }
    }

    [Fact]
    public async Task Pairing_AgreesOnCodeAndKeyAndRecordsEachOther()
    {
        var prompts = new Prompts();
        var (initiator, responder) = await Pair(prompts);
        var peer = await initiator;
        var listener = await responder;

        Assert.Matches("^[0-9]{6}$", prompts.InitiatorCode);
        Assert.Equal(prompts.InitiatorCode, prompts.ResponderCode);
        Assert.Equal(32, peer.Key.Length);
        Assert.Equal(peer.Key, listener.Key);
        // Each side records the other, at the address it reaches it by.
        Assert.Equal((Responder, "Receiver", true, "127.0.0.1", prompts.Listening),
            (peer.Id, peer.Name, peer.IsComputer, peer.Host, peer.Port));
        Assert.Equal((Initiator, "Sender", true, "10.0.0.2", 4242),
            (listener.Id, listener.Name, listener.IsComputer, listener.Host, listener.Port));
    }

    [Fact]
    public async Task DeclinedAccept_PairsNobodyAndShowsNoCode()
    {
        var prompts = new Prompts { Accept = false };
        var (initiator, responder) = await Pair(prompts);

        await Assert.ThrowsAsync<InvalidOperationException>(() => responder);
        var refused = await Assert.ThrowsAsync<InvalidDataException>(() => initiator);
        Assert.Equal("Receiver declined the pairing.", refused.Message);
        Assert.Null(prompts.InitiatorCode);
        Assert.Null(prompts.ResponderCode);
    }

    [Fact]
    public async Task CodesNotConfirmed_PairsNobodyOnEitherSide()
    {
        var (initiator, responder) = await Pair(new Prompts { InitiatorCompares = false });
        await Assert.ThrowsAsync<InvalidOperationException>(() => initiator);
        // The responder confirmed its code, then learns the other side didn't.
        await Assert.ThrowsAsync<InvalidDataException>(() => responder);
    }
}
