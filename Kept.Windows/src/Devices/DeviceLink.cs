using System.Buffers.Text;
using System.ComponentModel;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Kept.Core;

namespace Kept.Windows.Devices;

/// <summary>
/// The link to paired phones and computers: devices.dat, the listener with its advert, discovery
/// of nearby computers, phone invitations, computer pairing and the sealed sessions. It is created
/// and driven on the UI thread, and every await resumes there, so its state needs no locks and its
/// events and delegates reach windows on that thread.
/// </summary>
internal sealed class DeviceLink : IDisposable
{
    /// <summary>A phone's screen share, raised as it starts.</summary>
    internal sealed class ScreenShares
    {
        public event Action<ScreenStream>? Started;
        internal void Start(ScreenStream stream) => Started?.Invoke(stream);
    }

    private static readonly TimeSpan Handshake = TimeSpan.FromSeconds(15);
    /// <summary>Pairing waits on people comparing codes; the same two minutes as a phone code.</summary>
    private static readonly TimeSpan Pairing = TimeSpan.FromMinutes(2);
    private readonly string directory;
    private readonly string path;
    private readonly string ownName = LinkSession.Name(Environment.MachineName) ?? "Computer";
    private readonly CancellationTokenSource lifetime = new();
    private readonly Dictionary<Guid, LinkSession> sessions = [];
    private DeviceStore store;
    private TcpListener? listener;
    private int port;
    private DeviceAdvert? advert;
    private DeviceDiscovery? discovery;
    private (byte[] Secret, DateTimeOffset Until)? invitation;

    public DeviceLink(string directory)
    {
        this.directory = directory;
        path = Path.Combine(directory, "devices.dat");
        try { store = DeviceStore.Load(path); }
        catch (Exception error) when (IsLinkError(error))
        {
            // The unreadable file is replaced at the next pairing.
            store = new DeviceStore(Guid.NewGuid(), []);
            Error = "Kept couldn't read its paired devices. Pair them again.";
        }
    }

    public ScreenShares Screens { get; } = new();
    public event Action<string, string, Guid>? TextReceived;
    public event Action? Changed, NearbyChanged, PairingsChanged;
    public Action<Guid>? RemoveReceived { get; set; }
    public Action<Guid, Guid>? ReassignReceived { get; set; }
    public Action<Clip>? FileReceived { get; set; }
    public Func<string, CancellationToken, Task<bool>>? Accept { get; set; }
    public Func<string, string, CancellationToken, Task<bool>>? Compare { get; set; }
    public IReadOnlyList<PairedDevice> Devices => store.Devices;
    public IReadOnlyList<NearbyComputer> Nearby => discovery?.Computers ?? [];
    public string? Error { get; private set; }
    public bool PhoneInvitationActive => invitation is { } live && live.Until > DateTimeOffset.UtcNow;

    /// <summary>The kinds of failure the link reports with a sentence; never a bug's.</summary>
    public static bool IsLinkError(Exception error) =>
        error is IOException or InvalidDataException or Win32Exception or CryptographicException or TimeoutException
            or InvalidOperationException or UnauthorizedAccessException or JsonException;

    /// <summary>Listens, advertises and looks for nearby computers; a second call does nothing.</summary>
    public void Start()
    {
        if (listener is not null) return;
        try
        {
            // Dual-mode where the system has IPv6, so phones reach it on either family.
            var server = TcpListener.Create(0);
            server.Start();
            listener = server;
        }
        catch (SocketException error)
        {
            Fail($"Kept couldn't listen for devices. {error.Message}");
            return;
        }
        port = ((IPEndPoint)listener.LocalEndpoint).Port;
        advert = new DeviceAdvert(store.Id, ownName, port);
        discovery = new DeviceDiscovery(store.Id);
        discovery.Changed += () => NearbyChanged?.Invoke();
        _ = Listen(listener);
    }

