namespace Kept.Core;

/// <summary>
/// The signed-in account summary.
/// </summary>
public sealed record AccountSummary(string Email, string Plan, bool Pro, bool EmailVerified);
