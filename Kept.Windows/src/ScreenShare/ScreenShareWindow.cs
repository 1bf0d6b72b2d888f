/*
 * Shows a live view of a ScreenStream in a window with a Stop sharing button. Stream callbacks
 * queue encoded units under the gate lock, and a long-running Decode task is woken with
 * Monitor.Pulse. Decoded pictures go through Present, which keeps only the newest and schedules at
 * most one Render on the UI thread. A revision counter, raised on size changes and queue overflow,
 * marks older units and pictures stale, and waitingForKey drops units until the next keyframe.
 * Closing the window runs End, which stops the stream and wakes the decoder.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Kept.Core;

namespace Kept.Windows.ScreenShare;

internal sealed partial class ScreenShareWindow : Window
{
    private readonly ScreenStream stream;
    private readonly object gate = new();
    /// <summary>
    /// Shared with the Decode task; every access happens while holding gate.
    /// </summary>
    private readonly Queue<AccessUnit> pending = new();
    private readonly Image image = new() { Stretch = Stretch.Uniform };

    // Reachable without exiting fullscreen.
    private readonly Button stop = new()
    {
        Content = "Stop sharing",
        Padding = new Thickness(14, 6, 14, 6),
        Margin = new Thickness(8),
    };

    /// <summary>
    /// Stamped on each unit and picture; any item whose stamp no longer matches is discarded.
    /// </summary>
    private int revision;
    private int width;
    private int height;
    private bool closed;
    private bool presenting;
    /// <summary>
    /// Starts true, so the view stays empty until the first keyframe arrives.
    /// </summary>
    private bool waitingForKey = true;
    private Picture? latest;
    private WriteableBitmap? bitmap;

    internal static void Attach(Dispatcher dispatcher, ScreenStream stream)
    {
        // A dispatcher that is shutting down cannot show a window, so the stream is stopped
        // instead.
        if (dispatcher.HasShutdownStarted) { stream.Stop(); return; }
        dispatcher.Invoke(() => { if (!stream.IsStopped) new ScreenShareWindow(stream).Show(); });
    }

    private ScreenShareWindow(ScreenStream stream)
    {
        this.stream = stream;
        Title = $"{stream.Name} screen";
        Background = Brushes.Black;
        Foreground = Brushes.White;
        MinWidth = 230;
        MinHeight = 220;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        DockPanel.SetDock(stop, Dock.Bottom);
        var panel = new DockPanel();
        panel.Children.Add(stop);
        panel.Children.Add(image);
        Content = panel;

        stop.Click += (_, _) => Close();
        PreviewKeyDown += OnKeyDown;
        // End runs on every close path: the button, the title bar, stream end and decoder errors.
        Closed += (_, _) => End();

        width = stream.Width;
        height = stream.Height;
        FitWindow(width, height);
        stream.SizeChanged += OnSizeChanged;
        stream.FrameReady += OnFrame;
        stream.Ended += OnEnded;
        // Covers a stream that stopped before the Ended handler was attached.
        if (stream.IsStopped) OnEnded();

        // LongRunning gives the decode loop its own thread instead of tying up a pool thread.
        _ = Task.Factory.StartNew(Decode, System.Threading.CancellationToken.None,
            TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }

    private void OnSizeChanged(int nextWidth, int nextHeight)
    {
        lock (gate)
        {
            revision++;
            width = nextWidth;
            height = nextHeight;
            // Queued units were encoded at the old size, so they are dropped and decoding restarts
            // at a keyframe.
            pending.Clear();
            latest = null;
            waitingForKey = true;
        }
        _ = Dispatcher.BeginInvoke(() =>
        {
            image.Source = null;
            bitmap = null;
            // The window is not resized while maximized, which includes fullscreen.
            if (WindowState == WindowState.Normal) FitWindow(nextWidth, nextHeight);
        });
    }

    private void OnFrame(byte[] data, bool keyframe, ulong pts)
    {
        bool request = false;
        lock (gate)
        {
            if (closed) return;
            // With three units waiting, a fourth delta frame clears the queue, is dropped itself
            // and asks for a keyframe; a fourth keyframe clears the queue but is enqueued with no
            // request.
            if (pending.Count >= 3) { pending.Clear(); revision++; waitingForKey = true; request = !keyframe; }
            if (!waitingForKey || keyframe)
            {
                waitingForKey = false;
                pending.Enqueue(new(data, pts, width, height, revision));
                System.Threading.Monitor.Pulse(gate);
            }
        }
        // Requested after the lock is released, so the stream call does not run while gate is
        // held.
        if (request) stream.RequestKeyframe();
    }

    private void Present(Picture picture)
    {
        lock (gate)
        {
            if (closed || picture.Revision != revision) return;
            latest = picture;
            // A Render is already scheduled; it will pick up this newer picture, so older ones are
            // skipped.
            if (presenting) return;
            presenting = true;
        }
        _ = Dispatcher.BeginInvoke(Render, DispatcherPriority.Render);
    }

    private void Render()
    {
        Picture? picture;
        lock (gate)
        {
            picture = latest;
            latest = null;
            presenting = false;
            if (closed || picture?.Revision != revision) return;
        }
        if (picture is null) return;
        // The bitmap is rebuilt only when the picture size changes; otherwise the pixels are
        // overwritten in place.
        if (bitmap?.PixelWidth != picture.Width || bitmap.PixelHeight != picture.Height)
        {
            bitmap = new WriteableBitmap(picture.Width, picture.Height, 96, 96, PixelFormats.Bgra32, null);
            image.Source = bitmap;
        }
        // Stride is four bytes per Bgra32 pixel, so 7680 for a 1920-pixel row.
        bitmap.WritePixels(new System.Windows.Int32Rect(0, 0, picture.Width, picture.Height),
                           picture.Data, picture.Width * 4, 0);
    }

    private void FitWindow(int screenWidth, int screenHeight)
    {
        var work = SystemParameters.WorkArea;
        // Fits the shared screen into 75% of the work area: 2560 x 1440 in a 1920 x 1040 area
        // gives scale 780/1440 ≈ 0.542, so about 1403 x 852 after the 16 and 72 pixel additions.
        double scale = Math.Min(work.Width * 0.75 / screenWidth, work.Height * 0.75 / screenHeight);
        Width = Math.Max(MinWidth, screenWidth * scale + 16);
        Height = Math.Max(MinHeight, screenHeight * scale + 72);
    }

    private void OnKeyDown(object sender, KeyEventArgs args)
    {
        // F11 switches in both directions; Escape only leaves fullscreen.
        if ((args.Key == Key.Escape && WindowStyle == WindowStyle.None)
            || args.Key == Key.F11)
        {
            bool fullscreen = WindowStyle != WindowStyle.None;
            // Restoring first makes the maximize run again under the new border style.
            WindowState = WindowState.Normal;
            WindowStyle = fullscreen ? WindowStyle.None : WindowStyle.SingleBorderWindow;
            WindowState = fullscreen ? WindowState.Maximized : WindowState.Normal;
            args.Handled = true;
        }
    }

    /// <summary>
    /// Ended may arrive off the UI thread, so closing is marshalled to the dispatcher.
    /// </summary>
    private void OnEnded() => Dispatcher.BeginInvoke(() =>
    {
        if (!closed) Close();
    });

    private void End()
    {
        lock (gate)
        {
            closed = true;
            pending.Clear();
            latest = null;
            // Wakes the Decode task so it sees closed instead of waiting for a unit that will
            // never arrive.
            System.Threading.Monitor.Pulse(gate);
        }
        stream.SizeChanged -= OnSizeChanged;
        stream.FrameReady -= OnFrame;
        stream.Ended -= OnEnded;
        stream.Stop();
    }

    private void ShowDecoderError()
    {
        if (closed) return;
        MessageBox.Show(this, "Windows could not start the H.264 decoder.", Title,
            MessageBoxButton.OK, MessageBoxImage.Error);
        // Checked again because the window can be closed while the modal box is open.
        if (!closed) Close();
    }

    /// <summary>
    /// Size and revision are captured when the unit is queued, so a later size change cannot alter
    /// them.
    /// </summary>
    private sealed record AccessUnit(byte[] Data, ulong Pts, int Width, int Height, int Revision);
    private sealed record Picture(byte[] Data, int Width, int Height, int Revision);
}
