/*
 * Hosts a WPF window that lists paired devices, shows a QR code for phone pairing and offers
 * nearby computers to pair with, all driven by one DeviceLink. The constructor builds the layout,
 * subscribes to the link's Changed and NearbyChanged events, and installs the Accept and Compare
 * callbacks that the link awaits during computer pairing. The Closed handler cancels the lifetime
 * token and undoes those hooks. Refresh rebuilds the device list and then the nearby list.
 * ShowPhone renders the invitation and starts a two-minute timer, Connect runs one computer
 * pairing at a time, and ClearPairing is the shared reset for invitation, timer and QR panel.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Media = System.Windows.Media;
using QRCoder;

namespace Kept.Windows.Devices;

internal sealed class DevicesWindow : Window
{
   /// <summary>
   /// The source of devices, nearby computers and errors; the window subscribes to it in the
   /// constructor and detaches in Closed.
   /// </summary>
   private readonly DeviceLink link;
   /// <summary>
   /// Cancelled and disposed when the window closes; its token goes to PairComputer and Prompt, so
   /// a close ends an in-flight pairing and Connect can tell a close apart from a timeout.
   /// </summary>
   private readonly CancellationTokenSource lifetime = new();
   /// <summary>
   /// These three panels are cleared and refilled on every refresh rather than updated item by
   /// item.
   /// </summary>
   private readonly StackPanel devices = new();
   private readonly StackPanel pairing = new();
   private readonly StackPanel nearby = new();
   private readonly TextBlock status = new()
   {
      TextWrapping = TextWrapping.Wrap,
      Foreground = PanelStyle.Muted
   };
   /// <summary>
   /// The two minutes match the status text in ShowPhone; while running, Refresh also treats it as
   /// a sign that a phone QR code is on screen.
   /// </summary>
   private readonly DispatcherTimer invitationTimer = new()
   {
      Interval = TimeSpan.FromMinutes(2)
   };
   /// <summary>
   /// True while Connect awaits PairComputer; it blocks ShowPhone and a second Connect, and
   /// disables every Pair button on rebuild.
   /// </summary>
   private bool connecting;

   internal DevicesWindow(Window owner, DeviceLink link)
   {
      this.link = link;
      Owner = owner;
      Title = "Kept · Devices";
      Width = 480;
      MinWidth = 400;
      Height = 640;
      MinHeight = 460;
      WindowStartupLocation = WindowStartupLocation.CenterOwner;
      ShowInTaskbar = false;
      Background = PanelStyle.Surface;
      Foreground = PanelStyle.Foreground;
      FontFamily = new Media.FontFamily("Segoe UI");

      StackPanel content = new() { Margin = new Thickness(24, 18, 24, 24) };
      content.Children.Add(new TextBlock
      {
         Text = "Devices",
         FontSize = 24,
         FontWeight = FontWeights.SemiBold
      });
      content.Children.Add(Caption("Pair with Kept on the same local network.", new Thickness(0, 4, 0, 18)));

      StackPanel actions = new() { Orientation = Orientation.Horizontal };
      actions.Children.Add(PanelStyle.Button("Pair phone", ShowPhone));
      content.Children.Add(actions);
      content.Children.Add(pairing);

      content.Children.Add(new Border
      {
         BorderBrush = PanelStyle.Line,
         BorderThickness = new Thickness(0, 1, 0, 0),
         Margin = new Thickness(0, 18, 0, 14)
      });
      content.Children.Add(new TextBlock
      {
         Text = "Paired devices",
         FontSize = 15,
         FontWeight = FontWeights.SemiBold
      });
      content.Children.Add(devices);
      content.Children.Add(new TextBlock
      {
         Text = "Nearby computers",
         FontSize = 15,
         FontWeight = FontWeights.SemiBold,
         Margin = new Thickness(0, 18, 0, 0)
      });
      content.Children.Add(nearby);
      status.Margin = new Thickness(0, 12, 0, 0);
      content.Children.Add(status);

      Content = new ScrollViewer
      {
         Content = content,
         VerticalScrollBarVisibility = ScrollBarVisibility.Auto
      };

      // These handlers must be removed in Closed, or the link would keep calling into a closed
      // window.
      link.Changed += Refresh;
      link.NearbyChanged += RefreshNearby;
      // The link awaits the returned bool; both callbacks use Prompt, and Compare also shows the
      // code the user must match.
      link.Accept = (name, token) => Prompt(
         $"Pair with {name}?",
         "Pair only if you recognize this computer.",
         "Continue",
         token);
      link.Compare = (name, code, token) => Prompt(
         "Compare the codes",
         $"Confirm that {name} shows the same code.",
         "Codes match",
         token,
         code);
      // ClearPairing stops the timer, so the tick fires once per invitation and then cancels it.
      invitationTimer.Tick += (_, _) =>
      {
         ClearPairing();
         status.Text = "The pairing code expired. Select Pair phone to get a new one.";
      };
      Closed += (_, _) =>
      {
         // Cancellation comes first so an awaiting PairComputer and any open Prompt see it before
         // the handlers are detached.
         lifetime.Cancel();
         lifetime.Dispose();
         ClearPairing();
         link.Accept = null;
         link.Compare = null;
         link.Changed -= Refresh;
         link.NearbyChanged -= RefreshNearby;
      };
      Refresh();
   }

   private void Refresh()
   {
      // The list is rebuilt from scratch, so buttons always capture the current device objects.
      devices.Children.Clear();
      if (link.Devices.Count == 0)
      {
         TextBlock empty = Caption("No devices paired yet.");
         empty.TextAlignment = TextAlignment.Center;
         empty.HorizontalAlignment = HorizontalAlignment.Center;
         empty.VerticalAlignment = VerticalAlignment.Center;
         devices.Children.Add(new Grid
         {
            MinHeight = 72,
            Margin = new Thickness(0, 8, 0, 0),
            Children = { empty }
         });
      }

      foreach (PairedDevice device in link.Devices)
      {
         DockPanel row = new() { Margin = new Thickness(12, 7, 8, 7), LastChildFill = true };
         Button forget = PanelStyle.Button("Remove", () =>
         {
            bool? confirmed = ConfirmRemoval($"Remove {device.Name} from this PC?");
            // Null means the dialog was dismissed; otherwise the bool is the keep-files checkbox,
            // passed on as preserveFiles.
            if (confirmed is not { } preserveFiles) return;
            try
            {
               link.Forget(device.Id, preserveFiles);
               status.Text = $"Removed {device.Name}";
            }
            catch (Exception error) when (DeviceLink.IsLinkError(error))
            {
               status.Text = error.Message;
            }
         });
         // Docked buttons are added before the text so LastChildFill gives the remaining width to
         // the name.
         DockPanel.SetDock(forget, Dock.Right);
         row.Children.Add(forget);
         // A non-null survivor marks this entry as the older pairing of a phone that has a newer
         // one.
         bool duplicate = link.DuplicateSurvivor(device.Id) is not null;
         if (duplicate)
         {
            Button removeDuplicate = PanelStyle.Button("Remove duplicate", () =>
            {
               bool? confirmed = ConfirmRemoval($"Remove the older {device.Name}?");
               if (confirmed is not { } preserveFiles) return;
               try
               {
                  link.RemoveDuplicate(device.Id, preserveFiles);
                  status.Text = $"Removed the older {device.Name}";
               }
               catch (Exception error) when (DeviceLink.IsLinkError(error))
               {
                  status.Text = error.Message;
               }
            }, accessibleName: $"Remove the older {device.Name}");
            DockPanel.SetDock(removeDuplicate, Dock.Right);
            row.Children.Add(removeDuplicate);
         }
         StackPanel text = new();
         text.Children.Add(new TextBlock
         {
            Text = device.Name,
            FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
         });
         // Precedence: a computer is always labelled Computer, then an older duplicate, then a
         // connected phone, otherwise plain Phone.
         text.Children.Add(Caption(device.IsComputer
            ? "Computer"
            : duplicate
               ? "Older pairing of this phone"
               : link.IsConnected(device.Id)
                  ? "Phone · Connected"
            : "Phone"));
         row.Children.Add(text);
         devices.Children.Add(new Border
         {
            Background = PanelStyle.Tile,
            CornerRadius = new CornerRadius(10),
            Margin = new Thickness(0, 7, 0, 0),
            Child = row
         });
      }
      // The nearby list depends on Devices, since already paired computers are filtered out of it.
      RefreshNearby();

      if (link.Error is { } error) status.Text = error;
      // A running timer with no active invitation means the phone finished pairing; status is set
      // after ClearPairing because ClearPairing resets it.
      if (invitationTimer.IsEnabled && !link.PhoneInvitationActive)
      {
         ClearPairing();
         status.Text = "Phone paired";
      }
   }

   private void ShowPhone()
   {
      // Phone pairing is refused while a computer pairing is in progress.
      if (connecting) return;
      // Cancels any earlier invitation first, so at most one QR code and one timer are live.
      ClearPairing();
      try
      {
         using QRCodeGenerator generator = new();
         using QRCodeData data = generator.CreateQrCode(link.InvitePhone(), QRCodeGenerator.ECCLevel.M);
         using BitmapByteQRCode bitmap = new(data);
         using MemoryStream stream = new(bitmap.GetGraphic(5));
         Image image = new()
         {
            Source = BitmapFrame.Create(
               stream,
               BitmapCreateOptions.None,
               BitmapCacheOption.OnLoad),
            Width = 240,
            Height = 240
         };
         // Nearest-neighbour scaling keeps module edges sharp when the bitmap is stretched to 240
         // units.
         RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.NearestNeighbor);
         pairing.Children.Add(Caption(
            "Open Kept on your iPhone or Android phone and scan this code.",
            new Thickness(0, 14, 0, 8)));
         pairing.Children.Add(image);
         pairing.Children.Add(PanelStyle.Button("Cancel", ClearPairing));
         // Start after the Stop in ClearPairing restarts the full two-minute interval.
         invitationTimer.Start();
         status.Text = "The code expires in two minutes.";
      }
      catch (Exception error) when (DeviceLink.IsLinkError(error))
      {
         ClearPairing();
         status.Text = error.Message;
      }
   }

   private void RefreshNearby()
   {
      nearby.Children.Clear();
      // Computers whose Id matches a paired device are hidden, leaving only unpaired ones.
      NearbyComputer[] candidates = link.Nearby
         .Where(computer => !link.Devices.Any(device => device.Id == computer.Id))
         .ToArray();
      if (candidates.Length == 0)
      {
         nearby.Children.Add(Caption(
            "Open Devices in Kept on the other computer and connect both to the same network.",
            new Thickness(0, 8, 0, 0)));
         return;
      }
      foreach (NearbyComputer computer in candidates)
      {
         DockPanel row = new()
         {
            Margin = new Thickness(12, 7, 8, 7)
         };
         Button pair = PanelStyle.Button("Pair", async () => await Connect(computer), accessibleName: $"Pair with {computer.Name}");
         // Disabled during a pairing; Connect calls RefreshNearby so these rows are rebuilt with
         // the new state.
         pair.IsEnabled = !connecting;
         DockPanel.SetDock(pair, Dock.Right);
         row.Children.Add(pair);
         row.Children.Add(new TextBlock
         {
            Text = computer.Name,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
         });
         nearby.Children.Add(new Border
         {
            Child = row,
            Background = PanelStyle.Tile,
            CornerRadius = new CornerRadius(10),
            Margin = new Thickness(0, 7, 0, 0)
         });
      }
   }

   private async Task Connect(NearbyComputer computer)
   {
      if (connecting)
      {
         return;
      }
      ClearPairing();
      // The token is captured before awaiting, because the window may close and dispose the source
      // meanwhile.
      CancellationToken token = lifetime.Token;
      connecting = true;
      RefreshNearby();
      status.Text = $"Waiting for {computer.Name}…";
      try
      {
         await link.PairComputer(computer, token);
         status.Text = $"Paired with {computer.Name}";
      }
      catch (OperationCanceledException)
      {
         // A cancellation not caused by closing the window is reported as a timeout; after a
         // close, nothing is written.
         if (!token.IsCancellationRequested)
         {
            status.Text = "The connection or pairing timed out.";
         }
      }
      catch (Exception error) when (DeviceLink.IsLinkError(error))
      {
         status.Text = error.Message;
      }
      finally
      {
         connecting = false;
         // After the window closes the panels are no longer rebuilt.
         if (!token.IsCancellationRequested)
         {
            RefreshNearby();
         }
      }
   }

   /// <summary>
   /// Also resets status to the link's error or empty text, so callers that want their own message
   /// set it afterwards.
   /// </summary>
   private void ClearPairing()
   {
      invitationTimer.Stop();
      link.CancelInvite();
      pairing.Children.Clear();
      status.Text = link.Error ?? "";
   }

   /// <summary>
   /// Shows a modeless prompt and completes with true only on the accept button; any close,
   /// including one caused by cancellation, yields false, and it returns false at once if this
   /// window is hidden or the token is already cancelled.
   /// </summary>
   private async Task<bool> Prompt(string title, string body, string accept, CancellationToken token, string? code = null)
   {
      if (!IsVisible || token.IsCancellationRequested) return false;
      Window window = new()
      {
         Owner = this,
         Title = "Kept · Pair computer",
         Width = 360,
         SizeToContent = SizeToContent.Height,
         WindowStartupLocation = WindowStartupLocation.CenterOwner,
         ShowInTaskbar = false,
         ResizeMode = ResizeMode.NoResize,
         Background = PanelStyle.Surface,
         Foreground = PanelStyle.Foreground
      };
      StackPanel content = new() { Margin = new Thickness(22) };
      content.Children.Add(new TextBlock
      {
         Text = title,
         FontSize = 18,
         FontWeight = FontWeights.SemiBold,
         TextWrapping = TextWrapping.Wrap
      });
      content.Children.Add(Caption(body, new Thickness(0, 6, 0, 12)));
      if (code is not null)
      {
         content.Children.Add(new TextBlock
         {
            Text = code,
            FontSize = 30,
            FontFamily = new Media.FontFamily("Consolas"),
            Foreground = PanelStyle.Accent,
            Margin = new Thickness(0, 0, 0, 14)
         });
      }
      // Continuations run asynchronously so the link's awaiting code does not run inside the
      // button or Closed handler.
      TaskCompletionSource<bool> decision = new(TaskCreationOptions.RunContinuationsAsynchronously);
      StackPanel actions = new() { Orientation = Orientation.Horizontal };
      actions.Children.Add(PanelStyle.Button(accept, () =>
      {
         // The result is set before Close, whose Closed handler then fails its
         // TrySetResult(false); whichever sets first wins.
         decision.TrySetResult(true);
         window.Close();
      }, true));
      actions.Children.Add(PanelStyle.Button("Cancel", window.Close));
      content.Children.Add(actions);
      window.Content = content;
      // Closing by Cancel, the title bar or the token registration all arrive here; the
      // registration marshals Close onto the UI dispatcher and is disposed when the method
      // returns.
      window.Closed += (_, _) => decision.TrySetResult(false);
      using CancellationTokenRegistration registration = token.Register(() => Dispatcher.InvokeAsync(() =>
      {
         if (window.IsVisible)
         {
            window.Close();
         }
      }));
      window.Show();
      window.Activate();
      return await decision.Task;
   }

   /// <summary>
   /// Modal removal prompt: returns null when dismissed, otherwise whether items received from the
   /// device should be kept, which defaults to checked.
   /// </summary>
   private bool? ConfirmRemoval(string title)
   {
      Window window = new()
      {
         Owner = this,
         Title = "Kept",
         Width = 380,
         SizeToContent = SizeToContent.Height,
         WindowStartupLocation = WindowStartupLocation.CenterOwner,
         ShowInTaskbar = false,
         ResizeMode = ResizeMode.NoResize,
         Background = PanelStyle.Surface,
         Foreground = PanelStyle.Foreground
      };
      StackPanel content = new() { Margin = new Thickness(22) };
      content.Children.Add(new TextBlock
      {
         Text = title,
         FontSize = 18,
         FontWeight = FontWeights.SemiBold,
         TextWrapping = TextWrapping.Wrap
      });
      CheckBox keepFiles = new()
      {
         Content = "Keep items received from this device",
         IsChecked = true,
         Foreground = PanelStyle.Foreground,
         Margin = new Thickness(0, 12, 0, 16)
      };
      content.Children.Add(keepFiles);
      bool confirmed = false;
      StackPanel actions = new() { Orientation = Orientation.Horizontal };
      actions.Children.Add(PanelStyle.Button("Remove", () =>
      {
         confirmed = true;
         window.Close();
      }, true));
      actions.Children.Add(PanelStyle.Button("Cancel", window.Close));
      content.Children.Add(actions);
      window.Content = content;
      window.ShowDialog();
      // A checked box maps to true; an unchecked or indeterminate one maps to false.
      return confirmed ? keepFiles.IsChecked == true : null;
   }

   /// <summary>
   /// Without a margin argument the caption gets a zero margin.
   /// </summary>
   private static TextBlock Caption(string text, Thickness margin = default) =>
      new()
      {
         Text = text,
         Foreground = PanelStyle.Muted,
         FontSize = 12,
         TextWrapping = TextWrapping.Wrap,
         Margin = margin
      };
}
