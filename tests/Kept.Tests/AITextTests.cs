using Kept.Core;

namespace Kept.Tests;

public class AITextTests
{
    static Clip Text(string text) => new() { Text = text };

    [Fact]
    public void AIInput_TakesTheTrimmedTextOfATextClip()
    {
        Assert.Equal(new AIInput("Hello world", false), AIInput.From(Text("  Hello world \n")));
        // Only white space past the cut is not a truncation.
        Assert.Equal(new AIInput("abc", false), AIInput.From(Text("abc" + new string(' ', 7_000))));
    }

    [Fact]
    public void AIInput_CutsAtTheLimitsWithoutSplittingWordsOrCharacters()
    {
        // The 6,000th character falls inside a word: the input backs off to the space before it.
        var words = AIInput.From(Text(string.Concat(Enumerable.Repeat("abcdef ", 1_000))))!.Value;
        Assert.Equal((5_998, true), (words.Text.Length, words.Truncated));
        Assert.EndsWith(" abcdef", words.Text);
        // A single giant token is cut hard.
        Assert.Equal(AIInput.CharacterLimit, AIInput.From(Text(new string('a', 7_000)))!.Value.Text.Length);
        // 4-byte emoji: 5,000 of them fill the 20,000-byte limit, and no pair is split.
        var emoji = AIInput.From(Text(string.Concat(Enumerable.Repeat("😀", 6_000))))!.Value;
        Assert.Equal((10_000, true), (emoji.Text.Length, emoji.Truncated));
    }

    [Fact]
    public void AIInput_RefusesNonTextBlankAndSensitiveClips()
    {
        Assert.Null(AIInput.From(new Clip { Type = ClipType.Image, Png = [1] }));
        Assert.Null(AIInput.From(Text(" \n ")));
        Assert.Null(AIInput.From(Text("note") with { Sensitive = SensitiveKind.AccessToken }));
        Assert.Null(AIInput.From(Text("deploy with AKIAIOSFODNN7EXAMPLE")));
    }

    [Fact]
    public void AIAction_CodeGetsTheTextActionsPlusExplainCode()
    {
        var code = AIAction.For(ContentKind.Code);
        Assert.Equal("Explain Code", code[^1].Title);
        Assert.Equal(AIAction.For(ContentKind.Text), code.SkipLast(1));
    }

    [Fact]
    public void BillingPrice_DisplaysMinorUnitsWithSymbolOrCode()
    {
        Assert.Equal("$19.99", new BillingPrice("month", 1999, "USD", 0, true).Display());
        Assert.Equal("€1,234.50", new BillingPrice("year", 123450, "eur", 0, true).Display());
        Assert.Equal("JPY 1,500", new BillingPrice("month", 1500, "JPY", 0, true).Display());
        Assert.Equal("CHF 5.00", new BillingPrice("month", 500, "CHF", 0, true).Display());
    }
}
