/*
 * Builds the settings dialog in code as a scrolling stack whose controls are filled from the
 * library's current settings. The Save button copies that settings record with the form's values
 * and hands it to `History`. It then drops items from ignored apps, re-checks sensitivity, prunes,
 * and persists through the `save` callback. Export, import and clear act on the same `History`.
 * Any listed I/O, JSON or argument error from a button is shown in the status line rather than
 * thrown.
 */
using Kept.Core;
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using Kept.Windows.Devices;
namespace Kept.Windows;

/// <summary>Native lifecycle, privacy, and backup settings for the Windows preview.</summary>
sealed class SettingsWindow : System.Windows.Window
{
    /// <summary>
    /// `save` persists the library and returns false on failure; every mutating button calls it
    /// last, so a false result leaves the change in memory only.
    /// </summary>
    public SettingsWindow(System.Windows.Window? owner, History history, Func<bool> save)
    {
        Title = "Kept — Settings";
        // Without this the window is the WPF logo in the title bar and the task
        // switcher, for the whole Settings experience.
        Icon = PanelStyle.AppIcon;
        Owner = owner;
        Width = 590; Height = 650;
        WindowStartupLocation = owner == null
            ? System.Windows.WindowStartupLocation.CenterScreen
            : System.Windows.WindowStartupLocation.CenterOwner;
        // Owned windows normally stay off the taskbar; a standalone window (when the
        // settings are opened with no main window) must stay reachable.
        ShowInTaskbar = owner == null;
        var root = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(24) };
        var scroll = new System.Windows.Controls.ScrollViewer
        {
            Content = root,
            VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto
        };
        Content = scroll;
        root.Children.Add(new AccountPanel(AccountStore.Shared));
        root.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "History & privacy",
            FontSize = 22,
            FontWeight = System.Windows.FontWeights.SemiBold,
            Margin = new System.Windows.Thickness(0, 0, 0, 18)
        });
        // This is a snapshot taken when the window opens, and Save builds on it with `with`, so
        // fields not on this form keep their values from that moment.
        var settings = history.Library.Settings;
        // `Combo` appends its label and box to `root` immediately, so the order of these calls
        // sets the on-screen order.
        var limit = Combo("Keep up to (unpinned items)", new[] { 25, 50, 100, 200 }, settings.HistoryLimit);
        var days = Combo("Delete after days (0 = never)", new[] { 0, 1, 7, 30, 90 }, settings.RetentionDays);
        var sensitive = new System.Windows.Controls.CheckBox
        {
            Content = "Detect sensitive text · never save it to disk",
            IsChecked = settings.DetectSensitive,
            Margin = new System.Windows.Thickness(0, 16, 0, 0)
        };
        root.Children.Add(sensitive);
        var minutes = Combo("Delete sensitive items after minutes", Enumerable.Range(1, 60).ToArray(), settings.SensitiveMinutes);
        root.Children.Add(new System.Windows.Controls.TextBlock { Text = "Ignored apps · process names, one per line (for example: 1Password)", TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 14, 0, 6) });
        // Save splits on `\r` and `\n`, dropping blank and whitespace-only lines and trimming
        // entries: "  Foo \r\n\r\nBar" becomes ["Foo", "Bar"].
        var ignored = new System.Windows.Controls.TextBox { Text = string.Join(Environment.NewLine, settings.IgnoredApps), AcceptsReturn = true, Height = 70, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto };
        root.Children.Add(ignored);
        var status = new System.Windows.Controls.TextBlock { TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 12, 0, 12) };
        // Button factory: only the listed exception types are reported in `status`; others go on
        // to the app's dispatcher handler.
        System.Windows.Controls.Button Action(string title, Action action)
        {
            var button = new System.Windows.Controls.Button { Content = title, Padding = new System.Windows.Thickness(10, 7, 10, 7), Margin = new System.Windows.Thickness(0, 5, 0, 0), HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left };
            button.Click += (_, _) => { try { action(); } catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or ArgumentException) { status.Text = error.Message; } };
            return button;
        }
        root.Children.Add(Action("Save settings", () =>
        {
            history.SetSettings(settings with
            {
                HistoryLimit = (int)limit.SelectedItem,
                RetentionDays = (int)days.SelectedItem,
                DetectSensitive = sensitive.IsChecked == true,
                SensitiveMinutes = (int)minutes.SelectedItem,
                IgnoredApps = ignored.Text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            });
            // Existing items whose source app matches the new list, ignoring case, are deleted;
            // items with no source app are compared as the empty string.
            history.Library.Items.RemoveAll(i => history.Library.Settings.IgnoredApps.Contains(i.SourceApp ?? "", StringComparer.OrdinalIgnoreCase));
            // Runs only when detection is on, so turning it off keeps existing flags; the loop
            // walks a copy because `Update` changes `Items`, and items with null text keep their
            // flag.
            if (sensitive.IsChecked == true)
                foreach (var sample in history.Library.Items.ToArray())
                    history.Update(sample with
                    {
                        Sensitive = sample.Text is null ? sample.Sensitive : SensitiveData.Detect(sample.Text)
                    });
            // Pruning after the new settings makes the new history limit and retention apply at
            // once.
            history.Prune(DateTimeOffset.UtcNow);
            status.Text = save() ? "Settings saved" : "Couldn't save settings. Check the history panel for details.";
        }));
        root.Children.Add(Action("Export Windows backup…", () =>
        {
            var dialog = new SaveFileDialog { Filter = "Kept Windows backup|*.kept-windows.json", FileName = $"Kept {DateTime.Now:yyyy-MM-dd}.kept-windows.json" };
            if (dialog.ShowDialog(this) == true)
            {
                LibraryStore.Export(dialog.FileName, history.Library);
                status.Text = "Exported. This backup is not encrypted; keep it private.";
            }
        }));
        root.Children.Add(Action("Import Windows backup…", () =>
        {
            var dialog = new OpenFileDialog { Filter = "Kept Windows backup|*.kept-windows.json" };
            if (dialog.ShowDialog(this) != true) return;
            // Import and prune happen before saving, so a failed save still leaves the imported
            // entries in memory.
            history.Import(LibraryStore.ReadBackup(dialog.FileName), DateTimeOffset.UtcNow);
            history.Prune(DateTimeOffset.UtcNow);
            status.Text = save() ? "Imported missing entries. Current settings were kept." : "Import is in memory; saving failed.";
        }));
        root.Children.Add(Action("Clear unpinned history…", () =>
        {
            if (System.Windows.MessageBox.Show(this, "Delete all unpinned items outside pinboards?", "Kept",
                System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.Yes) return;
            // Pinned items and items on a pinboard (non-null `BoardId`) are kept.
            history.Library.Items.RemoveAll(i => !i.IsPinned && i.BoardId == null);
            status.Text = save() ? "History cleared" : "History is cleared in memory; saving failed.";
        }));
        root.Children.Add(status);
        root.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "Ctrl+Alt+V opens Kept. Close the panel to keep listening; Quit from the tray to stop.\n\nThis preview stores ordinary history locally without application-level encryption. Sensitive detection is best effort. For on-device AI, right-click a text card and choose AI Actions.",
            TextWrapping = System.Windows.TextWrapping.Wrap,
            Foreground = System.Windows.Media.Brushes.DimGray
        });

        // Labelled dropdown for a numeric preference.
        System.Windows.Controls.ComboBox Combo(string label, int[] values, int selected)
        {
            root.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = label, Margin = new System.Windows.Thickness(0, 8, 0, 5)
            });
            var box = new System.Windows.Controls.ComboBox
            {
                ItemsSource = values, SelectedItem = selected, Padding = new System.Windows.Thickness(6)
            };
            root.Children.Add(box);
            return box;
        }
    }
}
