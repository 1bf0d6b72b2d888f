/*
 * Holds the frozen brushes, the button factory and the embedded icon that every window shares.
 * Solid freezes each brush as it is built, so one instance serves all windows and threads. AppIcon
 * is loaded once, when the class is first used, from the first embedded resource whose name ends
 * in .ico, and stays null when there is none.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Kept.Windows;

/// <summary>The one quiet light look that every window shares.</summary>
static class PanelStyle
{
    public static readonly SolidColorBrush Surface = Solid(0xF7, 0xF7, 0xF8);
    public static readonly SolidColorBrush Foreground = Solid(0x1C, 0x1C, 0x1E);
    public static readonly SolidColorBrush Muted = Solid(0x6E, 0x6E, 0x73);
    public static readonly SolidColorBrush Line = Solid(0xDE, 0xDE, 0xE3);
    public static readonly SolidColorBrush Tile = Solid(0xEE, 0xEE, 0xF1);
    public static readonly SolidColorBrush Card = Solid(0xFF, 0xFF, 0xFF);
    public static readonly SolidColorBrush Accent = Solid(0x1F, 0x6F, 0xEB);
    public static readonly SolidColorBrush AccentFill = Solid(0x1F, 0x6F, 0xEB);
    public static readonly SolidColorBrush AccentSoft = Solid(0xE5, 0xEF, 0xFD);
    public static readonly SolidColorBrush Danger = Solid(0xC4, 0x2B, 0x1C);
    /// <summary>Text on AccentFill.</summary>
    public static readonly SolidColorBrush Ink = Solid(0xFF, 0xFF, 0xFF);

    /// <summary>The app icon, or null when the build embeds none.</summary>
    public static ImageSource? AppIcon { get; } = LoadIcon();

    /// <summary>
    /// Emphasized buttons use AccentFill with Ink text and an AccentFill border; others use Card
    /// with the default foreground and a Line border. Every button gets an 8-unit right margin, so
    /// rows of them space themselves.
    /// </summary>
    public static Button Button(string title, Action onClick, bool emphasized = false, string? accessibleName = null)
    {
        var button = new Button
        {
            Content = title,
            Padding = new Thickness(14, 6, 14, 6),
            Margin = new Thickness(0, 0, 8, 0),
            Background = emphasized ? AccentFill : Card,
            Foreground = emphasized ? Ink : Foreground,
            BorderBrush = emphasized ? AccentFill : Line,
            BorderThickness = new Thickness(1),
            Cursor = Cursors.Hand,
        };
        button.Click += (_, _) => onClick();
        // An automation name is set only when given, as the board actions do to add the board's
        // name.
        if (accessibleName != null) AutomationProperties.SetName(button, accessibleName);
        return button;
    }

    /// <summary>The embedded .ico, or null when there is none; the caller disposes it.</summary>
    public static Stream? IconStream()
    {
        var assembly = typeof(PanelStyle).Assembly;
        // Takes the first resource whose name ends in .ico, ignoring case.
        var name = assembly.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith(".ico", StringComparison.OrdinalIgnoreCase));
        return name == null ? null : assembly.GetManifestResourceStream(name);
    }

    static ImageSource? LoadIcon()
    {
        using var stream = IconStream();
        if (stream == null) return null;
        // OnLoad decodes now, so the stream can close; frozen, the icon is usable from any thread.
        var icon = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        icon.Freeze();
        return icon;
    }

    static SolidColorBrush Solid(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        // Freezing makes the brush immutable, so it can be shared between windows and threads.
        brush.Freeze();
        return brush;
    }
}
