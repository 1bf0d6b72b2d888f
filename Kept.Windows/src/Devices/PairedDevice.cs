namespace Kept.Windows.Devices;

/// <summary>
/// A paired phone or computer as devices.dat keeps it. Key is the 32-byte pairing key; Host and
/// Port reach a computer's listener, while a phone connects to this one and keeps Port 0.
/// Platform, PairedAt and LastSeen tell a re-paired phone from its older record.
/// </summary>
internal sealed record PairedDevice(
    Guid Id,
    string Name,
    byte[] Key,
    bool IsComputer,
    int Port,
    string? Host = null,
    string? Platform = null,
    DateTimeOffset? PairedAt = null,
    DateTimeOffset? LastSeen = null);
