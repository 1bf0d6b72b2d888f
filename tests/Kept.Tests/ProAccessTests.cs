/*
 * Tests for signed entitlement checks and the Pro access decision. A fresh Ed25519 key pair is
 * made per test instance, and `Signed` builds a server-style answer with it.
 * `EntitlementSignature.Verify` must return an entitlement only for an untampered, correctly
 * keyed, matching-account, unexpired answer. `ProAccessResolver.Resolve` then turns an entitlement
 * (or its absence) plus a flag into Pro, Locked or Unknown at the fixed instant `Now`.
 */
using System.Text;
using Kept.Core;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace Kept.Tests;

public class ProAccessTests
{
    /// <summary>
    /// Fixed clock for every check. `Signed` stamps `checkedAt` at exactly this instant, and its
    /// default `validUntil` is one day later.
    /// </summary>
    static readonly DateTimeOffset Now = new(2030, 1, 1, 0, 0, 0, TimeSpan.Zero);
    readonly Ed25519PrivateKeyParameters key;
    readonly string publicKey;

    public ProAccessTests()
    {
        // A key pair made for the test; the server's signing key is never here.
        var generator = new Ed25519KeyPairGenerator();
        generator.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
        var pair = generator.GenerateKeyPair();
        key = (Ed25519PrivateKeyParameters)pair.Private;
        // The public key is passed around as Base64 of its raw encoded bytes, the same form the
        // tests hand to `Verify`.
        publicKey = Convert.ToBase64String(((Ed25519PublicKeyParameters)pair.Public).GetEncoded());
    }

    // The server's answer: its canonical payload plus the signature over it.
    string Signed(string accountId = "acc-1", string validUntil = "2030-01-02T00:00:00Z")
    {
        // Field order and spacing are fixed because the signature covers these exact UTF-8 bytes.
        // Any change to the text, even a reordering, makes the signature fail.
        var payload = "{\"accountId\":\"" + accountId + "\",\"active\":true,\"plan\":\"pro\",\"role\":\"owner\",\"source\":\"stripe\","
            + "\"status\":\"active\",\"expiresAt\":null,\"willRenew\":true,\"trialAvailable\":false,"
            + "\"checkedAt\":\"2030-01-01T00:00:00Z\",\"validUntil\":\"" + validUntil + "\"}";
        var bytes = Encoding.UTF8.GetBytes(payload);
        var signer = new Ed25519Signer();
        signer.Init(true, key);
        signer.BlockUpdate(bytes, 0, bytes.Length);
        // `[..^1]` drops the closing brace so the signature field can be appended. The signature
        // therefore covers the payload without its own field.
        return payload[..^1] + ",\"signature\":\"" + Convert.ToBase64String(signer.GenerateSignature()) + "\"}";
    }

    [Fact]
    public void Verify_AcceptsTheSignedAnswerForThisAccount()
    {
        // The expected account id differs from the payload only in case, and the answer is still
        // accepted.
        var entitlement = EntitlementSignature.Verify(Signed(), publicKey, Now, "ACC-1");
        Assert.NotNull(entitlement);
        Assert.Equal(("pro", true, null), (entitlement.Plan, entitlement.Active, entitlement.ExpiresAt));
    }

    [Fact]
    public void Verify_RefusesTamperedForeignExpiredOrUnsafeAnswers()
    {
        Assert.Null(EntitlementSignature.Verify(Signed().Replace("\"plan\":\"pro\"", "\"plan\":\"team\""), publicKey, Now, "acc-1"));
        // A genuine signature checked against the production key must fail, since only the test
        // key signed it.
        Assert.Null(EntitlementSignature.Verify(Signed(), EntitlementSignature.ProductionPublicKey, Now, "acc-1"));
        Assert.Null(EntitlementSignature.Verify(Signed(), publicKey, Now, "acc-2"));
        // A `validUntil` exactly equal to `Now` is already refused, so the window must end
        // strictly after `Now`.
        Assert.Null(EntitlementSignature.Verify(Signed(validUntil: "2030-01-01T00:00:00Z"), publicKey, Now, "acc-1"));
        // An account id containing a space is refused even when it matches the expected one.
        Assert.Null(EntitlementSignature.Verify(Signed(accountId: "acc 1"), publicKey, Now, "acc 1"));
        // Truncated JSON yields null rather than an exception.
        Assert.Null(EntitlementSignature.Verify("{\"accountId\":", publicKey, Now, "acc-1"));
    }

    /// <summary>
    /// The default `validUntil` carries nine fractional digits, and the resolver still treats it as
    /// inside the window.
    /// </summary>
    static SignedEntitlement Entitlement(bool active = true, string validUntil = "2030-01-02T00:00:00.123456789Z",
        string? expiresAt = null, bool willRenew = true) =>
        new("acc-1", active, "pro", "owner", "stripe", "active", expiresAt, willRenew, false, "2030-01-01T00:00:00Z", validUntil);

    [Fact]
    public void Resolver_GrantsProOnlyForAnActiveEntitlementInItsWindow()
    {
        Assert.Equal(ProAccess.Pro, ProAccessResolver.Resolve(Entitlement(), false, Now));
        // With no entitlement, the flag alone decides: set gives Unknown, clear gives Locked.
        Assert.Equal(ProAccess.Unknown, ProAccessResolver.Resolve(null, true, Now));
        Assert.Equal(ProAccess.Locked, ProAccessResolver.Resolve(null, false, Now));
        Assert.Equal(ProAccess.Locked, ProAccessResolver.Resolve(Entitlement(active: false), false, Now));
        Assert.Equal(ProAccess.Locked, ProAccessResolver.Resolve(Entitlement(validUntil: "2029-12-31T00:00:00Z"), false, Now));
        // A past `expiresAt` locks only when `willRenew` is false.
        Assert.Equal(ProAccess.Locked, ProAccessResolver.Resolve(Entitlement(expiresAt: "2029-12-31T00:00:00Z", willRenew: false), false, Now));
        // A renewing plan's past expiry, or an unreadable one, never locks.
        Assert.Equal(ProAccess.Pro, ProAccessResolver.Resolve(Entitlement(expiresAt: "2029-12-31T00:00:00Z"), false, Now));
        Assert.Equal(ProAccess.Pro, ProAccessResolver.Resolve(Entitlement(expiresAt: "soon", willRenew: false), false, Now));
    }
}
