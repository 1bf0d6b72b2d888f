using System.Text.RegularExpressions;

namespace Kept.Core;

public enum SensitiveKind
{
    PaymentCard,
    PrivateKey,
    AccessToken,
}

// Best-effort secret spotting. Deliberately conservative: only shapes that are rarely anything else.
public static partial class SensitiveData
{
    /// <summary>Key blocks first, then tokens, then card numbers; null when nothing is found.</summary>
    public static SensitiveKind? Detect(string text)
    {
        if (PrivateKey().IsMatch(text)) return SensitiveKind.PrivateKey;
        if (AccessToken().IsMatch(text)) return SensitiveKind.AccessToken;
        // A whole run of 13–19 digits (single spaces or dashes between them) that passes Luhn.
        foreach (Match match in CardNumber().Matches(text))
            if (Luhn(match.Value)) return SensitiveKind.PaymentCard;
        return null;
    }

    private static bool Luhn(string number)
    {
        int sum = 0;
        bool second = false;
        for (int i = number.Length - 1; i >= 0; i--)
        {
            if (!char.IsAsciiDigit(number[i])) continue;
            int digit = number[i] - '0';
            if (second && (digit *= 2) > 9) digit -= 9;
            sum += digit;
            second = !second;
        }
        return sum % 10 == 0;
    }

    [GeneratedRegex(@"(?<!\d[ -]?)\d(?:[ -]?\d){12,18}(?![ -]?\d)")]
    private static partial Regex CardNumber();

    // PEM and OpenSSH blocks: PRIVATE KEY, RSA/EC/DSA/OPENSSH/ENCRYPTED PRIVATE KEY, PGP PRIVATE KEY BLOCK.
    [GeneratedRegex(@"-----BEGIN (?:[A-Z0-9]+ )*PRIVATE KEY(?: BLOCK)?-----")]
    private static partial Regex PrivateKey();

    // GitHub, AWS key ids, Slack, Stripe live keys, Google API keys, OpenAI-style keys and JWTs.
    [GeneratedRegex(@"(?<![\w-])(?:gh[pousr]_[A-Za-z0-9]{36,}|github_pat_\w{22,}|(?:AKIA|ASIA)[A-Z0-9]{16}"
        + @"|xox[abposr]-[A-Za-z0-9-]{10,}|[rs]k_live_[A-Za-z0-9]{20,}|AIza[\w-]{35}|sk-[\w-]{40,}"
        + @"|eyJ[\w-]{10,}\.eyJ[\w-]{10,}\.[\w-]{20,})(?![\w-])")]
    private static partial Regex AccessToken();
}
