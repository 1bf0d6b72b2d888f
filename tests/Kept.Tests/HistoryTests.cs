using Kept.Core;

namespace Kept.Tests;

public sealed class HistoryTests : IDisposable
{
    static readonly DateTimeOffset T0 = new(2030, 1, 1, 12, 0, 0, TimeSpan.Zero);
    readonly string dir = Directory.CreateTempSubdirectory("kept").FullName;
    public void Dispose() => Directory.Delete(dir, true);

    static Clip Text(string text) => new() { Text = text };

    [Fact]
    public void Capture_ReCopyMovesToTopAndKeepsPinAndBoard()
    {
        var history = new History(new Library());
        var board = Guid.NewGuid();
        Assert.True(history.Capture(Text("first"), T0));
        var first = history.Library.Items[0];
        history.Update(first with { IsPinned = true, BoardId = board });
        history.Capture(Text("second"), T0.AddMinutes(1));
        Assert.True(history.Capture(Text("first") with { SourceApp = "Notes" }, T0.AddMinutes(2)));
        var top = history.Library.Items[0];
        Assert.Equal((first.Id, true, board, T0.AddMinutes(2)), (top.Id, top.IsPinned, top.BoardId, top.CopiedAt));
        // Same text with other formatting is a new item.
        history.Capture(Text("first") with { Html = "<b>first</b>" }, T0.AddMinutes(3));
        Assert.Equal(3, history.Library.Items.Count);
    }

    [Fact]
    public void Capture_RefusesIgnoredAppsEmptyItemsAndOversizedPayloads()
    {
        const int MiB = 1024 * 1024;
        var images = Enumerable.Range(0, 4).Select(n => new Clip { Type = ClipType.Image, Png = new byte[25 * MiB - 2 * n] }).ToList();
        var history = new History(new Library { Items = images, Settings = new AppSettings { RetentionDays = 0, IgnoredApps = [" KeePass "] } });
        Assert.False(history.Capture(Text("secret") with { SourceApp = "keepass" }, T0));
        Assert.False(history.Capture(Text(""), T0));
        Assert.False(history.Capture(new Clip { Type = ClipType.Image, Png = [] }, T0));
        Assert.False(history.Capture(new Clip { Type = ClipType.Files }, T0));
        Assert.False(history.Capture(Text(new string('a', 12 * MiB + MiB / 2 + 1)), T0));
        // 100 MiB less 12 bytes are held: six characters (12 bytes) fit, seven don't.
        Assert.False(history.Capture(Text("1234567"), T0));
        // A re-copy replaces itself, so its own bytes are not counted twice.
        Assert.True(history.Capture(images[0] with { Id = Guid.NewGuid() }, T0));
        Assert.True(history.Capture(Text("123456"), T0));
        Assert.Equal(5, history.Library.Items.Count);
    }

    [Fact]
    public void SensitiveCapture_IsFlaggedExpiresEvenPinnedAndIsNeverSaved()
    {
        var history = new History(new Library { Settings = new AppSettings { SensitiveMinutes = 5 } });
        history.Capture(Text("plain"), T0);
        history.Capture(Text("card 4111 1111 1111 1111"), T0);
        var secret = history.Library.Items[0];
        Assert.Equal((SensitiveKind.PaymentCard, "Sensitive item"), (secret.Sensitive, secret.Title));
        history.Update(secret with { IsPinned = true });

        var store = new LibraryStore(Path.Combine(dir, "library.json"));
        store.Save(history.Library);
        Assert.Equal(["plain"], store.Load().Items.Select(i => i.Text));

        Assert.False(history.Prune(T0.AddMinutes(4)));
        Assert.True(history.Prune(T0.AddMinutes(5)));
        Assert.Equal(["plain"], history.Library.Items.Select(i => i.Text));

        var off = new History(new Library { Settings = new AppSettings { DetectSensitive = false } });
        off.Capture(Text("card 4111 1111 1111 1111"), T0);
        Assert.Null(off.Library.Items[0].Sensitive);
    }

