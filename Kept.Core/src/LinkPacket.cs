namespace Kept.Core;

/// <summary>
/// One JSON message of Kept Link. Type null is the plain version hello, whose Min and Max give the
/// versions a side speaks; every other field is set only by the packets that use it.
/// </summary>
public sealed record LinkPacket(
    string? Type,
    int Version,
    string? Name,
    string? Sender,
    long? UnixMs,
    string? Mime,
    long? Size,
    int? Min = null,
    int? Max = null,
    string? Sha256 = null,
    string? Text = null,
    string? Nonce = null,
    string? Key = null,
    string? Platform = null,
    int? Port = null,
    int? Width = null,
    int? Height = null,
    string? Error = null);