    /// <summary>
    /// The QR text for a phone: this computer's id, name, addresses, port and versions, and a
    /// one-time secret the pairing key is derived from. Valid for two minutes, once.
    /// </summary>
    public string InvitePhone()
    {
        var ownPort = Listening();
        var hosts = NetworkInterface.GetAllNetworkInterfaces()
            .Where(face => face.OperationalStatus == OperationalStatus.Up && face.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(face => face.GetIPProperties().UnicastAddresses)
            .Where(unicast => unicast.Address.AddressFamily == AddressFamily.InterNetwork)
            .Select(unicast => unicast.Address.ToString())
            .Distinct()
            .ToArray();
        if (hosts.Length == 0) throw new InvalidOperationException("Connect this computer to a network to pair a phone.");
        var secret = RandomNumberGenerator.GetBytes(32);
        invitation = (secret, DateTimeOffset.UtcNow.Add(Pairing));
        return $"kept://pair?id={LinkSession.Id(store.Id)}&name={Uri.EscapeDataString(ownName)}&host={string.Join(',', hosts)}" +
            $"&port={ownPort}&v={LinkSession.MinVersion}&max={LinkWire.MaxVersion}&secret={Base64Url.EncodeToString(secret)}";
    }

    public void CancelInvite() => invitation = null;

    public bool IsConnected(Guid id) => sessions.ContainsKey(id);

    public Guid? DuplicateSurvivor(Guid id) => DeviceDuplicates.Survivor(store.Devices
        .Select(device => new PairingTrace(device.Id, device.Name, device.Platform, device.IsComputer, device.PairedAt, device.LastSeen))
        .ToArray(), id);

    /// <summary>
    /// Unpairs the device. Without <paramref name="preserveFiles"/> its items leave the history and
    /// its received files are deleted.
    /// </summary>
    public void Forget(Guid id, bool preserveFiles)
    {
        Save(store.Devices.Where(device => device.Id != id).ToArray());
        if (sessions.Remove(id, out var session)) _ = session.DisposeAsync();
        if (!preserveFiles)
        {
            RemoveReceived?.Invoke(id);
            if (Directory.Exists(Received(id))) Directory.Delete(Received(id), true);
        }
        PairingsChanged?.Invoke();
        Changed?.Invoke();
    }

    /// <summary>Forgets the older record of a re-paired phone; kept items move to the newer one.</summary>
    public void RemoveDuplicate(Guid id, bool preserveFiles)
    {
        var survivor = DuplicateSurvivor(id) ?? throw new InvalidOperationException("This device has no newer pairing.");
        if (preserveFiles) ReassignReceived?.Invoke(id, survivor);
        Forget(id, preserveFiles);
    }

    public async Task PairComputer(NearbyComputer computer, CancellationToken token)
    {
        var ownPort = Listening();
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token, lifetime.Token);
        timeout.CancelAfter(Pairing);
        using var client = new TcpClient();
        await Reach(client, computer.Name, computer.Host, computer.Port, timeout.Token);
        Pair(await DesktopPairing.Initiate(client.GetStream(), store.Id, ownName, computer.Host, computer.Port, ownPort,
            AskCompare, timeout.Token));
    }

    public async Task<string> Send(PairedDevice device, string text)
    {
        using var timeout = Deadline();
        await (await Session(device, timeout.Token)).SendText(text, timeout.Token);
        return $"Sent to {device.Name}";
    }

    public async Task<string> SendFile(PairedDevice device, string path, string? name, string? mime, IProgress<double> progress)
    {
        // Hashing and sending run off the UI thread; the session's writes are serialized.
        var file = await Task.Run(() => OutgoingFile.Prepare(path, name, mime, lifetime.Token));
        LinkSession session;
        using (var timeout = Deadline()) session = await Session(device, timeout.Token);
        await Task.Run(() => session.SendFile(file, progress, lifetime.Token));
        return $"Sent {file.Name} to {device.Name}";
    }

