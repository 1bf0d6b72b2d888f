namespace Kept.Core;

/// <summary>
/// What a clip holds. Stored as a number in library.json; Text is 0, so a clip built without a
/// Type is text.
/// </summary>
public enum ClipType
{
    Text,
    Image,
    Files,
}

/// <summary>The content role of a clip, from its type or from Classifier.</summary>
public enum ContentKind
{
    Text,
    Link,
    Color,
    Code,
    Image,
    Files,
}

/// <summary>
/// Whether the panel may be used. Unknown, the default, reads while the account check is pending.
/// Unlocked and StaleUnknown are Pro under the names the paywall and the account panel use: with
/// ProGate.LastError set, the account panel reads a Pro as only the last good answer.
/// </summary>
public enum ProAccess
{
    Unknown,
    Pro,
    Locked,
    StaleUnknown = Pro,
    Unlocked = Pro,
}

/// <summary>Where AccountClient keeps its record between runs.</summary>
public interface IAccountStore
{
    AccountRecord? Load();
    void Save(AccountRecord record);
}
