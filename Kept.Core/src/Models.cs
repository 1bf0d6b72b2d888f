/*
 * Models copied items, boards and snippets. Clip keeps the copied formats and metadata as
 * serializable properties, while its JsonIgnore members are recomputed from those on each read.
 * Fingerprint hashes only the content, not the id, time, source or pin state, so repeated copies
 * of the same content share one value.
 */
using System.Text;
using System.Text.Json.Serialization;

namespace Kept.Core;

public sealed record Pinboard(Guid Id, string Name);
public sealed record Snippet(Guid Id, string Title, string Content);
public sealed record Clip
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public DateTimeOffset CopiedAt { get; init; } = DateTimeOffset.UtcNow;
    public ClipType Type { get; init; }
    public string? Text { get; init; }
    public string? Html { get; init; }
    public string? Rtf { get; init; }
    public byte[]? Png { get; init; }
    public string[] Files { get; init; } = [];
    public string? SourceApp { get; init; }
    public string? SourceDevice { get; init; }
    public bool IsPinned { get; init; }
    public Guid? BoardId { get; init; }

    public SensitiveKind? Sensitive { get; init; }
    [JsonIgnore] public string? ContentDigest { get; init; }
    /// <summary>Approximate in-memory size of an item; text is UTF-16 in memory.</summary>
    [JsonIgnore] public long PayloadBytes => (Png?.Length ?? 0)
        + 2L * ((Text?.Length ?? 0) + (Html?.Length ?? 0) + (Rtf?.Length ?? 0) + Files.Sum(f => f.Length));
    /// <summary>Content role, evaluated on demand from the payload (never serialized or cached stale).</summary>
    [JsonIgnore] public ContentKind Kind => Type switch
    {
        ClipType.Image => ContentKind.Image,
        ClipType.Files => ContentKind.Files,
        _ => Classifier.Classify(Text ?? "")
    };
    /// <summary>Display title derived from the payload; never persisted.</summary>
    [JsonIgnore] public string Title => Sensitive switch
    {
        not null => "Sensitive item",
        _ => Type switch
        {
            ClipType.Image => "Copied image",
            ClipType.Files => string.Join(", ", DistinctFiles.Select(NameOf)),
            _ => string.IsNullOrWhiteSpace(Text) ? "Empty text" : Text.Trim()
        }
    };
    /// <summary>
    /// Drops case-insensitive duplicates, keeping the first spelling of each path.
    /// </summary>
    [JsonIgnore] public string[] DistinctFiles =>
        Files.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    /// <summary>
    /// No distinct files yields "0 files".
    /// </summary>
    [JsonIgnore] public string FilesSummary => DistinctFiles switch
    {
        { Length: 1 } files => NameOf(files[0]),
        var files => $"{files.Length} files"
    };
    /// <summary>
    /// Returns the text after the last slash or backslash once trailing separators are trimmed:
    /// C:\docs\a.txt\ gives a.txt, but C:\ comes back unchanged because C: ends with a colon.
    /// </summary>
    public static string NameOf(string path) => path.TrimEnd('\\', '/') is var trimmed &&
        trimmed[(trimmed.LastIndexOfAny(['\\', '/']) + 1)..] is { Length: > 0 } name &&
        !name.EndsWith(':')
            ? name
            : path;

    public string Fingerprint()
    {
        using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(
            System.Security.Cryptography.HashAlgorithmName.SHA256);
        void Add(string? value)
        {
            var bytes = Encoding.UTF8.GetBytes(value ?? "");
            // The UTF-8 byte count before each value keeps Text "ab" with Html "c" apart from Text
            // "a" with Html "bc"; null and empty strings hash alike.
            hash.AppendData(BitConverter.GetBytes(bytes.Length));
            hash.AppendData(bytes);
        }
        Add(Type.ToString());
        Add(Text);
        Add(Html);
        Add(Rtf);
        // The length is always hashed, so a null image and an empty one give the same fingerprint.
        hash.AppendData(BitConverter.GetBytes(Png?.Length ?? 0));
        if (Png is not null)
        {
            hash.AppendData(Png);
        }

        // Upper-casing and ordinal sorting make path order and letter case irrelevant to the
        // fingerprint.
        foreach (var file in DistinctFiles.Select(f => f.ToUpperInvariant()).Order(StringComparer.Ordinal))
        {
            Add(file);
        }
        return Convert.ToHexString(hash.GetHashAndReset());
    }
}
