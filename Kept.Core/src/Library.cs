/*
 * Gathers clips, pinboards, snippets and settings into one record, labelled with a platform string
 * and a format number; every list starts empty.
 */
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace Kept.Core;

// The whole library.
public sealed record Library
{
    public string Platform { get; init; } = "KeptWindows";
    public int FormatVersion { get; init; } = 1;
    public List<Clip> Items { get; init; } = [];
    public List<Pinboard> Boards { get; init; } = [];
    public List<Snippet> Snippets { get; init; } = [];
    public AppSettings Settings { get; init; } = new();
}
