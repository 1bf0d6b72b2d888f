using System.Globalization;
using System.Text.RegularExpressions;

namespace Kept.Core;

/// <summary>Fills a snippet's placeholders when it is pasted.</summary>
public static partial class SnippetText
{
    /// <summary>
    /// {date} and {time} are <paramref name="now"/> in the current culture's short date and short
    /// time; {clipboard} is the clipboard's text; {uuid} is a new id each time; {input:Name} and
    /// {choice:Type=A|B} ask the user, once per distinct placeholder. Returns null when a prompt
    /// was cancelled. Unknown or malformed placeholders stay as typed.
    /// </summary>
    public static string? Expand(string content, DateTimeOffset now, Func<string> clipboard,
        Func<string, string?> input, Func<string, string[], string?> choice)
    {
        var answers = new Dictionary<string, string>();
        var cancelled = false;
        var text = Placeholder().Replace(content, match =>
        {
            if (cancelled) return match.Value;
            var name = match.Groups["name"].Value;
            if (name is not ("input" or "choice")) return name switch
            {
                "date" => now.ToString("d", CultureInfo.CurrentCulture),
                "time" => now.ToString("t", CultureInfo.CurrentCulture),
                "clipboard" => clipboard(),
                _ => Guid.NewGuid().ToString(),
            };
            if (answers.TryGetValue(match.Value, out var known)) return known;
            var answer = name == "input"
                ? input(match.Groups["label"].Value)
                : choice(match.Groups["label"].Value, match.Groups["options"].Value.Split('|'));
            if (answer is null) { cancelled = true; return match.Value; }
            return answers[match.Value] = answer;
        });
        return cancelled ? null : text;
    }

    [GeneratedRegex(@"\{(?:(?<name>date|time|clipboard|uuid)|(?<name>input):(?<label>[^{}]+)|(?<name>choice):(?<label>[^{}=]+)=(?<options>[^{}|]+(?:\|[^{}|]+)*))\}")]
    private static partial Regex Placeholder();
}
