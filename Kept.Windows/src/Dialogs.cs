/*
 * Builds small modal WPF dialogs in code. Each method creates a window owned by the caller and
 * wires button handlers that store a captured local result and set DialogResult. It then blocks in
 * ShowDialog and returns that local. The result stays null if the user cancels or closes the
 * window. Snippet edits a name and a text, and Prompt asks for free text or a pick from a list.
 */
using System.Windows;
using System.Windows.Controls;

namespace Kept.Windows;

// Small one-purpose dialogs.
static class Dialogs {
  /// Name, text
  public static (string Name, string Text)? Snippet(Window owner, string heading, string title, string content) {
    (string, string)? result = null;
    var window = new Window { Title = heading, Owner = owner, Width = 540, Height = 520,
      WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false,
      ResizeMode = ResizeMode.CanResize };
    var root = new DockPanel { Margin = new(18) };
    var buttons = new StackPanel { Orientation = Orientation.Horizontal,
      HorizontalAlignment = HorizontalAlignment.Right, Margin = new(0, 12, 0, 0) };
    var cancel = new Button { Content = "Cancel", IsCancel = true, Padding = new(14, 6, 14, 6), Margin = new(4) };
    var save = new Button { Content = "Save snippet", IsDefault = true, Padding = new(14, 6, 14, 6), Margin = new(4) };
    buttons.Children.Add(cancel); buttons.Children.Add(save);
    DockPanel.SetDock(buttons, Dock.Bottom);
    root.Children.Add(buttons);
    var name = new TextBox { Text = title, Padding = new(8), Margin = new(0, 0, 0, 12) };
    var header = new StackPanel();
    DockPanel.SetDock(header, Dock.Top);
    header.Children.Add(new TextBlock { Text = "Name", Margin = new(0, 0, 0, 4) });
    header.Children.Add(name);
    header.Children.Add(new TextBlock { Text = "Text to paste", Margin = new(0, 0, 0, 4) });
    root.Children.Add(header);
    var help = new TextBlock { Text = "Placeholders are filled in when you paste:\n" +
      "{date}  {time}  {clipboard}  {uuid}\n{input:Name} asks you for a value · " +
      "{choice:Type=A|B} lets you pick one", TextWrapping = TextWrapping.Wrap, FontSize = 12,
      Opacity = 0.7, Margin = new(0, 8, 0, 0) };
    // Both this and the buttons dock at the bottom, and the buttons were added first, so the help
    // text sits just above them.
    DockPanel.SetDock(help, Dock.Bottom);
    root.Children.Add(help);
    var text = new TextBox { Text = content, AcceptsReturn = true,
      TextWrapping = TextWrapping.Wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new(8) };
    // This is added last, so as the DockPanel's last child it fills the space between the header
    // and the bottom-docked parts.
    root.Children.Add(text);
    save.Click += (_, _) => {
      // Empty or whitespace-only text keeps the dialog open and moves focus to the text box.
      if (string.IsNullOrWhiteSpace(text.Text)) { text.Focus(); return; }
      var chosen = name.Text.Trim();
      // A blank name falls back to the trimmed text with its line breaks turned into spaces, cut
      // to 40 characters. For example, "Hi\nthere" becomes "Hi there", and Math.Min keeps shorter
      // texts whole.
      if (chosen.Length == 0) {
        var first = text.Text.Trim().ReplaceLineEndings(" ");
        chosen = first[..Math.Min(40, first.Length)];
      }
      // Setting DialogResult closes the window and lets ShowDialog return.
      result = (chosen, text.Text); window.DialogResult = true;
    };
    cancel.Click += (_, _) => window.DialogResult = false;
    window.Content = root;
    // An empty title means a new snippet, so focus starts on the name; otherwise it starts on the
    // text.
    window.Loaded += (_, _) => (title.Length == 0 ? name : text).Focus();
    window.ShowDialog();
    return result;
  }

  /// Free text or, when <paramref name="choices"/> is non-null, a selection from it.
  public static string? Prompt(Window owner, string title, string label,
      string value = "", bool multiline = false, string[]? choices = null) {
    string? result = null;
    var window = new Window { Title = title, Owner = owner, Width = 520,
      Height = multiline ? 400 : 200, WindowStartupLocation = WindowStartupLocation.CenterOwner,
      ShowInTaskbar = false, ResizeMode = ResizeMode.CanResize };
    var root = new DockPanel { Margin = new(18) };
    var text = new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 10) };
    DockPanel.SetDock(text, Dock.Top);
    root.Children.Add(text);
    var input = new TextBox { Text = value, AcceptsReturn = multiline,
      TextWrapping = TextWrapping.Wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new(8) };
    // This combo box is always created but is shown only when choices is non-null. Index 0
    // preselects the first choice.
    var choice = new ComboBox { ItemsSource = choices, SelectedIndex = 0, Padding = new(6) };
    var buttons = new StackPanel { Orientation = Orientation.Horizontal,
      HorizontalAlignment = HorizontalAlignment.Right, Margin = new(0, 12, 0, 0) };
    var cancel = new Button { Content = "Cancel", IsCancel = true, Padding = new(14, 6, 14, 6), Margin = new(4) };
    // OK is the default button only for single-line input, so Enter in a multiline box adds a line
    // break.
    var ok = new Button { Content = "OK", IsDefault = !multiline, Padding = new(14, 6, 14, 6), Margin = new(4) };
    ok.Click += (_, _) => {
      // In choice mode the result is the selected item, or null when nothing is selected.
      result = choices == null ? input.Text : choice.SelectedItem as string;
      window.DialogResult = true;
    };
    cancel.Click += (_, _) => window.DialogResult = false;
    buttons.Children.Add(cancel); buttons.Children.Add(ok);
    DockPanel.SetDock(buttons, Dock.Bottom);
    root.Children.Add(buttons);
    // Only one input control is added, and it fills the rest of the panel as the last child.
    root.Children.Add(choices == null ? input : choice);
    window.Content = root;
    // SelectAll makes typing replace the prefilled value instead of appending to it.
    window.Loaded += (_, _) => { if (choices == null) { input.Focus(); input.SelectAll(); } else choice.Focus(); };
    window.ShowDialog();
    return result;
  }
}
