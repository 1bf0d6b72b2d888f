namespace Kept.Core;

// The settings shared by every surface.
public sealed record AppSettings
{
    /// <summary>
    /// Each default here also applies to any value absent from stored JSON.
    /// </summary>
    public int HistoryLimit { get; init; } = 100;

    // Days the history is kept.
    public int RetentionDays { get; init; } = 30;

    public bool DetectSensitive { get; init; } = true;

    // Sensitive items clear themselves after this many minutes.
    public int SensitiveMinutes { get; init; } = 2;

    // Apps copy is never recorded from.
    public string[] IgnoredApps { get; init; } = [];
}
