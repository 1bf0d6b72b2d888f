using System;
using System.Collections.Generic;
using System.Linq;

namespace Kept.Core;

// A device that signs out, signs back in and re-pairs lands under a new id, so one handset can show up
// twice. A newer pairing supersedes the older handset only when neither is a computer and they match
// by platform and by name; the most recently paired, then most recently seen, match survives.
static class DeviceDuplicates
{
    /// <summary>
    /// Returns null when the id is unknown, belongs to a computer, or nothing supersedes it. A
    /// device is never its own survivor.
    /// </summary>
    internal static Guid? Survivor(IReadOnlyList<PairingTrace> devices, Guid id)
    {
        var old = devices.FirstOrDefault(d => d.Id == id);
        if (old is null || old.IsComputer)
        {
            return null;
        }

        return devices
            .Where(d => d.Id != id && Supersedes(d, old))
            .OrderByDescending(d => d.PairedAt ?? DateTimeOffset.MinValue)
            .ThenByDescending(d => d.LastSeen ?? DateTimeOffset.MinValue)
            .Select(d => (Guid?)d.Id)
            .FirstOrDefault();
    }

    static bool Supersedes(PairingTrace newer, PairingTrace old)
    {
        if (newer.IsComputer
            || newer.Platform == null
            || (old.Platform != null && old.Platform != newer.Platform)
            || Normalized(newer.Name) != Normalized(old.Name))
        {
            return false;
        }

        if (newer.PairedAt is DateTimeOffset newerPaired)
        {
            // The old record must have paired strictly earlier and been seen no later than the new
            // pairing, so two handsets used side by side stay apart.
            return (old.PairedAt ?? DateTimeOffset.MinValue) < newerPaired
                && (old.LastSeen ?? old.PairedAt ?? DateTimeOffset.MinValue) <= newerPaired;
        }

        // Without a pairing time, the newer record wins only over one that has no timestamps at
        // all.
        return newer.LastSeen is not null && old.LastSeen is null && old.PairedAt is null;
    }

    static string Normalized(string name) => name.Trim().ToLowerInvariant();
}