    [Fact]
    public void Prune_AppliesRetentionThenHistoryLimitButKeepsPinnedAndBoarded()
    {
        var items = Enumerable.Range(0, 30).Select(n => Text($"item {n}") with { CopiedAt = T0.AddMinutes(-n) }).ToList();
        items.Add(Text("expired") with { CopiedAt = T0.AddDays(-30) });
        items.Add(Text("pinned") with { CopiedAt = T0.AddDays(-60), IsPinned = true });
        items.Add(Text("boarded") with { CopiedAt = T0.AddDays(-60), BoardId = Guid.NewGuid() });
        var history = new History(new Library { Items = items, Settings = new AppSettings { HistoryLimit = 200 } });

        Assert.True(history.Prune(T0));
        Assert.Equal(32, history.Library.Items.Count);
        Assert.DoesNotContain(history.Library.Items, i => i.Text == "expired");

        history.SetSettings(history.Library.Settings with { HistoryLimit = 25 });
        history.Prune(T0);
        Assert.Equal([.. Enumerable.Range(0, 25).Select(n => $"item {n}"), "pinned", "boarded"],
            history.Library.Items.Select(i => i.Text));

        var forever = new History(new Library { Items = [Text("ancient") with { CopiedAt = T0.AddYears(-5) }],
            Settings = new AppSettings { RetentionDays = 0 } });
        Assert.False(forever.Prune(T0));
    }

    [Fact]
    public void StorageBudget_DropsTheOldestUnpinnedItemsFirst()
    {
        var png = new byte[25 * 1024 * 1024];
        var images = Enumerable.Range(0, 5).Select(n => new Clip { Type = ClipType.Image, Png = png, CopiedAt = T0.AddMinutes(-n) }).ToList();
        var pinnedImage = images[4] with { Id = Guid.NewGuid(), IsPinned = true };
        images.Add(pinnedImage);
        var history = new History(new Library { Items = images });
        history.Prune(T0);
        Assert.Equal([images[0].Id, images[1].Id, images[2].Id, pinnedImage.Id], history.Library.Items.Select(i => i.Id));

        var trim = new History(new Library { Items =
        [
            Text(new string('n', 1000)), Text(new string('p', 1000)) with { IsPinned = true },
            Text(new string('m', 1000)), Text(new string('s', 1000)) with { Sensitive = SensitiveKind.AccessToken },
            Text(new string('o', 1000)),
        ] });
        // Each plain item is estimated at 1,024 + 1,000 bytes; the sensitive one is never saved.
        Assert.False(trim.TrimForStorage(30_000));
        Assert.True(trim.TrimForStorage(5_000));
        Assert.Equal("nps", string.Concat(trim.Library.Items.Select(i => i.Text![0])));
    }

    [Fact]
    public void Search_FiltersByKindPinAndBoardAndNeverMatchesSecrets()
    {
        var board = Guid.NewGuid();
        var history = new History(new Library { Items =
        [
            Text("https://example.com/hello"), Text(" #1a2B3c "), Text("import os\nclass Hello:"),
            Text("hello there") with { IsPinned = true, SourceApp = "Mail" },
            Text("board note") with { BoardId = board },
            Text("hello 4111 1111 1111 1111") with { Sensitive = SensitiveKind.PaymentCard, SourceApp = "Mail" },
            new Clip { Type = ClipType.Files, Files = [@"C:\docs\hello.txt"] },
        ] });
        string[] Found(string query, string filter = "All", Guid? on = null) =>
            history.Search(query, filter, on).Select(i => i.Text ?? i.Files[0]).ToArray();

        Assert.Equal(["https://example.com/hello"], Found("", "Links"));
        Assert.Equal([" #1a2B3c "], Found("", "Colors"));
        Assert.Equal(["import os\nclass Hello:"], Found("", "Code"));
        Assert.Equal(["hello there"], Found("", "Pinned"));
        Assert.Equal(["board note"], Found("", on: board));
        Assert.Equal(7, Found("", "Unknown").Length);
        Assert.Equal(["https://example.com/hello", "import os\nclass Hello:", "hello there", @"C:\docs\hello.txt"], Found("HELLO"));
        Assert.Equal(["hello there"], Found("mail"));
        Assert.Empty(Found("sensitive"));
    }

