/*
 * Builds the main panel window in code and keeps it in step with the shared History. Every change
 * goes through Save, which trims and writes the library, then rebuilds the view and filter chips
 * (Bars) and the card list (Refresh). Search text, filter, board and the snippets flag form the
 * view state that Refresh reads; each chip handler changes that state, then calls Bars and
 * Refresh. Calls that may come from other threads are marshalled onto the dispatcher through OnUi.
 * Pasting hides the panel and hands the clip to DesktopBridge, and closing only hides the window
 * until Stop sets stopped.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Kept.Core;
using Kept.Windows.AI;
using Kept.Windows.Devices;
using Kept.Windows.Platform;

namespace Kept.Windows;

/// <summary>The panel: history cards, search, filters, pinboards and snippets.</summary>
sealed class MainWindow : Window
{
    /// <summary>Cards built per view; older matches are reached by searching.</summary>
    const int Shown = 200;
    /// <summary>
    /// Filter chip titles in display order; the chosen one is passed as-is to History.Search, and
    /// "All" is the starting value of filter.
    /// </summary>
    static readonly string[] Filters = { "All", "Pinned", "Texts", "Images", "Files", "Links", "Colors", "Code" };

    /// <summary>
    /// The item store shared with settings and the bridge callers; the panel reads Library from it
    /// and changes it through Capture, Update, Prune and direct list edits.
    /// </summary>
    readonly History history;
    readonly LibraryStore store;
    readonly DesktopBridge bridge;
    /// <summary>
    /// Null when the session has no device link; OpenDevices then only posts a notice.
    /// </summary>
    readonly DeviceLink? link;
    readonly TextBox search;
    /// <summary>
    /// Rebuilt by Bars: views holds History, Snippets, one chip per pinboard and the board actions,
    /// and filters holds the filter chips or the New snippet button.
    /// </summary>
    readonly WrapPanel views = new() { Margin = new(0, 10, 0, 0) };
    readonly WrapPanel filters = new() { Margin = new(0, 6, 0, 0) };
    readonly ListBox list;
    /// <summary>
    /// One menu shared by every card; FillMenu refills it each time it opens.
    /// </summary>
    readonly ContextMenu menu = new();
    /// <summary>
    /// note explains the list itself (truncation, empty views), while status below it carries
    /// transient notices from SetNotice.
    /// </summary>
    readonly TextBlock note;
    readonly TextBlock status;
    /// <summary>
    /// Runs History.Prune every 30 seconds; started in the constructor and stopped in Stop.
    /// </summary>
    readonly DispatcherTimer prune = new() { Interval = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Cancelled by Stop, so a running AI action ends; RunAI treats that cancellation as a quiet
    /// return.
    /// </summary>
    readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Keyed by the PNG byte array itself, so each image is decoded once per array and the entry
    /// lives only as long as the array; a null result from Thumbnail is cached too, so an image
    /// that won't decode is not retried.
    /// </summary>
    readonly ConditionalWeakTable<byte[], ImageSource?> thumbnails = new();
    string filter = "All";
    /// <summary>
    /// Id of the pinboard in view; null means History or Snippets.
    /// </summary>
    Guid? board;
    /// <summary>
    /// True while Snippets is shown; Bars and Refresh test it before board.
    /// </summary>
    bool snippets;
    /// <summary>
    /// Set by Stop; until then the Closing handler cancels the close and hides instead.
    /// </summary>
    bool stopped;
    /// <summary>
    /// At most one of each; their Closed handlers clear these fields so the next open builds a new
    /// window.
    /// </summary>
    SettingsWindow? settingsWindow;
    DevicesWindow? devicesWindow;

    public MainWindow(History history, LibraryStore store, DesktopBridge bridge, DeviceLink? link)
    {
        this.history = history; this.store = store; this.bridge = bridge; this.link = link;

        Title = "Kept";
        Icon = PanelStyle.AppIcon;
        Width = 440; Height = 640; MinWidth = 360; MinHeight = 360;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = PanelStyle.Surface;
        Foreground = PanelStyle.Foreground;
        FontFamily = new("Segoe UI");
        UseLayoutRounding = true;

        search = new TextBox { Padding = new(8, 6, 8, 6), VerticalContentAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(search, "Search history");
        // Every keystroke rebuilds the list; Refresh reselects the same item if it still matches.
        search.TextChanged += (_, _) => Refresh();

        list = new ListBox
        {
            Background = Brushes.Transparent, BorderThickness = new(0), Margin = new(0, 10, 0, 0),
            HorizontalContentAlignment = HorizontalAlignment.Stretch, ContextMenu = menu,
        };
        // With horizontal scrolling off, cards take the list's width, so their text wraps instead
        // of widening the list.
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        AutomationProperties.SetName(list, "Items");
        list.MouseDoubleClick += (_, e) =>
        {
            // Only a double-click that lands inside a ListBoxItem pastes; clicks on the scrollbar
            // or empty space find no container.
            if (e.OriginalSource is DependencyObject source && ItemsControl.ContainerFromElement(list, source) is ListBoxItem)
                Use(Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));
        };
        // Handling the event when FillMenu has nothing to offer keeps an empty menu from opening,
        // as when no card is selected.
        list.ContextMenuOpening += (_, e) => { if (!FillMenu()) e.Handled = true; };

        note = new TextBlock { Foreground = PanelStyle.Muted, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new(4, 6, 4, 0) };
        status = new TextBlock { Foreground = PanelStyle.Muted, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new(4, 8, 4, 0) };
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);

        var header = new DockPanel();
        var tools = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(8, 0, 0, 0) };
        tools.Children.Add(PanelStyle.Button("Devices", OpenDevices));
        tools.Children.Add(PanelStyle.Button("Settings", OpenSettings));
        // tools is added before search, so search, the DockPanel's last child, fills the remaining
        // width.
        DockPanel.SetDock(tools, Dock.Right);
        header.Children.Add(tools);
        header.Children.Add(search);

        var root = new DockPanel { Margin = new(14) };
        // Top-docked children stack in this order: header, views, filters.
        foreach (var top in new FrameworkElement[] { header, views, filters })
        { DockPanel.SetDock(top, Dock.Top); root.Children.Add(top); }
        // status is docked first so it takes the bottom edge, note sits just above it, and list,
        // added last, fills what remains.
        DockPanel.SetDock(status, Dock.Bottom); root.Children.Add(status);
        DockPanel.SetDock(note, Dock.Bottom); root.Children.Add(note);
        root.Children.Add(list);
        Content = root;

        PreviewKeyDown += OnKey;
        // Closing hides: Kept keeps listening from the tray until Stop.
        Closing += (_, e) => { if (!stopped) { e.Cancel = true; Hide(); } };
        // Sensitive items clear themselves SensitiveMinutes after their copy, even while idle.
        prune.Tick += (_, _) => { if (history.Prune(DateTimeOffset.UtcNow)) Save(); };
        prune.Start();
        // Builds the chips and the first list now, so the panel already has content the first time
        // Present shows it.
        Bars();
        Refresh();
    }

    // activate takes focus (hotkey, tray); Program's launch passes false to show it without taking focus.
    public void Present(bool activate)
    {
        // Without panel access the panel stays hidden and the paywall opens instead; OpenDevices
        // checks the same gate after calling this.
        if (!AccountStore.Gate.AllowsPanel) { PaywallWindow.Open(); return; }
        ShowActivated = activate;
        Show();
        // Show leaves a minimized window minimized, so it is restored here.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        if (!activate) return;
        Activate();
        // Focus and select-all let typing replace the previous query at once.
        search.Focus(); search.SelectAll();
    }

    public void Toggle()
    {
        // Hides only when the panel is both visible and in front; a visible panel behind other
        // windows is brought forward instead.
        if (IsVisible && IsActive) Hide(); else Present(true);
    }

    public void OpenSettings()
    {
        // Owned only while the panel is up; with the panel hidden (the paywall's Sign In) the
        // settings stand alone and keep a taskbar entry.
        if (settingsWindow is null)
        {
            settingsWindow = new SettingsWindow(IsVisible ? this : null, history, Save);
            // Clearing the field on close lets the next call build a new window; until then
            // repeated calls reuse and re-activate the open one.
            settingsWindow.Closed += (_, _) => settingsWindow = null;
        }
        settingsWindow.Show();
        settingsWindow.Activate();
    }

    /// <summary>Pairing needs Pro, so Devices sits behind the panel's gate.</summary>
    public void OpenDevices()
    {
        if (link is null) { SetNotice("Devices are unavailable in this session."); return; }
        Present(true);
        // Present may have opened the paywall instead of the panel; then pairing is not started
        // and no window opens.
        if (!AccountStore.Gate.AllowsPanel || !IsVisible) return;
        link.Start();
        if (devicesWindow is null)
        {
            // Owned by the panel, since it only opens while the panel is visible.
            devicesWindow = new DevicesWindow(this, link);
            devicesWindow.Closed += (_, _) => devicesWindow = null;
        }
        devicesWindow.Show();
        devicesWindow.Activate();
    }

    /// <summary>
    /// Callable from any thread; the text is set on the UI thread through OnUi.
    /// </summary>
    public void SetNotice(string text) => OnUi(() => status.Text = text);

    /// <summary>
    /// Keeps an arriving item. <paramref name="announce"/> marks an arrival the user didn't make here
    /// and wouldn't otherwise notice (a file a device sent, which Kept saved in its received
    /// folder), so the status line announces it; local copies and device text pass false.
    /// </summary>
    public void Receive(Clip clip, bool announce) => OnUi(() =>
    {
        // Save, and with it the redraw, runs only when Capture returns true.
        if (history.Capture(clip, DateTimeOffset.UtcNow)) Save();
        // A clip with no SourceApp is announced as "A device sent " followed by its card label.
        if (announce) SetNotice($"{clip.SourceApp ?? "A device"} sent {Label(clip)}");
    });

    /// <summary>Drops the items received from an unpaired device.</summary>
    public void RemoveReceived(Guid device) => OnUi(() =>
    {
        // Items are matched by the device id in string form, the same form ReassignReceived
        // passes.
        history.RemoveFrom(device.ToString());
        Save();
    });

    /// <summary>Hands a merged-away device's items to the pairing that survives.</summary>
    public void ReassignReceived(Guid device, Guid survivor) => OnUi(() =>
    {
        history.Reassign(device.ToString(), survivor.ToString());
        Save();
    });

    /// <summary>Saves the library and stops the timers; the run is over.</summary>
    public void Stop()
    {
        // stopped is set first so the Closing handler lets the window really close after this;
        // cancelling lifetime ends any AI action, and the final Save writes the library.
        stopped = true;
        prune.Stop();
        lifetime.Cancel();
        Save();
    }

    /// <summary>Trims, writes library.json and redraws. SettingsWindow's save delegate, so its
    /// changes (an import's pinboards too) show here. A failure goes to the status line.</summary>
    bool Save()
    {
        try
        {
            // Trimming runs before every write, so store.Save only ever receives a trimmed
            // library.
            history.TrimForStorage();
            store.Save(history.Library);
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or InvalidDataException or JsonException or NotSupportedException)
        {
            SetNotice("Couldn't save your library. " + error.Message);
            return false;
        }
        finally { Bars(); Refresh(); }
    }

    void OnUi(Action action)
    {
        // Runs inline on the UI thread, so UI-thread callers see the effect at once; other threads
        // queue the action without waiting.
        if (Dispatcher.CheckAccess()) action(); else Dispatcher.BeginInvoke(action);
    }

    void OnKey(object sender, KeyEventArgs e)
    {
        // Escape hides rather than closes. Enter pastes only when focus is in search or the list,
        // with Shift for plain text. Down from search focuses the selected card, or the first when
        // SelectedIndex is -1, which Math.Max turns into 0; a card with no realized container is
        // skipped by the null check.
        if (e.Key == Key.Escape) { Hide(); e.Handled = true; }
        else if (e.Key == Key.Enter && (search.IsKeyboardFocused || list.IsKeyboardFocusWithin))
        { Use(Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)); e.Handled = true; }
        else if (e.Key == Key.Down && search.IsKeyboardFocused && list.Items.Count > 0)
        {
            (list.ItemContainerGenerator.ContainerFromIndex(Math.Max(0, list.SelectedIndex)) as ListBoxItem)?.Focus();
            e.Handled = true;
        }
    }

    /// <summary>Pastes the selected card or snippet; Shift pastes a card as plain text.</summary>
    void Use(bool plain)
    {
        // A card's Tag holds its Clip or Snippet; with no selection nothing matches and nothing
        // happens.
        switch ((list.SelectedItem as ListBoxItem)?.Tag)
        {
            // The paste task is not awaited; Paste reports its own failures to the status line.
            case Clip clip: _ = Paste(clip, plain); break;
            case Snippet snippet: PasteSnippet(snippet); break;
        }
    }

    /// <summary>Into the app that was in front before the panel; the panel steps aside first.</summary>
    async Task Paste(Clip clip, bool plain)
    {
        // Read before Hide, so the paste aims at the window that was recorded while the panel was
        // up.
        var target = bridge.LastTarget;
        Hide();
        try
        {
            // A false result from PasteAsync is reported as copied but not pasted, asking the user
            // to press Ctrl+V.
            if (!await bridge.PasteAsync(clip, target, plain)) SetNotice("Copied. Press Ctrl+V to paste.");
        }
        catch (Exception error) when (error is ExternalException or IOException or InvalidDataException)
        {
            SetNotice(error.Message);
        }
    }

    async Task Copy(Clip clip)
    {
        // The notice appears only after CopyAsync completes; the listed errors replace it with
        // their message.
        try { await bridge.CopyAsync(clip); SetNotice("Copied"); }
        catch (Exception error) when (error is ExternalException or IOException or InvalidDataException)
        {
            SetNotice(error.Message);
        }
    }

    void PasteSnippet(Snippet snippet)
    {
        // Expansion gets the local time, the current clipboard text and two prompts titled by the
        // snippet: one asking for a named value and one offering a list of choices.
        var text = SnippetText.Expand(snippet.Content, DateTimeOffset.Now, DesktopBridge.ClipboardText,
            name => Dialogs.Prompt(this, snippet.Title, name),
            (label, options) => Dialogs.Prompt(this, snippet.Title, label, choices: options));
        // On a null result nothing is pasted.
        if (text is null) return;
        // The expanded text goes into a throwaway Clip that is never captured, and it is always
        // pasted as plain text.
        _ = Paste(new Clip { Text = text }, plain: true);
    }

    async Task RunAI(Clip clip, AIAction action, AIInput input)
    {
        // The action title with an ellipsis shows while the model runs.
        SetNotice($"{action.Title}…");
        string result;
        // Cancellation comes from lifetime when Stop runs, so it ends quietly; an
        // InvalidOperationException shows its message instead.
        try { result = await LocalModel.RunAsync(action, input, lifetime.Token); }
        catch (OperationCanceledException) { return; }
        catch (InvalidOperationException error) { SetNotice(error.Message); return; }
        // Clears the progress notice before the result dialog opens.
        SetNotice("");
        var label = (input.Truncated ? "The text was long, so only its beginning was used. " : "")
            + "OK keeps the result as a new item.";
        // The dialog starts with the model's output and lets the user edit it; Cancel drops it,
        // and OK captures the edited text as a new clip.
        if (Dialogs.Prompt(this, $"{action.Title} · {Label(clip)}", label, result, multiline: true) is not { } kept) return;
        if (history.Capture(new Clip { Text = kept }, DateTimeOffset.UtcNow)) Save();
    }

    void Edit(Snippet? snippet)
    {
        // A null snippet means create, and the dialog then starts empty; otherwise it starts from
        // the snippet's title and content.
        if (Dialogs.Snippet(this, snippet is null ? "New snippet" : "Edit snippet",
                snippet?.Title ?? "", snippet?.Content ?? "") is not { } written) return;
        var all = history.Library.Snippets;
        if (snippet is null) all.Add(new Snippet(Guid.NewGuid(), written.Name, written.Text));
        else if (all.IndexOf(snippet) is var index and >= 0) all[index] = snippet with { Title = written.Name, Content = written.Text };
        Save();
    }

    /// <summary>A new pinboard, or a new name for one; null when cancelled or blank.</summary>
    Pinboard? NameBoard(Pinboard? existing)
    {
        // Whitespace-only names trim to empty and return null, the same as Cancel.
        var name = Dialogs.Prompt(this, existing is null ? "New pinboard" : "Rename pinboard", "Name", existing?.Name ?? "")?.Trim();
        if (string.IsNullOrEmpty(name)) return null;
        var boards = history.Library.Boards;
        // A new board is appended and returned from the end of the list.
        if (existing is null) { boards.Add(new Pinboard(Guid.NewGuid(), name)); return boards[^1]; }
        var index = boards.IndexOf(existing);
        // A rename replaces the entry in place and returns it; null when the old entry is gone,
        // which callers treat like Cancel.
        return index < 0 ? null : boards[index] = existing with { Name = name };
    }

    void DeleteBoard(Pinboard chosen)
    {
        if (MessageBox.Show(this, $"Delete the pinboard {chosen.Name}? Its items stay in your history.", "Kept",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        // The board is removed first, then each of its items is detached through Update; ToArray
        // snapshots the matches so the updates don't disturb the enumeration.
        history.Library.Boards.Remove(chosen);
        foreach (var clip in history.Library.Items.Where(i => i.BoardId == chosen.Id).ToArray())
            history.Update(clip with { BoardId = null });
        // The view falls back to History, since the board in view no longer exists.
        board = null;
        Save();
    }

    /// <summary>
    /// Every card action goes through here, so each one is saved and redrawn.
    /// </summary>
    void Change(Clip clip) { history.Update(clip); Save(); }

    /// <summary>Views (history, snippets, each pinboard) and filters, redrawn when either changes.</summary>
    void Bars()
    {
        views.Children.Clear();
        filters.Children.Clear();
        // A view chip sets the view state, then rebuilds both bars and the list so the highlighted
        // chip and the board actions match.
        void View(string title, bool selected, Action choose) =>
            views.Children.Add(Chip(title, selected, () => { choose(); Bars(); Refresh(); }));
        // History is highlighted only when neither snippets nor a board is chosen.
        View("History", !snippets && board is null, () => { snippets = false; board = null; });
        View("Snippets", snippets, () => { snippets = true; board = null; });
        foreach (var each in history.Library.Boards)
            View(each.Name, !snippets && board == each.Id, () => { snippets = false; board = each.Id; });
        views.Children.Add(PanelStyle.Button("New pinboard", () =>
        {
            if (NameBoard(null) is not { } made) return;
            snippets = false; board = made.Id;
            Save();
        }));
        // Rename and Delete appear only for the board in view; if board holds an id that is no
        // longer in Boards, neither is shown.
        if (history.Library.Boards.FirstOrDefault(b => b.Id == board) is { } current)
        {
            views.Children.Add(PanelStyle.Button("Rename", () => { if (NameBoard(current) != null) Save(); },
                accessibleName: $"Rename {current.Name}"));
            views.Children.Add(PanelStyle.Button("Delete", () => DeleteBoard(current), accessibleName: $"Delete {current.Name}"));
        }
        // Snippets have no filters, so the filter row holds only the New snippet button.
        if (snippets)
        {
            filters.Children.Add(PanelStyle.Button("New snippet", () => Edit(null), emphasized: true));
            return;
        }
        foreach (var name in Filters)
            filters.Children.Add(Chip(name, filter == name, () => { filter = name; Bars(); Refresh(); }));

        // A chosen chip is drawn emphasized, and its accessible name adds ", selected".
        static Button Chip(string title, bool selected, Action choose) =>
            PanelStyle.Button(title, choose, emphasized: selected, accessibleName: title + (selected ? ", selected" : ""));
    }

    /// <summary>Rebuilds the cards of the current view, keeping the selection where it can.</summary>
    void Refresh()
    {
        var query = search.Text.Trim();
        // Keeps the selected item's id rather than its card, because every card is rebuilt below.
        var kept = Id((list.SelectedItem as ListBoxItem)?.Tag);
        // Snippets match their title or content case-insensitively, and an empty query matches
        // them all; history matching is left to History.Search with query, filter and board.
        var found = snippets
            ? history.Library.Snippets.Where(s => query.Length == 0
                || s.Title.Contains(query, StringComparison.OrdinalIgnoreCase)
                || s.Content.Contains(query, StringComparison.OrdinalIgnoreCase)).Cast<object>().ToList()
            : history.Search(query, filter, board).Cast<object>().ToList();
        list.Items.Clear();
        // Only the first Shown matches get cards, while found.Count still counts all of them for
        // the note.
        foreach (var item in found.Take(Shown))
        {
            var card = new ListBoxItem { Content = item is Clip clip ? Card(clip) : Card((Snippet)item), Tag = item, Padding = new(0, 0, 0, 6) };
            list.Items.Add(card);
            if (Id(item) == kept && kept != null) list.SelectedItem = card;
        }
        // When the old selection is gone, the first card is selected so Enter always has a target.
        if (list.SelectedIndex < 0 && list.Items.Count > 0) list.SelectedIndex = 0;
        // The first case that applies wins: 250 matches give "Showing 200 of 250. Search to find
        // the rest.", and no matches with a query give "No matches."
        note.Text = found.Count > Shown ? $"Showing {Shown} of {found.Count}. Search to find the rest."
            : found.Count > 0 ? ""
            : query.Length > 0 ? "No matches."
            : snippets ? "No snippets yet. Select New snippet to write one."
            : board is not null ? "This pinboard is empty. Right-click a card to put it here."
            : "Nothing here yet. Copy something and it appears here.";

        static Guid? Id(object? item) => (item as Clip)?.Id ?? (item as Snippet)?.Id;
    }

    Border Card(Clip clip)
    {
        var body = new DockPanel();
        // An image clip gets a thumbnail only when it has PNG bytes that decode; GetValue calls
        // Thumbnail only the first time it sees an array.
        if (clip.Type == ClipType.Image && clip.Png is { } png && thumbnails.GetValue(png, Thumbnail) is { } image)
        {
            var picture = new Image { Source = image, Width = 72, MaxHeight = 72, Stretch = Stretch.Uniform, Margin = new(0, 0, 10, 0) };
            DockPanel.SetDock(picture, Dock.Left);
            body.Children.Add(picture);
        }
        var text = new StackPanel();
        text.Children.Add(new TextBlock
        {
            Text = Label(clip), TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis,
            MaxHeight = 60, FontSize = 13,
        });
        // The detail line reads kind, source app when known, local copy time in short general
        // format, then Pinned and the board name when they apply, joined by middots.
        var details = new List<string> { clip.Kind.ToString() };
        if (clip.SourceApp is { } app) details.Add(app);
        details.Add(clip.CopiedAt.ToLocalTime().ToString("g"));
        if (clip.IsPinned) details.Add("Pinned");
        // A BoardId that names a deleted board adds nothing.
        if (history.Library.Boards.FirstOrDefault(b => b.Id == clip.BoardId) is { } on) details.Add(on.Name);
        text.Children.Add(new TextBlock { Text = string.Join(" · ", details), Foreground = PanelStyle.Muted, FontSize = 11, Margin = new(0, 4, 0, 0) });
        body.Children.Add(text);
        return Frame(body);
    }

    static Border Card(Snippet snippet)
    {
        var text = new StackPanel();
        text.Children.Add(new TextBlock { Text = snippet.Title, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
        text.Children.Add(new TextBlock
        {
            Text = snippet.Content.ReplaceLineEndings(" "), Foreground = PanelStyle.Muted, FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis, Margin = new(0, 4, 0, 0),
        });
        return Frame(text);
    }

    /// <summary>
    /// Shared card frame for clips and snippets.
    /// </summary>
    static Border Frame(UIElement child) => new()
    {
        Background = PanelStyle.Card, BorderBrush = PanelStyle.Line, BorderThickness = new(1),
        CornerRadius = new(10), Padding = new(12, 10, 12, 10), Child = child,
    };

    /// <summary>A file clip's title lists every name; its summary reads better on a card.</summary>
    static string Label(Clip clip) => clip.Type == ClipType.Files && clip.Sensitive is null ? clip.FilesSummary : clip.Title;

    /// <summary>Decoded small, as DesktopBridge decodes a whole image; null when it won't decode.</summary>
    static ImageSource? Thumbnail(byte[] png)
    {
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            // OnLoad reads the whole stream during EndInit, so the MemoryStream can be disposed
            // right after.
            image.CacheOption = BitmapCacheOption.OnLoad;
            // Decoding to 144 pixels wide, twice the 72-unit card image, keeps each cached bitmap
            // small.
            image.DecodePixelWidth = 144;
            using (var source = new MemoryStream(png))
            {
                image.StreamSource = source;
                image.EndInit();
            }
            // Frozen, so one cached bitmap can be shared by the cards of every rebuild.
            image.Freeze();
            return image;
        }
        catch (Exception error) when (error is NotSupportedException or FormatException or IOException or ExternalException)
        {
            // Bytes that won't decode give null, and the card shows text only.
            return null;
        }
    }

    /// <summary>The selected card's actions, built as the menu opens; false when there is nothing to offer.</summary>
    bool FillMenu()
    {
        // Cleared every time, because the items depend on the card selected when the menu opens.
        menu.Items.Clear();
        // Returns the new item so callers can set properties such as IsChecked.
        MenuItem Add(ItemsControl parent, string title, Action run)
        {
            var item = new MenuItem { Header = title };
            item.Click += (_, _) => run();
            parent.Items.Add(item);
            return item;
        }
        switch ((list.SelectedItem as ListBoxItem)?.Tag)
        {
            case Snippet snippet:
                Add(menu, "Paste", () => PasteSnippet(snippet));
                Add(menu, "Edit…", () => Edit(snippet));
                // Removes the snippet by reference; Save then redraws.
                Add(menu, "Delete", () => { history.Library.Snippets.Remove(snippet); Save(); });
                return true;
            case Clip clip:
                // Paste here keeps formatting; the plain-text item is offered only for text clips.
                Add(menu, "Paste", () => _ = Paste(clip, false));
                if (clip.Type == ClipType.Text) Add(menu, "Paste as plain text", () => _ = Paste(clip, true));
                Add(menu, "Copy", () => _ = Copy(clip));
                Add(menu, clip.IsPinned ? "Unpin" : "Pin", () => Change(clip with { IsPinned = !clip.IsPinned }));
                var boards = new MenuItem { Header = "Pinboard" };
                foreach (var each in history.Library.Boards)
                    Add(boards, each.Name, () => Change(clip with { BoardId = clip.BoardId == each.Id ? null : each.Id }))
                        .IsChecked = clip.BoardId == each.Id;
                // NameBoard only adds the board to the library; Change's Save writes it together
                // with the clip that now sits on it.
                Add(boards, "New pinboard…", () => { if (NameBoard(null) is { } made) Change(clip with { BoardId = made.Id }); });
                if (clip.BoardId is not null) Add(boards, "Take off the pinboard", () => Change(clip with { BoardId = null }));
                menu.Items.Add(boards);
                // AI Actions appear only when AIInput.From returns an input for the clip, and
                // every action in the submenu shares that one input.
                if (AIInput.From(clip) is { } input)
                {
                    var ai = new MenuItem { Header = "AI Actions" };
                    foreach (var action in AIAction.For(clip.Kind))
                        Add(ai, action.Title, () => _ = RunAI(clip, action, input));
                    menu.Items.Add(ai);
                }
                menu.Items.Add(new Separator());
                // Deletes by id, so the stored item goes even when the menu's clip is an older
                // copy.
                Add(menu, "Delete", () => { history.Library.Items.RemoveAll(i => i.Id == clip.Id); Save(); });
                return true;
            default:
                return false;
        }
    }
}
