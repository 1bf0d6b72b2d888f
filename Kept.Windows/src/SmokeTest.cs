/*
 * Backs the `--smoke-test` exit code: 0 on success, 1 on any failure. It first runs a real desktop
 * pairing over loopback TCP and checks that the paired device survives a `DeviceStore` save and
 * load. Then it shows a real `MainWindow` with a paused bridge and no device link for 300 ms and
 * shuts down. Success requires that `library.json` exists in the temporary folder afterwards. That
 * folder is created per run and deleted in `finally`.
 */
using Kept.Core;
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Kept.Windows.Devices;
using Kept.Windows.Platform;

namespace Kept.Windows;

/// <summary>Creates the real desktop window off-screen and exercises the formal persistence format.</summary>
static class SmokeTest
{
    public static int Run()
    {
        // A fresh GUID name keeps concurrent runs from sharing files.
        var dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "Kept-Smoke-" + Guid.NewGuid());
        System.IO.Directory.CreateDirectory(dir);
        try
        {
            VerifyComputerPairing(dir).GetAwaiter().GetResult();
            var app = new System.Windows.Application { ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown };
            // Paused, so nothing copied during the test is captured.
            using var bridge = new DesktopBridge { IsPaused = true };
            var window = new MainWindow(new History(new Library()), new LibraryStore(System.IO.Path.Combine(dir, "library.json")), bridge, null);
            app.MainWindow = window;
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
            // Stopping the timer first makes the tick run once; the exit code then rests on
            // `library.json` having been written while the window ran or stopped.
            timer.Tick += (_, _) => { timer.Stop(); window.Stop(); app.Shutdown(); };
            window.Show();
            timer.Start();
            app.Run();
            return System.IO.File.Exists(System.IO.Path.Combine(dir, "library.json")) ? 0 : 1;
        }
        catch (Exception error) { Console.Error.WriteLine(error); return 1; }
        finally { System.IO.Directory.Delete(dir, recursive: true); }
    }

    private static async Task VerifyComputerPairing(string directory)
    {
        // The deadline token cancels every connect, read and write below after eight seconds.
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(8));
        var token = deadline.Token;
        // Port 0 takes any free port, and that port is passed as both port arguments to
        // `Initiate`.
        using var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        var port = ((IPEndPoint)server.LocalEndpoint).Port;
        using var client = new TcpClient();
        // The connect starts before the accept is awaited, so both halves can complete.
        var connecting = client.ConnectAsync(IPAddress.Loopback, port, token);
        using var incoming = await server.AcceptTcpClientAsync(token);
        await connecting;

        // Both codes are checked, not assumed equal: comparing one with itself would
        // pass even if each side walked a different transcript and paired nobody.
        string? initiatorCode = null, responderCode = null;
        var initiator = Guid.NewGuid(); var responder = Guid.NewGuid();
        // The responder side starts before `Initiate` is awaited, so both ends of the handshake
        // run at once on one thread.
        var response = Respond();
        var peer = await DesktopPairing.Initiate(client.GetStream(), initiator, "Sender", "127.0.0.1", port, port,
            (_, code, _) => { initiatorCode = code; return Task.FromResult(true); }, token);
        var listener = await response;
        // The ids must be crossed (each side sees the other), the two codes must match, and both
        // keys must be byte-equal.
        if (peer.Id != responder || listener.Id != initiator ||
            initiatorCode == null || initiatorCode != responderCode ||
            !peer.Key.AsSpan().SequenceEqual(listener.Key))
            throw new System.IO.InvalidDataException("Desktop pairing did not agree on the code and key.");
        var path = System.IO.Path.Combine(directory, "devices.dat");
        new DeviceStore(initiator, new[] { peer }).Save(path);
        var stored = DeviceStore.Load(path);
        if (stored.Id != initiator || stored.Devices.Single().Id != responder ||
            !stored.Devices.Single().Key.AsSpan().SequenceEqual(peer.Key))
            throw new System.IO.InvalidDataException("Paired device did not survive a protected store round trip.");

        async Task<PairedDevice> Respond()
        {
            var stream = incoming.GetStream();
            // The responder writes a plain packet carrying `LinkSession.MinVersion` first, then
            // reads the initiator's request.
            await LinkSession.WritePlain(stream, new LinkPacket(null, 0, null, null, null, null, null,
                LinkSession.MinVersion, 5), token);
            var request = await LinkSession.ReadPlain(stream, token);
            return await DesktopPairing.Respond(stream, request, responder, "Receiver", "127.0.0.1", port,
                (_, _) => Task.FromResult(true), (_, code, _) => { responderCode = code; return Task.FromResult(true); }, token);
        }
    }
}
