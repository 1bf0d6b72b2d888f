using System.Collections;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Kept.Core;

/// <summary>
/// Clipboard history: captures copies with dedup-on-top and enforces every
/// retention rule.
/// </summary>
public sealed class History
{
    public const int MaxItems = 10_000;

    public Library Library { get; private set; }

    public History(Library library)
    {
        Library = library;
        // Derive each item's content digest once at load so Capture can
        // deduplicate on it.
        for (int i = 0; i < Library.Items.Count; i++)
            Library.Items[i] = Library.Items[i] with { ContentDigest = Library.Items[i].Fingerprint() };
    }

    /// <summary>Store a copy, with dedup-on-top and every retention rule enforced.</summary>
    public bool Capture(Clip incoming, DateTimeOffset now)
    {
        // The 25 MiB cap matches Decode's per-item check, so a capture never produces an item the
        // loader rejects for size.
        if (incoming.PayloadBytes > 25 * 1024 * 1024) return false;
        if (incoming.Type == ClipType.Text && string.IsNullOrEmpty(incoming.Text)) return false;
        if (incoming.Type == ClipType.Image) { if (incoming.Png == null || incoming.Png.Length == 0) return false; }
        if (incoming.Type == ClipType.Files && incoming.Files.Length == 0) return false;
        // Entries are trimmed before comparing. A null SourceApp never matches.
        if (Library.Settings.IgnoredApps.Any(app =>
                string.Equals(app.Trim(), incoming.SourceApp, StringComparison.OrdinalIgnoreCase))) return false;
        // Detection runs only on text. Other items are sensitive only if the incoming clip already
        // says so.
        var sensitive = Library.Settings.DetectSensitive && incoming.Text is not null
            ? SensitiveData.Detect(incoming.Text) : null;

        // Duplicate only on a matching fingerprint; matching text alone may
        // hide different RTF/HTML/files/images formatting.
        string fingerprint = incoming.Fingerprint();
        var previous = Library.Items.Find(i => i.ContentDigest == fingerprint);

        // The previous copy is left out because it is about to be replaced. Going over the 100 MiB
        // total refuses the capture; nothing is evicted.
        if (Library.Items.Where(i => i != previous).Sum(i => i.PayloadBytes)
            + incoming.PayloadBytes > 100 * 1024 * 1024) return false;
        // Only a new item can exceed the count, since a duplicate replaces itself. Items are
        // newest-first, so LastOrDefault is the oldest evictable one. If everything is pinned or
        // boarded, the capture is refused.
        if (previous is null && Library.Items.Count >= MaxItems)
        {
            var oldest = Library.Items.LastOrDefault(i => !i.IsPinned && i.BoardId is null);
            if (oldest is null) return false;
            Library.Items.Remove(oldest);
        }

        // Removing and reinserting at index 0 moves a duplicate to the top while keeping its Id,
        // pin and board. An explicit Sensitive on the incoming clip overrides detection.
        if (previous is not null) Library.Items.Remove(previous);
        Library.Items.Insert(0, incoming with
        {
            Id = previous?.Id ?? incoming.Id,
            CopiedAt = now,
            IsPinned = previous?.IsPinned ?? incoming.IsPinned,
            BoardId = previous?.BoardId ?? incoming.BoardId,
            Sensitive = incoming.Sensitive ?? sensitive,
            ContentDigest = fingerprint,
        });
        // Pruning after the insert makes the new item count against HistoryLimit and the size cap.
        Prune(now);
        return true;
    }

    /// <summary>
    /// Add the backup's items, pinboards and snippets that this library lacks, under Capture's
    /// caps and sensitive rules. The current settings are kept.
    /// </summary>
    public void Import(Library backup, DateTimeOffset now)
    {
        var boards = Library.Boards.Select(b => b.Id).ToHashSet();
        Library.Boards.AddRange(backup.Boards.Where(b => boards.Add(b.Id)));
        var snippets = Library.Snippets.Select(s => s.Id).ToHashSet();
        Library.Snippets.AddRange(backup.Snippets.Where(s => snippets.Add(s.Id)));

        var digests = Library.Items.Select(i => i.ContentDigest).ToHashSet();
        var ids = Library.Items.Select(i => i.Id).ToHashSet();
        long bytes = Library.Items.Sum(i => i.PayloadBytes);
        var added = new List<Clip>();
        // Backup items are newest-first, so the newest are kept when a cap is reached. Nothing
        // already here is evicted to make room.
        foreach (var item in backup.Items)
        {
            string fingerprint = item.Fingerprint();
            if (!digests.Add(fingerprint) || item.PayloadBytes > 25 * 1024 * 1024
                || bytes + item.PayloadBytes > 100 * 1024 * 1024
                || Library.Items.Count + added.Count >= MaxItems) continue;
            bytes += item.PayloadBytes;
            added.Add(item with
            {
                // A backup may hold an item edited here since, under the same Id.
                Id = ids.Add(item.Id) ? item.Id : Guid.NewGuid(),
                Sensitive = item.Sensitive ?? (Library.Settings.DetectSensitive && item.Text is not null
                    ? SensitiveData.Detect(item.Text) : null),
                ContentDigest = fingerprint,
            });
        }
        // The stable sort keeps the list newest-first by CopiedAt, with existing items first on ties.
        var merged = Library.Items.Concat(added).OrderByDescending(i => i.CopiedAt).ToList();
        Library.Items.Clear();
        Library.Items.AddRange(merged);
        // now is for the retention pass, as in Capture: imported items count against HistoryLimit
        // and retention, and detected secrets expire SensitiveMinutes after their copy time.
        Prune(now);
    }

