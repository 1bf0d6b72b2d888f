using System;

namespace Kept.Core;

/// <summary>
/// ValidUntil is checked again because an entitlement can be held past its window after
/// verification. A missing or unreadable expiry never locks access.
/// </summary>
public static class ProAccessResolver
{
    // without an active entitlement access reads unknown while the account check is pending, locked otherwise
    public static ProAccess Resolve(SignedEntitlement? account, bool accountPending, DateTimeOffset now)
        => account is not null && IsActive(account, now)
            ? ProAccess.Pro
            : accountPending ? ProAccess.Unknown : ProAccess.Locked;

    // a past expiry only counts when the plan will not renew
    public static bool IsActive(SignedEntitlement e, DateTimeOffset now) =>
        e.Active
        && EntitlementSignature.ParseUtc(e.ValidUntil) is { } until && until > now
        && !(!e.WillRenew && (EntitlementSignature.ParseUtc(e.ExpiresAt) is { } expires && expires <= now));
}
