/*
 * Tests that LibraryStore saves and reloads a library through a JSON file, refuses files and
 * libraries it will not accept without changing what is on disk, and leaves sensitive clips out of
 * exported backups. Each test works in its own temporary directory.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Kept.Core;

namespace Kept.Tests;

public sealed class LibraryStoreTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets a fresh directory, and Dispose
    /// deletes it with everything in it.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("kept").FullName;
    public void Dispose() => Directory.Delete(dir, true);

    string At(string name) => Path.Combine(dir, name);

    [Fact]
    public void SaveThenLoad_RoundTripsTheLibrary()
    {
        var board = Guid.NewGuid();
        var library = new Library
        {
            Items =
            [
                new Clip { Text = "note", Html = "<p>note</p>", SourceApp = "Word", IsPinned = true, BoardId = board },
                new Clip { Type = ClipType.Image, Png = [1, 2, 3] },
                new Clip { Type = ClipType.Files, Files = [@"C:\a.txt", @"C:\b.txt"], SourceDevice = "Phone" },
            ],
            Boards = [new(board, "Work")],
            Snippets = [new(Guid.NewGuid(), "Sign-off", "Regards, {name}")],
            Settings = new AppSettings { HistoryLimit = 50, RetentionDays = 7, SensitiveMinutes = 10, IgnoredApps = ["KeePass"] },
        };
        var store = new LibraryStore(At("library.json"));
        store.Save(library);
        // Comparing the serialized JSON rather than the objects checks every property, including
        // the nested lists, without relying on how Clip defines equality.
        Assert.Equal(JsonSerializer.Serialize(library), JsonSerializer.Serialize(store.Load()));
        // Save must leave only the target file in the directory, with no temporary or side files.
        Assert.Equal(["library.json"], Directory.GetFiles(dir).Select(Path.GetFileName));
    }

    [Fact]
    public void Load_RefusesForeignCorruptOrOverLimitFilesAndLeavesThemUntouched()
    {
        var path = At("library.json");
        var store = new LibraryStore(path);
        store.Save(new Library { Items = [new Clip { Text = "a" }] });
        var valid = File.ReadAllText(path);
        // Edited parses the saved valid text again on every call, so each variant differs from a
        // loadable file by exactly one change.
        string Edited(Action<JsonNode> edit) { var node = JsonNode.Parse(valid)!; edit(node); return node.ToJsonString(); }

        // The variants are a foreign platform, another format version, a changed history limit, an
        // unknown clip type, a null snippet list, and one item more than History.MaxItems.
        foreach (var text in new[]
        {
            Edited(n => n["Platform"] = "KeptMac"),
            Edited(n => n["FormatVersion"] = 2),
            Edited(n => n["Settings"]!["HistoryLimit"] = 30),
            Edited(n => n["Items"]![0]!["Type"] = 7),
            Edited(n => n["Snippets"] = null),
            Edited(n => n["Items"] = new JsonArray([.. Enumerable.Range(0, History.MaxItems + 1).Select(_ => new JsonObject())])),
        })
        {
            File.WriteAllText(path, text);
            Assert.Throws<InvalidDataException>(store.Load);
            // A refused load must not rewrite, repair or delete the file.
            Assert.Equal(text, File.ReadAllText(path));
        }
        // Truncated JSON surfaces the serializer's own exception. ThrowsAny also accepts its
        // subclasses.
        File.WriteAllText(path, "{\"Platform\":");
        Assert.ThrowsAny<JsonException>(store.Load);

        // SetLength makes a file one byte over FileLimit without writing content, so the size must
        // be rejected before any parsing.
        using (var huge = File.Create(path)) huge.SetLength(LibraryStore.FileLimit + 1);
        Assert.Throws<InvalidDataException>(store.Load);
    }

    [Fact]
    public void Save_RefusesTooManyItemsAndKeepsTheExistingFile()
    {
        var path = At("library.json");
        var store = new LibraryStore(path);
        store.Save(new Library());
        var before = File.ReadAllText(path);
        // MaxItems + 1 clips, each with distinct text.
        var tooMany = new Library { Items = [.. Enumerable.Range(0, History.MaxItems + 1).Select(n => new Clip { Text = $"{n}" })] };
        Assert.Throws<InvalidDataException>(() => store.Save(tooMany));
        // The file from the earlier empty save is unchanged byte for byte.
        Assert.Equal(before, File.ReadAllText(path));
    }

    [Fact]
    public void ExportAndReadBackup_CarryTheLibraryWithoutSecrets()
    {
        var path = At("Kept.kept-windows.json");
        LibraryStore.Export(path, new Library { Items =
            [new Clip { Text = "kept" }, new Clip { Text = "hidden", Sensitive = SensitiveKind.AccessToken }] });
        // The clip marked as an access token does not survive the export, so only "kept" comes
        // back.
        Assert.Equal(["kept"], LibraryStore.ReadBackup(path).Items.Select(i => i.Text));
        // An absent library is empty, but an absent backup is an error.
        Assert.Empty(new LibraryStore(At("none.json")).Load().Items);
        Assert.Throws<FileNotFoundException>(() => LibraryStore.ReadBackup(At("none.json")));
    }
}