    /// <summary>
    /// The open session; a computer without one is reached at its advertised or recorded address.
    /// A phone connects by itself.
    /// </summary>
    private async Task<LinkSession> Session(PairedDevice device, CancellationToken token)
    {
        if (sessions.TryGetValue(device.Id, out var open)) return open;
        if (!device.IsComputer || device.Host is null)
            throw new InvalidOperationException($"{device.Name} isn't connected. Open Kept on it and try again.");
        var near = Nearby.FirstOrDefault(computer => computer.Id == device.Id);
        var client = new TcpClient();
        try
        {
            await Reach(client, device.Name, near?.Host ?? device.Host, near?.Port ?? device.Port, token);
            var session = await LinkSession.Connect(client.GetStream(), store.Id, device.Id, device.Key, token);
            Attach(session);
            return session;
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    private static async Task Reach(TcpClient client, string name, string host, int port, CancellationToken token)
    {
        try { await client.ConnectAsync(host, port, token); }
        catch (SocketException error)
        {
            throw new IOException($"Couldn't reach {name}. Open Kept on it and check that both are on the same network.", error);
        }
    }

    private async Task Listen(TcpListener server)
    {
        while (true)
        {
            TcpClient client;
            try { client = await server.AcceptTcpClientAsync(lifetime.Token); }
            catch (SocketException) when (!lifetime.IsCancellationRequested) { continue; }
            catch (Exception error) when (error is OperationCanceledException or SocketException or ObjectDisposedException) { return; }
            _ = Serve(client);
        }
    }

    /// <summary>
    /// One incoming connection: the hello, then by the request's type a paired device's session, a
    /// phone with the invitation, or a computer asking to pair.
    /// </summary>
    private async Task Serve(TcpClient client)
    {
        var stream = client.GetStream();
        LinkPacket? request = null;
        LinkSession? session = null;
        try
        {
            using var timeout = Deadline();
            await LinkSession.WritePlain(stream, LinkSession.Hello(), timeout.Token);
            request = await LinkSession.ReadPlain(stream, timeout.Token);
            switch (request.Type)
            {
                case "session":
                    session = await LinkSession.Accept(stream, request, store.Id, id => Find(id)?.Key, timeout.Token);
                    break;
                case "invite":
                    session = await AcceptPhone(stream, request, timeout.Token);
                    break;
                case "pair":
                    timeout.CancelAfter(Pairing);
                    var address = ((IPEndPoint)client.Client.RemoteEndPoint!).Address;
                    var host = (address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address).ToString();
                    Pair(await DesktopPairing.Respond(stream, request, store.Id, ownName, host, port, AskAccept, AskCompare, timeout.Token));
                    break;
            }
        }
        catch (Exception error) when (IsLinkError(error) || error is OperationCanceledException)
        {
            // Only a Kept request is worth a word; anything else that connects is dropped quietly.
            if (request?.Type is "session" or "invite" or "pair" && !lifetime.IsCancellationRequested)
                Fail(error is OperationCanceledException ? "A device took too long to answer." : error.Message);
        }
        if (session is null) client.Dispose();
        else Attach(session);
    }

    /// <summary>
    /// A phone with the live invitation: the key comes from the invitation's secret and both ids,
    /// and the session's own confirmation proves the phone holds it. The invitation is spent.
    /// </summary>
    private async Task<LinkSession> AcceptPhone(Stream stream, LinkPacket request, CancellationToken token)
    {
        var secret = PhoneInvitationActive ? invitation!.Value.Secret : null;
        Guid.TryParse(request.Sender, out var phone);
        var key = secret is null || phone == Guid.Empty || phone == store.Id ? null :
            HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 32,
                info: Encoding.UTF8.GetBytes($"kept-invite|{LinkSession.Id(store.Id)}|{LinkSession.Id(phone)}"));
        var session = await LinkSession.Accept(stream, request, store.Id, _ => key, token);
        // Cancelled, expired or spent by another phone meanwhile.
        if (!PhoneInvitationActive || invitation!.Value.Secret != secret)
        {
            await session.DisposeAsync();
            throw new InvalidOperationException("The pairing code was no longer valid. Select Pair phone to get a new one.");
        }
        invitation = null;
        var now = DateTimeOffset.UtcNow;
        Pair(new PairedDevice(phone, LinkSession.Name(request.Name) ?? "Phone", key!, false, 0, null, request.Platform, now, now));
        return session;
    }

    /// <summary>Keeps the session as the device's only one and reads from it until it closes.</summary>
    private void Attach(LinkSession session)
    {
        var id = session.Peer;
        if (sessions.Remove(id, out var previous)) _ = previous.DisposeAsync();
        sessions[id] = session;
        Error = null;
        Seen(id);
        string NameOf() => Find(id)?.Name ?? "Device";
        session.TextReceived += text => TextReceived?.Invoke(text, NameOf(), id);
        session.FileReceived += (file, _) => FileReceived?.Invoke(new Clip
            { Type = ClipType.Files, Files = [file], SourceApp = NameOf(), SourceDevice = id.ToString() });
        session.ScreenStarted += Screens.Start;
        _ = Run(session);
    }

    private async Task Run(LinkSession session)
    {
        var id = session.Peer;
        var name = Find(id)?.Name ?? "Device";
        try { await session.RunAsync(name, Received(id), lifetime.Token); }
        catch (Exception error) when (IsLinkError(error) || error is OperationCanceledException)
        {
            if (!lifetime.IsCancellationRequested && sessions.GetValueOrDefault(id) == session) Error = $"{name}: {error.Message}";
        }
        await session.DisposeAsync();
        if (!lifetime.IsCancellationRequested && sessions.GetValueOrDefault(id) == session)
        {
            sessions.Remove(id);
            Seen(id);
        }
    }

    /// <summary>Records when the device was last connected, and tells the windows.</summary>
    private void Seen(Guid id)
    {
        try
        {
            if (Find(id) is not null)
                Save(store.Devices.Select(device => device.Id == id ? device with { LastSeen = DateTimeOffset.UtcNow } : device).ToArray());
        }
        catch (Exception error) when (IsLinkError(error)) { Error = error.Message; }
        Changed?.Invoke();
    }

    /// <summary>Saves a new pairing, replacing an older one with the same id.</summary>
    private void Pair(PairedDevice device)
    {
        var others = store.Devices.Where(known => known.Id != device.Id).ToArray();
        // devices.dat holds at most 32; more would make it unreadable.
        if (others.Length >= 32) throw new InvalidOperationException("Kept pairs at most 32 devices. Remove one first.");
        Save([.. others, device]);
        Error = null;
        PairingsChanged?.Invoke();
        Changed?.Invoke();
    }

    private void Save(PairedDevice[] devices)
    {
        var next = store with { Devices = devices };
        next.Save(path);
        store = next;
    }

    private void Fail(string message)
    {
        Error = message;
        Changed?.Invoke();
    }

    private int Listening()
    {
        Start();
        return listener is null ? throw new InvalidOperationException(Error ?? "Kept isn't listening for devices.") : port;
    }

    private PairedDevice? Find(Guid id) => store.Devices.FirstOrDefault(device => device.Id == id);

    private string Received(Guid id) => Path.Combine(directory, "Received", id.ToString("N"));

    private CancellationTokenSource Deadline()
    {
        var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        timeout.CancelAfter(Handshake);
        return timeout;
    }

    private Task<bool> AskAccept(string name, CancellationToken token) =>
        Accept?.Invoke(name, token) ?? Task.FromResult(false);

    private Task<bool> AskCompare(string name, string code, CancellationToken token) =>
        Compare?.Invoke(name, code, token) ?? Task.FromResult(false);

    public void Dispose()
    {
        lifetime.Cancel();
        listener?.Stop();
        advert?.Dispose();
        discovery?.Dispose();
        foreach (var session in sessions.Values) _ = session.DisposeAsync();
        sessions.Clear();
    }
}
