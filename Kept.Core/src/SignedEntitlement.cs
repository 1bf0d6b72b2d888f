/*
 * Checks a signed answer from the access server and turns it into a SignedEntitlement. Verify
 * parses the JSON body and requires each string and boolean field with the right kind. It rejects
 * values outside a narrow character set, then checks the account id and the validity window. Only
 * after that does it rebuild the canonical payload and check its Ed25519 signature against the
 * given public key. Every rejection, thrown or not, comes back as null. ParseUtc reads the
 * timestamps for the window check and for callers.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Kept.Core;

// The access server signs its answers; the payload rebuilt here must match the server's
// own serialization byte for byte.
public sealed record SignedEntitlement(
    string AccountId,
    bool Active,
    string Plan,
    string Role,
    string Source,
    string Status,
    string? ExpiresAt,
    bool WillRenew,
    bool TrialAvailable,
    string CheckedAt,
    string ValidUntil);

public static class EntitlementSignature
{
    // public key matching the server's signing key - signature check will fail if this drifts
    public const string ProductionPublicKey = "GL2cOsEa068gMifaMV7sePrWRteqHpkj59hyrL3IszM=";

    /// <summary>
    /// Quotes, backslashes and control characters fall outside this set, so accepted values can be
    /// written into the rebuilt JSON without escaping.
    /// </summary>
    static readonly Regex Safe = new("^[A-Za-z0-9\\-:.+_]*$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Returns null for any rejection; parse, Base64 and key errors from Check are caught here
    /// instead of propagating.
    /// </summary>
    public static SignedEntitlement? Verify(string body, string publicKeyBase64, DateTimeOffset now, string expectedAccountId)
    {
        try
        {
            return Check(body, publicKeyBase64, now, expectedAccountId);
        }
        catch (Exception e) when (e is JsonException or FormatException or ArgumentException or InvalidOperationException)
        {
            return null;
        }
    }

    static SignedEntitlement? Check(string body, string publicKeyBase64, DateTimeOffset now, string expectedAccountId)
    {
        using var document = JsonDocument.Parse(body);
        var root = document.RootElement;
        // An array or scalar body has none of the expected keys, so it is rejected outright.
        if (root.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var strings = new Dictionary<string, string?>();
        // Yields null when the key is missing or holds anything but a JSON true or false, so
        // "true" as a string does not count.
        bool? Bool(string key) => root.TryGetProperty(key, out var value)
            && (value.ValueKind is JsonValueKind.True or JsonValueKind.False)
                ? value.GetBoolean()
                : (bool?)null;

        // nullable marks the keys that may be null in the signed payload
        foreach (var (key, nullable) in new[]
        {
            ("accountId", false), ("plan", true), ("role", true), ("source", true), ("status", true),
            ("expiresAt", true), ("checkedAt", false), ("validUntil", false), ("signature", false)
        })
        {
            string? value;
            // A missing key and an explicit null are treated alike; only keys marked nullable may
            // be absent.
            if (!root.TryGetProperty(key, out var element) || element.ValueKind == JsonValueKind.Null)
            {
                if (!nullable)
                {
                    return null;
                }

                value = null;
            }
            else if (element.ValueKind == JsonValueKind.String)
            {
                value = element.GetString();
            }
            else
            {
                // A number, boolean, object or array where a string belongs rejects the whole
                // body.
                return null;
            }

            // The signature is exempt because Base64 uses '/' and '=', which the set excludes.
            if (key != "signature" && value != null && !Safe.IsMatch(value))
            {
                return null;
            }

            strings[key] = value;
        }

        // All three flags must be present as real booleans before the payload can be rebuilt.
        if (Bool("active") is not { } active
            || Bool("willRenew") is not { } willRenew
            || Bool("trialAvailable") is not { } trialAvailable)
        {
            return null;
        }

        // The null-forgiving operator holds because these keys are non-nullable and were checked
        // above.
        var accountId = strings["accountId"]!;
        var validUntil = strings["validUntil"]!;
        var signature = strings["signature"]!;

        // an entitlement signed for some other account must not unlock this one
        if (!string.Equals(accountId, expectedAccountId, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // signed for a window; past it the entitlement is no longer valid
        if ((ParseUtc(validUntil) is not { } validTo) || validTo <= now)
        {
            return null;
        }

        // Key order, bare boolean literals and bare null are fixed here; any difference from the
        // server's bytes makes the signature check fail.
        var payload = "{\"accountId\":" + Q("accountId") + ",\"active\":" + B(active) + ",\"plan\":" + Q("plan") + ",\"role\":" + Q("role")
                      + ",\"source\":" + Q("source") + ",\"status\":" + Q("status") + ",\"expiresAt\":" + Q("expiresAt") + ",\"willRenew\":" + B(willRenew)
                      + ",\"trialAvailable\":" + B(trialAvailable) + ",\"checkedAt\":" + Q("checkedAt") + ",\"validUntil\":" + Q("validUntil") + "}";
        // Malformed Base64 throws FormatException, which Verify turns into null.
        var publicKey = Convert.FromBase64String(publicKeyBase64);
        var signatureBytes = Convert.FromBase64String(signature);
        // Ed25519 public keys are 32 bytes and signatures 64 bytes; other lengths cannot verify.
        if (publicKey.Length != 32 || signatureBytes.Length != 64)
        {
            return null;
        }

        var payloadBytes = Encoding.UTF8.GetBytes(payload);
        var verifier = new Ed25519Signer();
        // Passing false puts the signer in verification mode with the given key.
        verifier.Init(false, new Ed25519PublicKeyParameters(publicKey, 0));
        verifier.BlockUpdate(payloadBytes, 0, payloadBytes.Length);
        if (!verifier.VerifySignature(signatureBytes))
        {
            return null;
        }

        return new SignedEntitlement(
            accountId,
            active,
            strings["plan"]!,
            strings["role"]!,
            strings["source"]!,
            strings["status"]!,
            strings["expiresAt"],
            willRenew,
            trialAvailable,
            strings["checkedAt"]!,
            validUntil);

        string Q(string key)
        {
            var value = strings[key];

            // Values are wrapped in quotes as they stand, which is only correct because Safe
            // already ruled out characters needing escapes.
            return value == null ? "null" : "\"" + value + "\"";
        }

        static string B(bool value) => value ? "true" : "false";
    }

    // fractions longer than seven digits do not parse, so they are cut to seven
    public static DateTimeOffset? ParseUtc(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

        var match = Regex.Match(text, @"^(.*T\d{2}:\d{2}:\d{2})(\.\d+)?(.*)$", RegexOptions.CultureInvariant);
        // Group 2 includes the dot, so a length above 8 means more than seven digits. For example,
        // T10:00:00.123456789Z becomes T10:00:00.1234567Z, and the suffix in group 3 is kept.
        if (match.Success && match.Groups[2].Length > 8)
        {
            text = match.Groups[1].Value + match.Groups[2].Value[..8] + match.Groups[3].Value;
        }

        // Text without an offset is read as UTC, and the result is shifted to offset zero;
        // unparseable text gives null.
        return DateTimeOffset.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var parsed) ? parsed : null;
    }
}
