namespace Kept.Core;

/// <summary>
/// Only DeviceId is required; the other fields default to null, so a record can hold a device with
/// no account data.
/// </summary>
public sealed record AccountRecord(
    string DeviceId,
    string? RefreshToken = null,
    string? Email = null,
    string? AccountId = null,
    string? SignedEntitlement = null);

/// <summary>
/// An account/session failure with a client-safe code.
/// </summary>
public sealed class AccountException : Exception
{
    public AccountException(string message, string? code = null, bool sessionEnded = false, TimeSpan? retryAfter = null)
        : base(message)
    {
        Code = code;
        SessionEnded = sessionEnded;
        RetryAfter = retryAfter;
    }

    /// <summary>
    /// May be null; then Field is also null and IsOffline is false, so the failure is treated as
    /// panel-level.
    /// </summary>
    public string? Code { get; }
    /// <summary>True when the session should end and return the app to the signed-out state.</summary>
    public bool SessionEnded { get; }
    public TimeSpan? RetryAfter { get; }

    /// <summary>
    /// Which sign-in field the failure belongs to, or <see langword="null"/> when it's panel-level.
    /// </summary>
    public string? Field => Code switch
    {
        "invalid_email" or "email_taken" => "email",
        "password_too_short" or "password_too_long" => "password",
        "verification_code_invalid" or "verification_code_expired" or "verification_code_locked" => "code",
        _ => null,
    };

    /// <summary>True for the network-level failures (the request never reached the backend).</summary>
    public bool IsOffline => Code == "offline";
}
