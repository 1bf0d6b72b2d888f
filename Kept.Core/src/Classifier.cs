using System.Text.RegularExpressions;

namespace Kept.Core;

// Content-based guessing. Deliberately conservative.
public static partial class Classifier
{
    /// <summary>
    /// Checks run in this order and the first match wins; anything unmatched is Text.
    /// </summary>
    public static ContentKind Classify(string value)
    {
        // Trimmed so surrounding spaces from a copy don't defeat the anchored colour pattern.
        var text = value.Trim();

        // Other absolute schemes, such as file or mailto, fall through and are never a Link.
        if (Uri.TryCreate(text, UriKind.Absolute, out var uri)
            && uri.Scheme is "http" or "https")
        {
            return ContentKind.Link;
        }

        if (HexColour().IsMatch(text))
        {
            return ContentKind.Color;
        }

        // Source is detected on the whole selection, not on one line of it: a single
        // line is too often ambiguous, and we would rather say nothing than mislabel it.
        if (text.Contains('\n')
            && (text.Contains("function ") || text.Contains("class ") || text.Contains("import ") || text.Contains("func ")))
        {
            return ContentKind.Code;
        }

        return ContentKind.Text;
    }

    // The subset of CSS we treat as a colour: hex notation only.
    [GeneratedRegex(@"^#(?:[0-9a-fA-F]{3}|[0-9a-fA-F]{6}|[0-9a-fA-F]{8})$")]
    private static partial Regex HexColour();
}
