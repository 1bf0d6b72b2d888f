/*
 * Immutable snapshot of one paired device, compared when finding duplicates.
 */
using System;

namespace Kept.Core;

internal sealed record PairingTrace(
    Guid Id,
    string Name,
    string? Platform,
    bool IsComputer,
    DateTimeOffset? PairedAt,
    DateTimeOffset? LastSeen);
