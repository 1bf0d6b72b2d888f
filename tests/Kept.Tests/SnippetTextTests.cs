/*
 * Tests for `SnippetText.Expand`, which fills `{…}` placeholders in snippet text. It uses a fixed
 * time, a clipboard callback, and callbacks that prompt for free input or a choice; a cancelled
 * prompt makes the whole result null.
 */
using System.Globalization;
using Kept.Core;

namespace Kept.Tests;

public sealed class SnippetTextTests
{
    private static readonly DateTimeOffset Now = new(2025, 3, 14, 9, 26, 0, TimeSpan.Zero);

    [Fact]
    public void Every_placeholder_is_filled_and_each_prompt_is_asked_once()
    {
        var asked = new List<string>();
        var text = SnippetText.Expand(
            "{date} {time} [{clipboard}] {uuid} Hi {input:Name}, {input:Name}! {choice:Size=S|M|L}",
            Now, () => "copied {date}",
            name => { asked.Add(name); return "Ada"; },
            (label, options) => { asked.Add(label + ":" + string.Join(",", options)); return options[1]; });

        // Date and time use the current culture's short patterns. The clipboard text is inserted
        // literally, so its `{date}` is not expanded again.
        var start = $"{Now.ToString("d", CultureInfo.CurrentCulture)} {Now.ToString("t", CultureInfo.CurrentCulture)} [copied {{date}}] ";
        Assert.StartsWith(start, text);
        // The `{uuid}` value is the first space-separated token after the fixed prefix and must
        // parse as a Guid.
        Assert.True(Guid.TryParse(text![start.Length..].Split(' ')[0], out _));
        Assert.EndsWith(" Hi Ada, Ada! M", text);
        // `Name` appears twice but is prompted once. The choice callback receives the label before
        // `=` and the options split on `|`.
        Assert.Equal(["Name", "Size:S,M,L"], asked);
    }

    [Fact]
    public void A_cancelled_prompt_cancels_the_paste_and_asks_nothing_more()
    {
        var asked = 0;
        var text = SnippetText.Expand("{input:To} {choice:Tone=Warm|Dry}", Now, () => "",
            _ => { asked++; return null; }, (_, _) => { asked++; return "Warm"; });

        Assert.Null(text);
        // The input prompt returned null, so the later choice prompt was never called.
        Assert.Equal(1, asked);
    }

    [Fact]
    public void Unknown_and_malformed_placeholders_stay_as_typed()
    {
        const string typed = "{name} {input:} {choice:Type} {choice:Type=A||B} {Date} {{date}";
        var text = SnippetText.Expand(typed, Now, () => "", _ => "x", (_, _) => "x");

        // Unknown names, an empty input name, a choice without options or with an empty option,
        // and wrong-case `Date` are all left as typed. In `{{date}`, only the inner `{date}` is
        // replaced, keeping the leading brace.
        Assert.Equal(typed.Replace("{{date}", "{" + Now.ToString("d", CultureInfo.CurrentCulture)), text);
    }
}