    /// <summary>Apply every retention rule. Returns whether anything was removed.</summary>
    public bool Prune(DateTimeOffset now)
    {
        var settings = Library.Settings;
        // Sensitive items expire after SensitiveMinutes even when pinned or on a board: with 5, a
        // copy made at 10:00 goes at 10:05. Other items expire only when unpinned, unboarded and
        // RetentionDays > 0; 0 keeps them indefinitely.
        int removed = Library.Items.RemoveAll(i => i.Sensitive is not null
            ? now - i.CopiedAt >= TimeSpan.FromMinutes(settings.SensitiveMinutes)
            : !i.IsPinned && i.BoardId is null && settings.RetentionDays > 0
                && now - i.CopiedAt >= TimeSpan.FromDays(settings.RetentionDays));

        // HistoryLimit counts only unpinned, unboarded items and keeps the newest: a limit of 25
        // with 30 such items drops the five oldest.
        var overflow = Library.Items
            .Where(i => !i.IsPinned && i.BoardId is null)
            .Skip(settings.HistoryLimit)
            .Select(i => i.Id).ToHashSet();
        removed += Library.Items.RemoveAll(i => overflow.Contains(i.Id));

        long bytes = Library.Items.Sum(i => i.PayloadBytes);
        // Oldest first. ToArray snapshots the list before removal. Pinned and boarded items are
        // never dropped here, so the total can stay above 100 MiB.
        foreach (var oldest in Library.Items
            .Where(i => !i.IsPinned && i.BoardId is null).Reverse().ToArray())
        {
            if (bytes <= 100 * 1024 * 1024) break;
            Library.Items.Remove(oldest);
            bytes -= oldest.PayloadBytes;
            removed++;
        }
        return removed > 0;
    }

