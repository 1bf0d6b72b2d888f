/*
 * Runs the desktop app, or the smoke test when started with exactly `--smoke-test`. A per-session
 * named mutex stops a second copy, fault handlers are hooked, and the library is loaded from the
 * local app-data folder. Loading runs before any window exists, and a failure there ends startup.
 * The clipboard bridge, device link, tray menu and drop pad are then wired to one `MainWindow`
 * before `app.Run` blocks. `Report` uses the static `log` and `main` fields, which `Main` fills in
 * as startup proceeds.
 */
using System;
using System.IO;
using System.Threading;
using Kept.Core;
using Kept.Windows.Platform;
using Application = System.Windows.Application;
using Win32Exception = System.ComponentModel.Win32Exception;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using ShutdownMode = System.Windows.ShutdownMode;

namespace Kept.Windows;

/// <summary>Starts a single-instance process and connects native Windows to shared engines.</summary>
static class Program
{
    /// <summary>
    /// Null until `Main` knows the data folder, so faults raised before that are not written to a
    /// file.
    /// </summary>
    private static string? log;
    /// <summary>
    /// Null until the window exists, so `Report` shows no notice for earlier faults.
    /// </summary>
    private static MainWindow? main;

    [STAThread]
    public static void Main(string[] args)
    {
        // The list pattern matches only a single argument; `--smoke-test` plus anything else
        // starts the app normally.
        if (args is ["--smoke-test"])
        {
            Environment.ExitCode = SmokeTest.Run();
            return;
        }

        // The `Local\` prefix scopes the mutex to the current session, and `using` keeps it held
        // until `Main` returns after `app.Run`.
        using var singleInstance = new Mutex(true, @"Local\Kept.Windows.Desktop", out var firstInstance);
        if (!firstInstance)
        {
            MessageBox.Show("Kept is already running. Open it from the system tray or press Ctrl+Alt+V.",
                            "Kept");
            return;
        }

        // Closing or hiding the window does not end `Run`; only `Shutdown` from the tray's Quit
        // item does.
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                "Kept", "library.json");
        log = Path.Combine(Path.GetDirectoryName(path)!, "kept.log");
        app.DispatcherUnhandledException += (_, e) =>
        {
            Report(e.Exception);
            // Marking it handled keeps the dispatcher loop alive after a UI-thread fault.
            e.Handled = true;
        };
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Report(e.Exception);
            e.SetObserved();
        };
        // This handler can only record the fault; if `ExceptionObject` is not an `Exception`,
        // `Report` receives null.
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Report(e.ExceptionObject as Exception);

        var store = new LibraryStore(path);
        Library library;
        // Only the listed exception types are caught; on these `Main` returns before anything else
        // is built.
        try { library = store.Load(); }
        catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException or System.Text.Json.JsonException or ArgumentException)
        {
            MessageBox.Show("Kept couldn't open its library. Your existing file has been preserved.\n\n"
                + error.Message + "\n\n" + path,
                            "Kept", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        try
        {
            // These `using` declarations are disposed in reverse order (tray, devices, bridge)
            // once `app.Run` returns.
            using var bridge = new DesktopBridge();
            var history = new History(library); history.Prune(DateTimeOffset.UtcNow);
            using var devices = new Devices.DeviceLink(Path.GetDirectoryName(path)!);
            var window = new MainWindow(history, store, bridge, devices); main = window;
            devices.Screens.Started += stream => Kept.Windows.ScreenShare.ScreenShareWindow.Attach(window.Dispatcher, stream);
            devices.TextReceived += (text, device, id) => window.Receive(new Clip { Text = text, SourceApp = device, SourceDevice = id.ToString() }, announce: false);
            devices.RemoveReceived = window.RemoveReceived;
            devices.ReassignReceived = window.ReassignReceived;
            devices.FileReceived = clip => window.Receive(clip, announce: true);
            // The device link starts only when a `devices.dat` pairing file exists, and it is
            // queued on the dispatcher after the window has loaded.
            window.Loaded += (_, _) => { if (File.Exists(Path.Combine(Path.GetDirectoryName(path)!, "devices.dat"))) window.Dispatcher.InvokeAsync(devices.Start); };
            app.MainWindow = window;
            using var tray = new System.Windows.Forms.NotifyIcon
            {
                Icon = TrayIcon(),
                Text = "Kept — Ctrl+Alt+V",
                Visible = true,
                ContextMenuStrip = new()
            };
            tray.ContextMenuStrip.Items.Add("Open Kept", null, (_, _) => window.Toggle());
            tray.ContextMenuStrip.Items.Add("Devices", null, (_, _) => window.OpenDevices());
            tray.ContextMenuStrip.Items.Add("Settings", null, (_, _) => window.OpenSettings());
            var pause = new System.Windows.Forms.ToolStripMenuItem("Pause capture") { CheckOnClick = true };
            // `CheckOnClick` flips `Checked` on each click, and this handler pushes the new state
            // to the bridge.
            pause.CheckedChanged += (_, _) =>
            {
                bridge.IsPaused = pause.Checked;
                window.SetNotice(bridge.IsPaused ? "Capture paused" : "Listening for copies");
            };
            tray.ContextMenuStrip.Items.Add(pause);
            tray.ContextMenuStrip.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            tray.ContextMenuStrip.Items.Add("Quit Kept", null, (_, _) => app.Shutdown());
            tray.DoubleClick += (_, _) => window.Toggle();

            bridge.ToggleRequested += window.Toggle;
            bridge.Captured += clip => window.Receive(clip, announce: false);
            bridge.Notice += window.SetNotice;

            // The drop pad is shown only while the main window is hidden.
            var pad = new DropPad(devices, window.Toggle, window.SetNotice);
            window.IsVisibleChanged += (_, _) => { if (window.IsVisible) pad.Hide(); else pad.Show(); };

            PaywallWindow.Start(AccountStore.Gate, AccountStore.Shared, window.OpenSettings);

            window.Present(false);
            if (!bridge.HotkeyRegistered)
                window.SetNotice("Ctrl+Alt+V is already in use. Open Kept from the system tray.");
            // `Exit` runs inside `Shutdown`, before `Run` returns and before the `using`
            // disposals.
            app.Exit += (_, _) =>
            {
                tray.Visible = false;
                AI.LocalModel.Shutdown();
                pad.Close();
                window.Stop();
            };
            app.Run();
        }
        catch (Exception error) when (error is Win32Exception or IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(error.Message, "Kept couldn't start",
                            MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>The Kept mark at the tray's small icon size, or the system application
    /// icon when the mark is unavailable.</summary>
    static System.Drawing.Icon TrayIcon()
    {
        // `IconStream` can return null, which selects the stock system icon.
        using var stream = PanelStyle.IconStream();
        return stream == null
            ? System.Drawing.SystemIcons.Application
            : new System.Drawing.Icon(stream, System.Windows.Forms.SystemInformation.SmallIconSize);
    }

    private static void Report(Exception? exception)
    {
        // Logging must never cause a fault of its own; the file is restarted once it
        // passes 1 MB.
        try
        {
            if (log != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(log)!);
                // `1_048_576` bytes is 1 MiB; the file is deleted before appending, so the new
                // entry starts a fresh log.
                if (File.Exists(log) && new FileInfo(log).Length > 1_048_576) File.Delete(log);
                File.AppendAllText(log, $"{DateTimeOffset.Now:O} {exception}{Environment.NewLine}");
            }
        }
        catch (Exception error) when (
            error is IOException or UnauthorizedAccessException) { }

        // Tell the user too: a fault that leaves the window up and doing nothing looks
        // exactly like a hang.
        var window = main;
        // `Report` can run off the UI thread (task finalizer, AppDomain handler), so the notice is
        // posted to the window's dispatcher.
        window?.Dispatcher.BeginInvoke(() =>
            window.SetNotice("Something went wrong. Kept kept running; details are in kept.log."));
    }
}
