/*
 * Keeps a small topmost window centred at the bottom of the work area. At rest it shows a thin
 * pill; while something is dragged over it, it grows into a panel with one row per paired device.
 * Drag events find the row under the pointer, and a drop is sorted into files, an image or text,
 * then sent through the device link. Say shows the result, forwards it to notify and starts a
 * timer that collapses the pad. The shared fields expanded, sending and hovered decide when
 * Rebuild, Place and Collapse act, and Place resizes the window after every change of state or
 * status.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Kept.Core;
using Kept.Windows.Devices;
using Kept.Windows.Platform;
using Microsoft.Win32;

namespace Kept.Windows;

/// <summary>A floating dock that sends dropped text, files or images to a paired device.</summary>
sealed class DropPad : Window
{
    /// <summary>
    /// The collapsed window is TabWidth by TabHeight and holds the 6-pixel pill at its bottom.
    /// TabHeight is also used as the corner radius of the expanded tile.
    /// </summary>
    const double PillWidth = 160, PillHeight = 6, TabWidth = 220, TabHeight = 22;
    const double PadWidth = 170, PadMinHeight = 170, HeaderHeight = 34, RowHeight = 58, Gap = 8;

    readonly DeviceLink link;
    readonly Action toggle;
    readonly Action<string> notify;
    readonly Border pill;
    readonly Border tile;
    readonly StackPanel rows;
    readonly TextBlock status;
    readonly DispatcherTimer leave;
    readonly DispatcherTimer settle;
    bool expanded;
    /// <summary>A send is on its way; don't settle or collapse until it lands.</summary>
    bool sending;
    /// <summary>
    /// The device whose row is highlighted. Rebuild compares each device against it to choose the
    /// colours, and it is cleared on collapse and after every drop.
    /// </summary>
    PairedDevice? hovered;

    public DropPad(DeviceLink link, Action toggle, Action<string> notify)
    {
        this.link = link; this.toggle = toggle; this.notify = notify;

        pill = new Border
        {
            Width = PillWidth, Height = PillHeight, CornerRadius = new(3),
            Background = PanelStyle.Muted, Opacity = 0.75,
            VerticalAlignment = VerticalAlignment.Bottom, Margin = new(0, 0, 0, Gap / 2),
        };

        tile = new Border
        {
            Background = PanelStyle.Surface, BorderBrush = PanelStyle.Line, BorderThickness = new(1),
            CornerRadius = new(TabHeight), Visibility = Visibility.Collapsed,
        };

        rows = new StackPanel();

        // Says where it went, then steps aside.
        status = new TextBlock
        {
            Foreground = PanelStyle.Muted, FontSize = 11, TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center, Margin = new(12, 8, 12, 12),
            Visibility = Visibility.Collapsed,
        };

        // A DragLeave only starts this short delay. A DragEnter or DragOver that arrives within
        // 120 ms stops it, so the pad does not collapse when the pointer briefly leaves it.
        leave = new() { Interval = TimeSpan.FromMilliseconds(120) };
        // Restarted by each Say that settles, so the pad collapses 2.5 s after the last final
        // status message.
        settle = new() { Interval = TimeSpan.FromSeconds(2.5) };

        Title = "Kept drop pad";
        Icon = PanelStyle.AppIcon;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        // An alpha of 1 rather than 0 keeps the whole window hit-testable under
        // AllowsTransparency, so drags and clicks register even over its empty areas.
        Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0));
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        AllowDrop = true;
        Foreground = PanelStyle.Foreground;
        FontFamily = new("Segoe UI");
        UseLayoutRounding = true;

        var body = new DockPanel();
        var header = new TextBlock
        {
            Text = "Send to Phone", FontWeight = FontWeights.SemiBold, FontSize = 13,
            Height = HeaderHeight, Padding = new(0, 10, 0, 0), TextAlignment = TextAlignment.Center,
        };
        DockPanel.SetDock(header, Dock.Top); body.Children.Add(header);
        DockPanel.SetDock(status, Dock.Bottom); body.Children.Add(status);
        body.Children.Add(rows);
        tile.Child = body;

        var stack = new Grid();
        stack.Children.Add(pill);
        stack.Children.Add(tile);
        Content = stack;

        AutomationProperties.SetName(this, "Kept drop pad. Drop text here to send it to a paired device; click to open Kept.");

        SourceInitialized += (_, _) =>
        {
            var handle = new WindowInteropHelper(this).Handle;
            // WS_EX_NOACTIVATE keeps the pad from taking focus away from the app being dragged
            // from, and WS_EX_TOOLWINDOW keeps it out of the task switcher.
            Native.SetWindowLongPtr(handle, Native.GWL_EXSTYLE,
                Native.GetWindowLongPtr(handle, Native.GWL_EXSTYLE) | Native.WS_EX_NOACTIVATE | Native.WS_EX_TOOLWINDOW);
        };

        // Unobtrusive at rest; the idle cursor shouldn't read as a target.
        MouseEnter += (_, _) => { if (!expanded) pill.Opacity = 1; };
        MouseLeave += (_, _) => { if (!expanded) pill.Opacity = 0.75; };
        // A click opens Kept only while the pad is collapsed. In the expanded panel a click does
        // nothing.
        MouseLeftButtonUp += (_, _) => { if (!expanded) toggle(); };

        // Drops go to the tile under the pointer.
        DragEnter += (_, e) => { leave.Stop(); Expand(); Over(e); };
        DragOver += (_, e) => { leave.Stop(); Over(e); };
        DragLeave += (_, _) => leave.Start();
        Drop += (_, e) => { leave.Stop(); Dropped(e); };

        // The pad stays expanded while a send is running or while the cursor is still over the
        // window.
        leave.Tick += (_, _) => { leave.Stop(); if (!sending && !CursorInside()) Collapse(); };
        settle.Tick += (_, _) => { settle.Stop(); if (!sending) Collapse(); };
        // The link events are marshalled onto the UI thread. Rows are only rebuilt while expanded,
        // because Expand rebuilds them anyway.
        link.PairingsChanged += () => Dispatcher.BeginInvoke(() => { if (expanded) Rebuild(); });
        link.Changed += () => Dispatcher.BeginInvoke(() => { if (expanded) Rebuild(); });

        // The work area can move when displays change, so the pad is repositioned.
        SystemEvents.DisplaySettingsChanged += (_, _) => Dispatcher.BeginInvoke(Place);
        Closed += (_, _) => { leave.Stop(); settle.Stop(); };

        Place();
    }

    void Expand()
    {
        // Repeated DragEnter events do not replay the animation or reset the rows.
        if (expanded) return;
        expanded = true;
        settle.Stop();
        status.Visibility = Visibility.Collapsed;
        pill.Visibility = Visibility.Collapsed;
        tile.Visibility = Visibility.Visible;
        // Rebuild runs before Place so the measured tile height includes the current rows.
        Rebuild();
        Place();
        var appear = new DoubleAnimation(0.6, 1, TimeSpan.FromMilliseconds(180))
        { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
        // The origin sits at the bottom centre, so the tile grows upward from the pill, scaling
        // from 0.6 to 1 over 180 ms.
        tile.RenderTransformOrigin = new System.Windows.Point(0.5, 1);
        tile.RenderTransform = new ScaleTransform();
        tile.RenderTransform.BeginAnimation(ScaleTransform.ScaleXProperty, appear);
        tile.RenderTransform.BeginAnimation(ScaleTransform.ScaleYProperty, appear);
    }

    void Collapse()
    {
        if (!expanded) return;
        expanded = false; hovered = null;
        tile.Visibility = Visibility.Collapsed;
        pill.Visibility = Visibility.Visible; pill.Opacity = 0.75;
        Place();
    }

    void Rebuild()
    {
        // Every row is recreated. Each row's Tag holds its device, which DeviceAt reads back. The
        // empty-list hint is a TextBlock, not a Border, so it is never a drop target.
        rows.Children.Clear();
        foreach (var device in link.Devices)
        {
            var online = link.IsConnected(device.Id);
            var row = new Border
            {
                Height = RowHeight, Margin = new(8, 0, 8, 4), CornerRadius = new(12),
                Tag = device, Background = device == hovered ? PanelStyle.AccentFill : PanelStyle.Tile,
            };
            var stack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new(12, 0, 10, 0) };
            stack.Children.Add(new Ellipse
            {
                Width = 8, Height = 8, Margin = new(0, 0, 8, 0),
                Fill = online ? new SolidColorBrush(Color.FromRgb(0x30, 0xd1, 0x58)) : PanelStyle.Muted,
            });
            var text = new StackPanel();
            text.Children.Add(new TextBlock
            {
                Text = device.Name, FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 110,
                Foreground = device == hovered ? PanelStyle.Ink : PanelStyle.Foreground,
            });
            text.Children.Add(new TextBlock
            {
                Text = online ? "Connected" : "Not connected", FontSize = 11,
                Foreground = device == hovered ? PanelStyle.Ink : PanelStyle.Muted,
            });
            stack.Children.Add(text);
            row.Child = stack;
            rows.Children.Add(row);
        }
        if (link.Devices.Count == 0)
            rows.Children.Add(new TextBlock
            {
                Text = "Pair a phone in Devices to send to it.", Foreground = PanelStyle.Muted, FontSize = 12,
                TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Margin = new(14, 20, 14, 0),
            });
    }

    void Over(DragEventArgs e)
    {
        var target = DeviceAt(e);
        // Rows are rebuilt only when the target changes, not on every DragOver.
        if (target != hovered) { hovered = target; Rebuild(); }
        // Copy is offered only when there is a target device and the data holds text, files or an
        // image. Otherwise the cursor shows that no drop is possible.
        e.Effects = target != null && (e.Data.GetDataPresent(System.Windows.DataFormats.UnicodeText) || HasFiles(e.Data)) ? System.Windows.DragDropEffects.Copy : System.Windows.DragDropEffects.None;
        e.Handled = true;
    }

    PairedDevice? DeviceAt(DragEventArgs e)
    {
        foreach (var row in rows.Children.OfType<Border>())
        {
            var p = e.GetPosition(row);
            // The pointer is tested against each row's own bounds. A point over the header, the
            // gaps or the status text matches no row.
            if (p.X >= 0 && p.Y >= 0 && p.X <= row.ActualWidth && p.Y <= row.ActualHeight)
                return row.Tag as PairedDevice;
        }
        // With one phone there's nothing to pick between — the whole pad is the target.
        return link.Devices.Count == 1 ? link.Devices[0] : null;
    }

    /// <summary>Files, or an image as a PNG stream or a bitmap.</summary>
    static bool HasFiles(IDataObject data)
        => data.GetDataPresent(System.Windows.DataFormats.FileDrop) || data.GetDataPresent("PNG") || data.GetDataPresent(System.Windows.DataFormats.Bitmap);

    async void Dropped(DragEventArgs e)
    {
        e.Handled = true;
        var device = DeviceAt(e);
        // Files take priority over an image, and an image over text. Each later kind is read only
        // when the earlier ones are absent.
        var files = e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop) ? e.Data.GetData(System.Windows.DataFormats.FileDrop) as string[] ?? [] : [];
        // The temp image is written only when a device is known, so a refused drop leaves no file
        // behind. If saving fails, image is null and the drop falls through to text.
        var image = files.Length == 0 && device != null ? SaveImage(e.Data) : null;
        var text = files.Length == 0 && image == null && e.Data.GetDataPresent(System.Windows.DataFormats.UnicodeText)
            ? e.Data.GetData(System.Windows.DataFormats.UnicodeText) as string : null;

        try
        {
            // Returning inside the try still runs the finally block, which clears the highlight.
            if (device == null) { Say(link.Devices.Count == 0 ? "Pair a phone in Devices first." : "Drop onto a device."); return; }

            if (files.Length > 0) { await SendFiles(device, files); return; }
            if (image != null) { await SendFile(device, image, "Image.png", "image/png"); return; }
            if (text == null) { Say("Drop text, files or images to send them to a device."); return; }

            if (SensitiveData.Detect(text) != null) { Say("Detected sensitive text isn't sent to devices."); return; }
            if (!LinkSession.CanSend(text)) { Say("This text can't be sent."); return; }

            sending = true;
            // false keeps this in-progress message from starting the settle timer. The reply shown
            // by the next Say starts it.
            Say($"Sending to {device.Name}…", false);
            Say(await link.Send(device, text));
        }
        catch (OperationCanceledException) { Say($"Couldn't reach {device?.Name ?? "the device"} in time."); }
        catch (Exception ex) { Say(ex.Message); }
        finally
        {
            // SendFile also sets sending, so it is cleared here for every kind of drop. The timer
            // started by the last Say then collapses the pad.
            sending = false; hovered = null;
            if (expanded) Rebuild();
            // The temp PNG is deleted even if the send failed. An IOException during the delete is
            // ignored.
            if (image != null)
                try { File.Delete(image); } catch (IOException) { }
        }
    }

    async Task SendFiles(PairedDevice device, string[] paths)
    {
        // Folders fail File.Exists and are dropped from the list, so a drop of folders alone sends
        // nothing.
        var files = paths.Where(File.Exists).ToArray();
        if (files.Length == 0) { Say("Folders can't be sent. Drop files instead."); return; }

        string? last = null;
        // Files are sent one at a time. With 3 files the second shows " (2 of 3)" in its progress
        // text.
        for (var i = 0; i < files.Length; i++)
            last = await SendFile(device, files[i], null, null, files.Length > 1 ? $" ({i + 1} of {files.Length})" : "");
        // Several files end with a summary in place of the last reply. A single file re-shows its
        // reply, which restarts the settle timer.
        if (files.Length > 1)
            Say($"Sent {files.Length} files to {device.Name}");
        else if (last != null)
            Say(last);
    }

    async Task<string> SendFile(PairedDevice device, string path, string? name, string? mime, string count = "")
    {
        // Set here as well, so the pad does not collapse during a file transfer.
        sending = true;
        var shown = name ?? System.IO.Path.GetFileName(path);
        // -5 / 5 is -1, a band no real value is in, so the first call (0%) shows.
        var percent = -5;
        void Progress(double fraction)
        {
            var p = (int)(fraction * 100);
            // Progress is shown only when it enters a new 5% band, or at 100%. For example, 0
            // shows; 0.03 gives 3, and 3/5 = 0 matches the band of 0, so it is skipped; 0.07 gives
            // 7, band 1, so it shows.
            if (p / 5 == percent / 5 && p != 100) return;
            percent = p;
            Say($"Sending {shown}{count} to {device.Name}… {p}%", false);
        }

        Progress(0);
        // The Progress<double> is created on the UI thread, so its callbacks reach Say on that
        // thread.
        var reply = await link.SendFile(device, path, name, mime, new Progress<double>(Progress));
        Say(reply);
        return reply;
    }

    /// <summary>Writes a dropped image to a temp PNG, whatever shape it arrived in.</summary>
    static string? SaveImage(IDataObject data)
    {
        try
        {
            // A fresh GUID in the name keeps concurrent drops from overwriting each other's files.
            var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"kept-drop-{Guid.NewGuid():N}.png");
            // PNG is the source's own encoding, so the file keeps any transparency.
            if (data.GetDataPresent("PNG") && data.GetData("PNG") is MemoryStream png)
            {
                File.WriteAllBytes(path, png.ToArray());
                return path;
            }
            // The bitmap fallback is re-encoded as a single-frame PNG.
            if (data.GetDataPresent(System.Windows.DataFormats.Bitmap) && data.GetData(System.Windows.DataFormats.Bitmap) is BitmapSource bitmap)
            {
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                using var file = File.Create(path);
                encoder.Save(file);
                return path;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or COMException or NotSupportedException) { }
        // Reached when neither format is present or when writing failed with one of the exceptions
        // caught above.
        return null;
    }

    void Say(string message, bool settleLater = true)
    {
        status.Text = message;
        status.Visibility = Visibility.Visible;
        // Every message, including progress updates, is also passed to notify.
        notify(message);
        // The status text changes the tile's height, so the window is resized and moved.
        Place();
        if (settleLater) { settle.Stop(); settle.Start(); }
    }

    bool CursorInside()
    {
        Native.GetCursorPos(out var p);
        // Without a composition target (for example, once the window has closed) the cursor counts
        // as outside, so the pad can collapse.
        if (PresentationSource.FromVisual(this)?.CompositionTarget == null) return false;
        // GetCursorPos gives screen coordinates. PointFromScreen converts them into the window's
        // own units for comparison with ActualWidth and ActualHeight.
        var local = PointFromScreen(new System.Windows.Point(p.X, p.Y));
        return local.X >= 0 && local.Y >= 0 && local.X <= ActualWidth && local.Y <= ActualHeight;
    }

    void Place()
    {
        var work = SystemParameters.WorkArea;
        if (expanded)
        {
            Width = PadWidth;
            tile.Measure(new System.Windows.Size(PadWidth, double.PositiveInfinity));
            // The expanded height is at least 170 and grows with the rows and status text. It sits
            // Gap above the bottom of the work area.
            Height = Math.Max(PadMinHeight, tile.DesiredSize.Height);
            Top = work.Bottom - Height - Gap;
        }
        else
        {
            Width = TabWidth; Height = TabHeight;
            Top = work.Bottom - Height;
        }
        // Both states are centred horizontally. On a work area starting at 0 and 1920 wide, the
        // expanded pad's Left is (1920 − 170) / 2 = 875.
        Left = work.Left + (work.Width - Width) / 2;
    }
}