    /// <summary>
    /// Storage pressure: when the upper bound of the non-sensitive items'
    /// encoded size exceeds the budget, remove the oldest unpinned, unboarded
    /// items until the estimated encoded size fits. Returns whether anything
    /// changed.
    /// </summary>
    public bool TrimForStorage(long budget = LibraryStore.ItemBudget)
    {
        // Sensitive items are skipped because Save never writes them. The cheap upper bound is
        // checked first, and the per-character count runs only if it exceeds the budget.
        var persisted = Library.Items.Where(i => i.Sensitive is null);
        if (persisted.Sum(LibraryStore.MaxEncodedBytes) <= budget) return false;

        long current = persisted.Sum(LibraryStore.EncodedBytes);
        bool changed = false;
        // Snapshotted with ToArray because the lazy query reads Library.Items, which the loop
        // modifies.
        foreach (var oldest in persisted
            .Where(i => !i.IsPinned && i.BoardId is null).Reverse().ToArray())
        {
            if (current <= budget) break;
            Library.Items.Remove(oldest);
            current -= LibraryStore.EncodedBytes(oldest);
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// Filters are matched as exact strings, and an unknown filter means all. With a non-empty
    /// query, sensitive items never match.
    /// </summary>
    public IEnumerable<Clip> Search(string query, string filter = "All", Guid? board = null) =>
        Library.Items.Where(i =>
            (board is null || i.BoardId == board) && filter switch
            {
                "Pinned" => i.IsPinned, "Texts" => i.Kind == ContentKind.Text,
                "Images" => i.Type == ClipType.Image, "Files" => i.Type == ClipType.Files,
                "Links" => i.Kind == ContentKind.Link,
                "Colors" => i.Kind == ContentKind.Color,
                "Code" => i.Kind == ContentKind.Code,
                _ => true,
            } && (query.Length == 0 ||
                  (i.Sensitive is null && (i.Title.Contains(
                        query, StringComparison.OrdinalIgnoreCase)
                   || (i.SourceApp is not null && i.SourceApp.Contains(
                        query, StringComparison.OrdinalIgnoreCase)))))); // never search secrets

    /// <summary>
    /// Unpair: drop a device's clips from this library. Returns the removed
    /// clips.
    /// </summary>
    public List<Clip> RemoveFrom(string device)
    {
        // Device match ignores case. A null SourceDevice never matches a non-null device.
        var removed = Library.Items.Where(
            i => string.Equals(i.SourceDevice, device, StringComparison.OrdinalIgnoreCase)).ToList();
        Library.Items.RemoveAll(removed.Contains);
        return removed;
    }

    /// <summary>
    /// Merge re-key: a merged-away device's local clips now belong to the
    /// surviving one. Returns how many items moved.
    /// </summary>
    public int Reassign(string device, string survivor)
    {
        int moved = 0;
        for (int i = 0; i < Library.Items.Count; i++)
        {
            if (!string.Equals(Library.Items[i].SourceDevice, device,
                StringComparison.OrdinalIgnoreCase)) continue;
            Library.Items[i] = Library.Items[i] with { SourceDevice = survivor };
            moved++;
        }
        return moved;
    }

    /// <summary>Replace one item with a caller-prepared edit (shelf renames).</summary>
    public void Update(Clip clip)
    {
        // An unknown Id is ignored.
        int index = Library.Items.FindIndex(i => i.Id == clip.Id);
        if (index >= 0) Library.Items[index] = clip;
    }

    /// <summary>Validate and store settings (e.g. from the Preferences window).</summary>
    public void SetSettings(AppSettings settings)
    {
        // These are the same allowed values Decode enforces, so settings accepted here pass on
        // reload.
        bool invalid =
            settings.HistoryLimit is not (25 or 50 or 100 or 200)
            || settings.RetentionDays is not (0 or 1 or 7 or 30 or 90)
            || settings.SensitiveMinutes is < 1 or > 60;
        if (invalid) throw new ArgumentException("Invalid retention settings.");
        // The with-copy is shallow: the new Library shares the same Items list.
        Library = Library with { Settings = settings };
    }
}

/// <summary>
/// Atomic writer and bounded reader for the library file.
/// </summary>
public sealed class LibraryStore(string path)
{
    private readonly string path = path;
    /// <summary>
    /// Checked before reading and after writing. It sits 10 MiB above ItemBudget.
    /// </summary>
    public const long FileLimit = 160L * 1024 * 1024;
    /// <summary>Encoded-size budget for the whole library.</summary>
    public const long ItemBudget = 150L * 1024 * 1024;
    private const int ItemOverhead = 1024;
    /// <summary>
    /// Upper bound on one item's encoded size: a fixed overhead, the image's
    /// base64 length, and six bytes for every text and file-path character.
    /// </summary>
    public static long MaxEncodedBytes(Clip clip) =>
        ItemOverhead + (((clip.Png?.Length ?? 0) + 2L) / 3L) * 4L
        + 6L * ((clip.Text?.Length ?? 0) + (clip.Html?.Length ?? 0)
              + (clip.Rtf?.Length ?? 0) + clip.Files.Sum(f => (long)f.Length));

    /// <summary>
    /// Overestimates the exact UTF-8 JSON string span for every character.
    /// Control, non-ASCII and escaped characters count six bytes, while
    /// common ASCII characters stay exact.
    /// </summary>
    private static long Escaped(string? text)
    {
        long size = 0;
        var source = text ?? "";
        for (int i = 0; i < source.Length; i++)
        {
            char value = source[i];
            // These characters count as a six-byte escape. So does everything outside printable
            // ASCII, so a surrogate pair counts 12.
            bool six = value is '"' or '\\' or '&' or '\'' or '<' or '>' or '+' or '`'
                || value is (< (char)0x20 or > (char)0x7e);
            size += six ? 6 : 1;
        }
        return size;
    }
    /// <summary>
    /// Conservative encoded size: overestimates the UTF-8 JSON string span
    /// for every character and counts the image at its base64 length.
    /// </summary>
    public static long EncodedBytes(Clip clip) =>
        ItemOverhead + (((clip.Png?.Length ?? 0) + 2L) / 3L) * 4L
        + Escaped(clip.Text) + Escaped(clip.Html) + Escaped(clip.Rtf)
        + clip.Files.Sum(f => Escaped(f));
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>
    /// Decode + enforce the count/byte caps: reject a wrong format version or
    /// platform, invalid settings or entries, more than 10k items, more than
    /// 100 MiB of payload bytes in total, or more than 25 MiB in one item.
    /// </summary>
    private static Library Decode(string json)
    {
        // Version and platform are checked on the raw JSON first, so a foreign file gets a
        // specific message instead of a deserialization error.
        using (var document = JsonDocument.Parse(json))
        {
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.TryGetProperty("FormatVersion", out var value)
                || value.ValueKind != JsonValueKind.Number
                || !value.TryGetInt32(out var format) || format != 1)
                throw new InvalidDataException(
                    "Unsupported or missing Windows library version.");
            // Only a library written by the Windows app is accepted.
            if (!document.RootElement.TryGetProperty("Platform", out var platform)
                || platform.ValueKind != JsonValueKind.String
                || platform.GetString() != "KeptWindows")
                throw new InvalidDataException(
                    "This is not a Kept Windows backup. Mac backup compatibility is not available yet.");
        }
        var decoded = JsonSerializer.Deserialize<Library>(json, Options)
                      ?? throw new InvalidDataException("Empty library.");
        if (decoded.FormatVersion != 1) throw new InvalidDataException(
            "Unsupported Windows library version.");
        // Absent arrays deserialize as null. They are rejected here so later code can dereference
        // them.
        if (decoded.Items is null || decoded.Boards is null || decoded.Snippets is null
            || decoded.Settings is null || decoded.Settings.IgnoredApps is null)
            throw new InvalidDataException("Incomplete library.");
        if (decoded.Settings.HistoryLimit is not (25 or 50 or 100 or 200)
            || decoded.Settings.RetentionDays is not (0 or 1 or 7 or 30 or 90)
            || decoded.Settings.SensitiveMinutes is < 1 or > 60)
            throw new InvalidDataException("Invalid history settings.");
        // Enum.IsDefined rejects numeric Type values outside ClipType.
        if (decoded.Items.Any(i => i is null || i.Files is null
                || i.Files.Any(f => f is null) || !Enum.IsDefined(i.Type)))
            throw new InvalidDataException("Invalid clipboard item.");
        // These mirror History's limits: MaxItems items, 104_857_600 is 100 MiB in total,
        // 26_214_400 is 25 MiB per item.
        if (decoded.Items.Count > History.MaxItems
            || decoded.Items.Sum(i => i.PayloadBytes) > 104_857_600
            || decoded.Items.Any(i => i.PayloadBytes > 26_214_400)
            || decoded.Boards.Any(b => b is null || b.Name is null)
            || decoded.Snippets.Any(s => s is null || s.Title is null || s.Content is null)
            || decoded.Settings.IgnoredApps.Any(a => a is null))
            throw new InvalidDataException("This library has invalid entries or exceeds its payload budget.");
        return decoded;
    }
    private static string ReadBounded(string source)
    {
        // Size is checked before reading, so an oversized file is never loaded into memory.
        if (new FileInfo(source).Length > FileLimit)
            throw new InvalidDataException(
                $"This library exceeds the {FileLimit / 1048576} MiB file limit.");
        return File.ReadAllText(source);
    }
    public Library Load()
    {
        // An *existing* library that won't decode is corrupt — throw. A
        // genuinely *absent* library is empty.
        if (!File.Exists(path)) return new Library();
        return Decode(ReadBounded(path));
    }

    /// <summary>
    /// Write the library without its sensitive items, atomically through a
    /// temporary file. Throws if the encoded file exceeds <see cref="FileLimit"/>.
    /// </summary>
    public void Save(Library library)
    {
        // Checked before touching disk, so a refused save leaves the existing file untouched.
        if (library.Items.Count > History.MaxItems) throw new InvalidDataException(
            "This library exceeds its item limit.");
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // Sensitive items are memory-only: they never persist.
        var persisted = library with { Items = library.Items.Where(i => i.Sensitive is null).ToList() };
        // The temporary file sits next to the target, so File.Move is a rename on the same volume.
        string temporary = path + ".tmp";
        // After a successful move the temporary file is gone, so finally only cleans up after a
        // failure, including the size check below.
        try
        {
            /* Atomic replace keeps a crash from corrupting the only library. */
            using (var stream = new FileStream(temporary, FileMode.Create,
                FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, persisted, Options);
                stream.Flush(flushToDisk: true);   // data must hit disk
            }
            if (new FileInfo(temporary).Length > FileLimit) throw new InvalidDataException(
                "The encoded library exceeds its 160 MiB file limit.");
            File.Move(temporary, path, overwrite: true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// Write a backup of the library to another path, with the same rules as
    /// <see cref="Save"/>.
    /// </summary>
    public static void Export(string destination, Library library) =>
        new LibraryStore(destination).Save(library);

    /// <summary>
    /// There is no empty-library fallback here: a missing source throws.
    /// </summary>
    public static Library ReadBackup(string source) => Decode(ReadBounded(source));
}