    [Fact]
    public void SetSettings_RefusesWhatTheLoaderWouldRefuse()
    {
        var history = new History(new Library());
        foreach (var bad in new AppSettings[] { new() { HistoryLimit = 30 }, new() { RetentionDays = 2 },
                     new() { SensitiveMinutes = 0 }, new() { SensitiveMinutes = 61 } })
            Assert.Throws<ArgumentException>(() => history.SetSettings(bad));
        history.SetSettings(new AppSettings { HistoryLimit = 200, RetentionDays = 0, SensitiveMinutes = 60 });
        var store = new LibraryStore(Path.Combine(dir, "library.json"));
        store.Save(history.Library);
        var loaded = store.Load().Settings;
        Assert.Equal((200, 0, 60), (loaded.HistoryLimit, loaded.RetentionDays, loaded.SensitiveMinutes));
    }

    [Fact]
    public void ImportWindowsBackup_AddsOnlyMissingEntriesAndKeepsCurrentSettings()
    {
        Guid work = Guid.NewGuid(), recipes = Guid.NewGuid(), edited = Guid.NewGuid();
        var path = Path.Combine(dir, "backup.kept-windows.json");
        // Made with detection off, so the card number was written.
        LibraryStore.Export(path, new Library
        {
            Settings = new AppSettings { HistoryLimit = 25, DetectSensitive = false },
            Boards = [new(work, "Work"), new(recipes, "Recipes")],
            Snippets = [new(Guid.NewGuid(), "Sign-off", "Regards")],
            Items =
            [
                Text("card 4111 1111 1111 1111") with { CopiedAt = T0.AddMinutes(-1) },
                Text("same") with { CopiedAt = T0.AddHours(-1) },
                Text("edited later") with { Id = edited, CopiedAt = T0.AddHours(-2), BoardId = recipes },
                Text("older") with { CopiedAt = T0.AddDays(-2) },
            ],
        });
        var history = new History(new Library
        {
            Settings = new AppSettings { HistoryLimit = 50 },
            Boards = [new(work, "Work")],
            Items = [Text("edited now") with { Id = edited, CopiedAt = T0.AddHours(-1.5) }, Text("same") with { CopiedAt = T0.AddHours(-3) }],
        });

        history.Import(LibraryStore.ReadBackup(path), T0);

        Assert.Equal((50, true), (history.Library.Settings.HistoryLimit, history.Library.Settings.DetectSensitive));
        Assert.Equal([work, recipes], history.Library.Boards.Select(b => b.Id));
        Assert.Single(history.Library.Snippets);
        Assert.Equal(["card 4111 1111 1111 1111", "edited now", "edited later", "same", "older"], history.Library.Items.Select(i => i.Text));
        Assert.Equal(SensitiveKind.PaymentCard, history.Library.Items[0].Sensitive);
        Assert.Equal(5, history.Library.Items.Select(i => i.Id).Distinct().Count());
    }
}

public class SensitiveDataTests
{
    [Fact]
    public void Detect_FlagsCardsKeysAndTokensButNotOrdinaryText()
    {
        Assert.Equal(SensitiveKind.PaymentCard, SensitiveData.Detect("Visa 4111-1111-1111-1111 exp 12/30"));
        Assert.Null(SensitiveData.Detect("4111 1111 1111 1112"));
        Assert.Null(SensitiveData.Detect("order 4111 1111 1111 1111 2222"));
        Assert.Equal(SensitiveKind.PrivateKey, SensitiveData.Detect("-----BEGIN OPENSSH PRIVATE KEY-----\nb3BlbnNzaC1rZXk=\n-----END OPENSSH PRIVATE KEY-----"));
        Assert.Null(SensitiveData.Detect("-----BEGIN PUBLIC KEY-----"));
        Assert.Equal(SensitiveKind.AccessToken, SensitiveData.Detect("token=ghp_" + new string('a', 36)));
        Assert.Equal(SensitiveKind.AccessToken, SensitiveData.Detect("AKIAIOSFODNN7EXAMPLE"));
        Assert.Null(SensitiveData.Detect("Meeting at 10:30, call +1 555 0100, ticket sk-1234, see github.com/ghp_docs"));
    }
}
