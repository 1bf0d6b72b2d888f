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
        public bool Accept = true, InitiatorCompares = true, ResponderCompares = true, InitiatorWaitsForResponder;
        public string? InitiatorCode, ResponderCode;
        public int Listening;
    }

    /// <summary>
    /// Both ends over one loopback connection, as DeviceLink runs them: the listener writes the
    /// hello, reads the request and responds, and closes the connection when that fails. Waits for
    /// both, whatever their outcome.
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
                async (_, code, _) =>
                {
                    prompts.InitiatorCode = code;
                    if (prompts.InitiatorWaitsForResponder) await Task.WhenAny(responder);
                    return prompts.InitiatorCompares;
                }, token);
            try { await Task.WhenAll(initiator, responder); } catch { }
            return (initiator, responder);

            async Task<PairedDevice> Respond(Stream stream)
            {
                try
                {
                    await LinkSession.WritePlain(stream, LinkSession.Hello(), token);
                    var request = await LinkSession.ReadPlain(stream, token);
                    return await DesktopPairing.Respond(stream, request, Responder, "Receiver", "10.0.0.2", prompts.Listening,
                        (_, _) => Task.FromResult(prompts.Accept),
                        (_, code, _) => { prompts.ResponderCode = code; return Task.FromResult(prompts.ResponderCompares); }, token);
                }
                catch { incoming.Dispose(); throw; }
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

    [Fact]
    public async Task CodeRefusedBeforeTheOtherConfirms_ReportsTheRefusal()
    {
        // The responder refuses and closes before the initiator's user confirms the code.
        var (initiator, responder) = await Pair(new Prompts { ResponderCompares = false, InitiatorWaitsForResponder = true });
        await Assert.ThrowsAsync<InvalidOperationException>(() => responder);
        var refused = await Assert.ThrowsAsync<InvalidDataException>(() => initiator);
        Assert.Equal("The codes weren't confirmed on the other computer. Nothing was paired.", refused.Message);
    }
}
