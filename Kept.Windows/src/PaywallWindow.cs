/*
 * Sells and checks the paid tier through a single shared window. Start wires the static gate,
 * account client and settings callback. From then on the gate's Changed event opens the window
 * when access first turns Locked, closes it when access is Unlocked, and runs a 15-minute re-check
 * while locked and signed in. Each window loads prices once and rebuilds its controls in Render
 * from tier, period, busy, loading and the gate's current fields. Purchase, Redeem, Restore and
 * CheckAgain each set busy, render, await, then clear busy and render again in finally. Refresh
 * results reach the screen only through Changed calling Render. Without Start the window still
 * opens, but it loads no prices and its actions return at once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Kept.Core;

namespace Kept.Windows;

/// <summary>Opens as its own window rather than living in Settings, so the paywall can be
/// reached from anywhere that hits a Pro limit without first opening Settings and waiting
/// for the account status to load.</summary>
internal sealed class PaywallWindow : Window
{
    /// <summary>
    /// The one open instance; the Closed handler set in Open resets it to null, so the next Open
    /// builds a fresh window with default tier, period and no promo code.
    /// </summary>
    private static PaywallWindow? current;
    /// <summary>
    /// Set only by Start; static so the static helpers (NotFound, TrialDays) and every window
    /// instance read the same gate and client.
    /// </summary>
    private static ProGate? gate;
    private static AccountClient? account;
    private static Action? openSettings;
    private static readonly Uri PrivacyUrl = new("https://vendor.example/privacy.html");

    // The fallback poll is only a second path: Kept also re-checks the moment the window
    // comes back to the foreground.
    private static readonly TimeSpan PollEvery = TimeSpan.FromSeconds(5);
    /// <summary>
    /// The poll's Tick stops itself once UtcNow passes pollUntil, which Purchase sets to ten
    /// minutes after checkout opens; at five-second intervals that is at most about 120 refreshes.
    /// </summary>
    private static readonly TimeSpan PollFor = TimeSpan.FromMinutes(10);

    // The safety net for the lock screen. Once the subscription lapses, the server's verdict
    // may be what unlocks it again (a trial ended, renewal succeeded, refund cleared), and
    // nothing on this device would otherwise notice. This re-asks on a timer, but only while
    // the device is locked and signed in.
    private static readonly TimeSpan LockedEvery = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Static, so it keeps running with no window open; only Start's Changed handler starts or
    /// stops it.
    /// </summary>
    private static readonly DispatcherTimer lockedCheck = new() { Interval = LockedEvery };

    private readonly StackPanel tiers;
    private readonly TextBlock familyNote;
    private readonly StackPanel plans;
    private readonly Button purchase;
    private readonly TextBlock trialTerms;
    private readonly TextBlock message;
    private readonly Button retry;
    private readonly TextBlock accountLine;
    private readonly TextBlock planProblem;
    private readonly Button checkAgain;
    private readonly Button signIn;
    private readonly DispatcherTimer poll;
    private readonly StackPanel redeemRow;
    private readonly TextBox codeBox;

    /// <summary>
    /// Set only when a redemption returns a percent_off kind with a percent; passed to every later
    /// CheckoutAsync from this instance.
    /// </summary>
    private string? promoCode;
    private IReadOnlyList<BillingProduct>? products;
    /// <summary>
    /// Tier and period are codes matched against BillingProduct.Code and BillingPrice.Period;
    /// Render may move period to whatever the chosen tier actually offers.
    /// </summary>
    private string tier = "pro";
    private string period = "year";
    /// <summary>
    /// busy blocks overlapping actions and disables purchase and Check again; loading blocks a
    /// second concurrent LoadProducts and switches the prices placeholder text.
    /// </summary>
    private bool busy, loading;
    private DateTimeOffset pollUntil;
    /// <summary>
    /// Shared by the Activated handler and CheckAgain, so an explicit check also resets the
    /// 3-second rate limit.
    /// </summary>
    private DateTimeOffset lastCheck;

    /// <summary>Attaches the paywall to the shared gate. Opens itself the moment access is
    /// lost, so a trial ending puts the window in front of the user instead of leaving the
    /// app apparently broken.</summary>
    internal static void Start(ProGate proGate, AccountClient client, Action settings)
    {
        gate = proGate;
        account = client;
        openSettings = settings;

        // Captured by the closure so only a transition into Locked opens the window; further
        // Changed events while still locked don't reopen one the user closed.
        var last = proGate.Access;
        proGate.Changed += () =>
        {
            if (proGate.Access == ProAccess.Locked && last != ProAccess.Locked)
            {
                Open();
            }
            else if (proGate.Access == ProAccess.Unlocked)
            {
                // Closing also fires the instance's Closed handlers, which stop its poll and clear
                // current.
                current?.Close();
            }
            last = proGate.Access;

            // Poll only while we're locked, and only once we're signed in — signed out there
            // is nothing on the server for a refresh to find. The timer has to stop once the
            // gate is ours again, or a healthy device would keep asking forever.
            if (proGate.Access == ProAccess.Locked && proGate.IsSignedIn)
            {
                if (!lockedCheck.IsEnabled) lockedCheck.Start();
            }
            else
            {
                lockedCheck.Stop();
            }

            // Runs on every Changed, so a refresh started by any path (poll, activation, button,
            // timer) is what updates an open window.
            current?.Render();
        };

        // Arm the timer before the first refresh, so a refresh that decides right away that
        // the device is locked still gets a follow-up check.
        lockedCheck.Tick += async (_, _) =>
        {
            // Checks again at tick time, so a tick that fires after the state changed does no
            // refresh.
            if (proGate.Access == ProAccess.Locked && proGate.IsSignedIn)
            {
                await proGate.RefreshAsync();
            }
        };
        // Not awaited; its outcome arrives only through the Changed handler above.
        _ = proGate.RefreshAsync();
    }

    /// <summary>Shows the Pro window, creating it on first use.</summary>
    internal static Window Open()
    {
        if (current is null)
        {
            current = new PaywallWindow();
            current.Closed += (_, _) => current = null;
        }
        current.Show();
        // Restores a minimized window before Activate, so reopening from a Pro limit actually
        // brings it into view.
        if (current.WindowState == WindowState.Minimized) current.WindowState = WindowState.Normal;
        current.Activate();
        return current;
    }

    private PaywallWindow()
    {
        tiers = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, 18, 0, 6),
        };
        familyNote = Muted("Share Kept with your household. Everyone you invite gets all of " +
            "Kept on their own account.", center: true);
        plans = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        trialTerms = Muted("", center: true);
        // message reports action results through Say; planProblem, below, shows the gate's last
        // refresh error from Render. Both are assertive live regions.
        message = Live(new TextBlock { TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Foreground = PanelStyle.Danger, Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed });
        accountLine = Muted("", center: true);
        planProblem = Live(new TextBlock { TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Foreground = PanelStyle.Danger, Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed });
        poll = new DispatcherTimer { Interval = PollEvery };
        redeemRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, 8, 0, 0),
            Visibility = Visibility.Collapsed,
        };
        // Typed codes are upper-cased as entered; Redeem trims whatever is in the box.
        codeBox = new TextBox { Width = 200, Margin = new Thickness(0, 0, 8, 0), VerticalContentAlignment = System.Windows.VerticalAlignment.Center, CharacterCasing = CharacterCasing.Upper };

        Title = "Kept Pro";
        Icon = PanelStyle.AppIcon;
        Width = 460;
        Height = 680;
        ResizeMode = ResizeMode.CanMinimize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = PanelStyle.Surface;
        Foreground = PanelStyle.Foreground;

        var stack = new StackPanel { Margin = new Thickness(28, 24, 28, 24) };
        Content = new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        // Skips the image when no app icon is available.
        if (PanelStyle.AppIcon is { } icon)
        {
            stack.Children.Add(new Image { Source = icon, Width = 56, Height = 56, HorizontalAlignment = System.Windows.HorizontalAlignment.Center });
        }
        stack.Children.Add(new TextBlock { Text = "Kept Pro", FontSize = 26, FontWeight = FontWeights.SemiBold, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 10, 0, 4) });
        stack.Children.Add(Muted("Everything you copy, kept and in reach on your PC and phone.", center: true));

        var features = new StackPanel { Margin = new Thickness(0, 18, 0, 0) };
        foreach (var feature in new[] { "Unlimited clipboard history and search", "Snippets, pinboards and text tools", "Send text, images and files to your phone", "One plan for Kept on Windows, Mac, iPhone and Android" })
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 4) };
            row.Children.Add(new TextBlock { Text = "\uE73E", FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"), Foreground = PanelStyle.Accent, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) });
            row.Children.Add(new TextBlock { Text = feature, TextWrapping = TextWrapping.Wrap, VerticalAlignment = System.Windows.VerticalAlignment.Center });
            features.Children.Add(row);
        }
        stack.Children.Add(features);

        stack.Children.Add(tiers);
        stack.Children.Add(familyNote);
        stack.Children.Add(plans);

        // Purchase is the primary action here: everything above is a choice, this commits it.
        purchase = PanelStyle.Button("", () => _ = Purchase(), emphasized: true);
        // The empty text is replaced on every Render by the sign-in, trial or subscribe label.
        purchase.FontSize = 14;
        purchase.MinHeight = 42;
        purchase.Margin = new Thickness(0, 16, 0, 0);
        purchase.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        stack.Children.Add(purchase);
        stack.Children.Add(trialTerms);
        stack.Children.Add(message);

        // Shown only after LoadProducts fails, and hidden again as soon as it reruns.
        retry = PanelStyle.Button("Try Again", () => _ = LoadProducts());
        retry.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        retry.Margin = new Thickness(0, 6, 0, 0);
        retry.Visibility = Visibility.Collapsed;
        stack.Children.Add(retry);
        stack.Children.Add(planProblem);

        checkAgain = PanelStyle.Button("Check again", () => _ = CheckAgain());
        checkAgain.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        checkAgain.Margin = new Thickness(0, 6, 0, 0);
        stack.Children.Add(checkAgain);
        stack.Children.Add(accountLine);

        var actions = new WrapPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 14, 0, 0) };
        actions.Children.Add(PanelStyle.Button("Restore Purchases", () => _ = Restore()));
        // Render hides this once the gate reports a signed-in account.
        signIn = PanelStyle.Button("Already subscribed? Sign In", () => openSettings?.Invoke());
        actions.Children.Add(signIn);
        actions.Children.Add(PanelStyle.Button("Redeem Code", () =>
        {
            // Toggles the redeem row; focus moves to the box only when the row opens.
            redeemRow.Visibility = redeemRow.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
            if (redeemRow.Visibility == Visibility.Visible) codeBox.Focus();
        }));
        stack.Children.Add(actions);

        AutomationProperties.SetName(codeBox, "Offer or promo code");
        // Enter runs the same path as Apply.
        codeBox.KeyDown += (_, e) => { if (e.Key == Key.Enter) _ = Redeem(); };
        redeemRow.Children.Add(codeBox);
        redeemRow.Children.Add(PanelStyle.Button("Apply", () => _ = Redeem()));
        stack.Children.Add(redeemRow);

        // Pairing needs Pro, so it is offered with the purchase controls rather than in Settings.
        stack.Children.Add(Muted("To pair your phone, open Devices from the Kept tray menu and select Pair phone. Pairing needs Kept Pro.", center: true));
        stack.Children.Add(Muted("Payment is taken by Stripe in your browser and charged to your Kept account. The subscription renews automatically unless you cancel before the end of the period.", center: true));
        var privacy = new Hyperlink(new Run("Privacy Policy")) { NavigateUri = PrivacyUrl, Foreground = PanelStyle.Accent };
        // A Hyperlink outside a navigation host does not navigate on its own, so the request is
        // sent to the default browser instead.
        privacy.RequestNavigate += (_, e) => Browse(e.Uri);
        stack.Children.Add(new TextBlock(privacy) { HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, 0) });

        poll.Tick += async (_, _) =>
        {
            // Stops itself once the deadline passes, without refreshing.
            if (DateTimeOffset.UtcNow > pollUntil || gate is null) { poll.Stop(); return; }
            await gate.RefreshAsync();
        };

        // A person who checks in on their other device lands back on this window having done
        // nothing here — so every time it comes forward is a fresh chance to look. Rate
        // limited: activating a window fires often.
        Activated += async (_, _) =>
        {
            // Skipped while an action is running, since that action already refreshes or talks to
            // the server.
            if (gate is null || !gate.IsSignedIn || busy) return;
            // Example: activations at 0s, 1s and 4s refresh at 0s and 4s only; the 1s one is under
            // the three-second gap.
            if (DateTimeOffset.UtcNow - lastCheck < TimeSpan.FromSeconds(3)) return;
            lastCheck = DateTimeOffset.UtcNow;
            await gate.RefreshAsync();
        };

        // Only the purchase poll belongs to the window; the static locked-screen timer keeps going
        // after close.
        Closed += (_, _) => poll.Stop();

        // The first Render shows an empty prices line, since loading is still false; LoadProducts
        // then renders "Loading prices…".
        Render();
        _ = LoadProducts();
    }

    // ---- Loading prices -------------------------------------------------------------

    /// <summary>Prices are the store's own strings, in the store's currency — this window
    /// shows them as given, never computing or converting.</summary>
    private async Task LoadProducts()
    {
        // Returns when Start never ran or a load is already in flight.
        if (account is null || loading) return;
        loading = true;
        retry.Visibility = Visibility.Collapsed;
        Hide(message);
        Render();
        try
        {
            // On failure products keeps its earlier value, so on a first load the plans area stays
            // empty beside the message and Try Again.
            products = await account.ProductsAsync();
        }
        catch (AccountException problem)
        {
            Say(problem.IsOffline ? "Can't reach Kept. Try again." : problem.Message);
            retry.Visibility = Visibility.Visible;
        }
        finally
        {
            loading = false;
            Render();
        }
    }

    private BillingPrice? Price(string forTier, string forPeriod)
    {
        // Returns the first available price for the tier and period, or null when prices aren't
        // loaded, the tier has no product, or no available price matches.
        var match = products?.FirstOrDefault(p => p.Code == forTier);
        return match?.Prices?.FirstOrDefault(p => p.Period == forPeriod && p.Available);
    }

    // ---- Rendering ------------------------------------------------------------------

    private void Render()
    {
        // Rebuilt on each call because each button's emphasis and accessible name depend on the
        // current tier.
        tiers.Children.Clear();
        (string TierCode, string Label)[] tierItems = [("pro", "Individual"), ("family", "Family")];
        foreach (var (code, label) in tierItems)
        {
            // Choosing a tier clears any action message and re-renders, which can also move period
            // below.
            var button = PanelStyle.Button(label, () => { tier = code; Hide(message); Render(); }, emphasized: tier == code, accessibleName: label + (tier == code ? ", selected" : ""));
            button.MinWidth = 110;
            tiers.Children.Add(button);
        }
        familyNote.Visibility = tier == "family" ? Visibility.Visible : Visibility.Collapsed;

        plans.Children.Clear();
        if (products is null)
        {
            plans.Children.Add(Muted(loading ? "Loading prices…" : "", center: true));
        }
        else
        {
            // Yearly is listed before monthly, and a period with no available price for this tier
            // gets no card.
            foreach (var (code, label, suffix) in new[] { ("year", "Yearly", "year"), ("month", "Monthly", "month") })
            {
                var price = Price(tier, code);
                if (price is null) continue;
                plans.Children.Add(Card(code, label, $"{price.Display()} / {suffix}", price.TrialDays));
            }
        }
        // Example: a tier with only a monthly price while period is "year" switches period to
        // "month". If the tier has neither, period becomes "month", selected is null, and a
        // signed-in purchase button is disabled.
        if (products is not null && Price(tier, period) is null)
        {
            period = Price(tier, "year") is not null ? "year" : "month";
        }

        var signedIn = gate?.IsSignedIn == true;
        var selected = Price(tier, period);
        var trial = TrialDays(selected);
        // Signed out always reads "Sign In to Continue"; otherwise the trial label depends on the
        // entitlement check in TrialDays.
        purchase.Content = !signedIn ? "Sign In to Continue" : trial > 0 ? "Start Free Trial" : "Subscribe";
        // Left enabled when signed out, so the click can lead the user to sign in through
        // Purchase.
        purchase.IsEnabled = !busy && (!signedIn || selected is not null);

        // Example: a 14-day trial on the yearly price reads "Free for 14 days, then <price> /
        // year. Cancel anytime."; with no trial the line is emptied and collapsed.
        trialTerms.Text = selected is { } p && trial > 0
            ? $"Free for {trial} days, then {p.Display()} / {(period == "year" ? "year" : "month")}. Cancel anytime."
            : "";
        trialTerms.Visibility = trialTerms.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        signIn.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
        // When ShortId returns null, the account suffix is left off and only the email, or a dash,
        // is shown.
        var identifier = ProGate.ShortId(gate?.AccountId);
        accountLine.Text = signedIn ? $"Signed in as {gate?.Email ?? "—"}" + (identifier is null ? "" : $" · account {identifier}") : "";
        accountLine.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;

        // Offered only to a signed-in account that is not yet unlocked; while an action runs it
        // stays visible but disabled.
        checkAgain.Visibility = signedIn && gate?.Access != ProAccess.Unlocked ? Visibility.Visible : Visibility.Collapsed;
        checkAgain.IsEnabled = !busy;
        // The gate's last error is shown only in that same situation, and the block is cleared
        // otherwise.
        if (signedIn && gate is not null && gate.Access != ProAccess.Unlocked && gate.LastError is { } problem)
        {
            planProblem.Text = PlanProblem(problem);
            planProblem.Visibility = Visibility.Visible;
        }
        else
        {
            Hide(planProblem);
        }
    }

    /// <summary>
    /// Offline errors point at the connection; any other error shows its code, or "error" when it
    /// has none, and suggests checking the clock.
    /// </summary>
    private static string PlanProblem(AccountException problem) =>
        problem.IsOffline
            ? "Couldn't verify your plan (offline). Check your connection, then select Check again."
            : $"Couldn't verify your plan ({problem.Code ?? "error"}). " +
              "Check that this PC's date and time are correct, then select Check again.";

    /// <summary>Asks again right now, from the button. Says plainly when there is still
    /// nothing to find: a quiet check that returns the same "not found" is
    /// indistinguishable from one that never ran.</summary>
    private async Task CheckAgain()
    {
        // Uses the same busy flag as the other actions, so it cannot overlap a purchase, redeem or
        // restore.
        if (busy || gate is null) return;
        busy = true;
        Hide(message);
        Render();
        try
        {
            await gate.RefreshAsync();
            lastCheck = DateTimeOffset.UtcNow;
        }
        finally
        {
            busy = false;
            Render();
        }
        // Checked after finally so the message is set after the last Render. It appears only when
        // there was no error, because an error is already shown in planProblem.
        if (gate.Access != ProAccess.Unlocked && gate.LastError is null)
        {
            Say(NotFound());
        }
    }

    /// <summary>
    /// Falls back to "this account" when the gate has no email.
    /// </summary>
    private static string NotFound() =>
        $"No Kept Pro was found on {gate?.Email ?? "this account"}. If you have Pro on another " +
        "device, sign in there with this same account, then select Check again.";

    /// <summary>The trial is only pitched when the account's entitlement does not say it has
    /// already been used.</summary>
    private static int TrialDays(BillingPrice? price)
    {
        if (price is null) return 0;
        // The trial counts unless an entitlement exists and reports TrialAvailable false. A null
        // gate or entitlement still offers it: price.TrialDays 7 with no entitlement gives 7, and
        // with TrialAvailable false gives 0.
        return gate?.Entitlement is not { TrialAvailable: false } ? price.TrialDays : 0;
    }

    private Button Card(string code, string name, string price, int trialDays)
    {
        // Decides the card's icon, colours, border and ", selected" wording.
        var selected = period == code;

        var grid = new Grid { Width = 340 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Two icon-font glyphs mark the selected and unselected states.
        var radio = new TextBlock
        {
            Text = selected ? "\uECCB" : "\uECCA",
            FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
            FontSize = 16,
            Foreground = selected ? PanelStyle.Accent : PanelStyle.Muted,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0),
        };

        var text = new StackPanel();
        text.Children.Add(new TextBlock { Text = name, FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = PanelStyle.Foreground });
        text.Children.Add(new TextBlock { Text = price, Foreground = PanelStyle.Muted, Margin = new Thickness(0, 2, 0, 0) });
        Grid.SetColumn(text, 1);

        grid.Children.Add(radio);
        grid.Children.Add(text);

        // Runs the card's trial days through TrialDays by way of a temporary price, so the badge
        // follows the same entitlement rule as the purchase button.
        var trialLabel = trialDays > 0 && TrialDays(new BillingPrice(code, 0, null, trialDays, true)) > 0 ? $"{trialDays}-day free trial" : "";
        if (trialLabel.Length > 0)
        {
            // The trial is the deal, so it gets a visible badge rather than relying only on
            // the screen reader wording below.
            var badge = new Border { Background = PanelStyle.AccentSoft, CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 3, 8, 3), VerticalAlignment = System.Windows.VerticalAlignment.Center };
            badge.Child = new TextBlock { Text = trialLabel, FontSize = 11, Foreground = PanelStyle.Foreground };
            Grid.SetColumn(badge, 2);
            grid.Children.Add(badge);
        }

        // Example: "Yearly, <price> / year, 14-day free trial, selected" for the chosen yearly
        // card with a trial.
        var accessibleName = $"{name}, {price}" + (trialLabel.Length > 0 ? ", " + trialLabel : "") + (selected ? ", selected" : "");
        // Picking a card sets period, clears the message and re-renders, which redraws every card
        // with the new selection.
        var button = PanelStyle.Button("", () => { period = code; Hide(message); Render(); }, accessibleName: accessibleName);
        button.Content = grid;
        button.Padding = new Thickness(14, 12, 14, 12);
        button.Margin = new Thickness(0, 0, 0, 8);
        button.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;

        button.Background = selected ? PanelStyle.AccentSoft : PanelStyle.Card;
        button.Foreground = PanelStyle.Foreground;
        button.BorderBrush = selected ? PanelStyle.Accent : PanelStyle.Line;
        return button;
    }

    // ---- Actions --------------------------------------------------------------------

    private async Task Purchase()
    {
        // Needs both dependencies from Start; a click while busy is ignored.
        if (busy || account is null || gate is null) return;
        // Signed out, busy is never set; the user gets a message and the settings window.
        if (!gate.IsSignedIn)
        {
            Say("Sign in or create a Kept account first. Your plan is kept on your account.");
            openSettings?.Invoke();
            return;
        }
        busy = true;
        Hide(message);
        Render();
        try
        {
            // The poll starts only if CheckoutAsync returns a page without throwing. Each purchase
            // resets the ten-minute window from now.
            Browse(await account.CheckoutAsync(tier, period, promoCode));
            pollUntil = DateTimeOffset.UtcNow + PollFor;
            poll.Start();
            // Not an error, so Say shows it in the muted colour.
            Say("Finish checkout in your browser. Kept unlocks as soon as it's done.", error: false);
        }
        catch (AccountException problem) when (problem.Code == "email_verification_required" || problem.SessionEnded)
        {
            // Email-verification or ended-session errors also open Settings, where the user can
            // fix the account.
            Say(problem.IsOffline ? "Can't reach Kept. Check your connection." : problem.Message);
            openSettings?.Invoke();
        }
        catch (AccountException problem)
        {
            // Other account errors only show their message, or the offline wording.
            Say(problem.IsOffline ? "Can't reach Kept. Check your connection." : problem.Message);
        }
        finally
        {
            busy = false;
            Render();
        }
    }

    private async Task Redeem()
    {
        // A blank or whitespace-only code does nothing.
        var code = codeBox.Text.Trim();
        if (busy || account is null || gate is null || code.Length == 0) return;
        if (!gate.IsSignedIn)
        {
            Say("Sign in or create a Kept account first to redeem a code.");
            openSettings?.Invoke();
            return;
        }
        busy = true;
        Hide(message);
        Render();
        try
        {
            var redemption = await account.RedeemPromoAsync(code);
            codeBox.Text = "";
            redeemRow.Visibility = Visibility.Collapsed;
            // A percent discount is kept for checkout; the return still runs finally, so busy is
            // cleared and the window redraws.
            if (redemption.Kind == "percent_off" && redemption.Percent is int percent)
            {
                // A discount is applied at checkout, so the code is kept for it.
                promoCode = code;
                Say($"Code applied: {percent}% off at checkout.", error: false);
                return;
            }
            Say("Code applied.", error: false);
            // For any other kind the gate is refreshed, so any change to access reaches the window
            // through Changed.
            await gate.RefreshAsync();
        }
        catch (AccountException problem) when (problem.Code == "email_verification_required" || problem.SessionEnded)
        {
            Say(problem.IsOffline ? "Can't reach Kept. Check your connection." : problem.Message);
            openSettings?.Invoke();
        }
        catch (AccountException problem)
        {
            Say(problem.IsOffline ? "Can't reach Kept. Check your connection." : problem.Message);
        }
        finally
        {
            busy = false;
            Render();
        }
    }

    private async Task Restore()
    {
        // Like CheckAgain, but signed out it opens Settings instead, and it does not reset the
        // activation rate limit.
        if (busy || gate is null) return;
        if (!gate.IsSignedIn)
        {
            openSettings?.Invoke();
            return;
        }
        busy = true;
        Hide(message);
        Render();
        try
        {
            // The not-found message is given only when the refresh left no error, because an error
            // is already shown through planProblem.
            await gate.RefreshAsync();
            if (gate.Access != ProAccess.Unlocked && gate.LastError is null)
            {
                Say(NotFound());
            }
        }
        finally
        {
            busy = false;
            Render();
        }
    }

    private static void Browse(Uri page)
    {
        try
        {
            // With shell execute on, the address opens in the default handler for its scheme.
            Process.Start(new ProcessStartInfo(page.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // Static, so a failure is reported in the open window, if there is one.
            current?.Say("Couldn't open your browser.");
        }
    }

    private void Say(string text, bool error = true)
    {
        message.Text = text;
        message.Foreground = error ? PanelStyle.Danger : PanelStyle.Muted;
        message.Visibility = Visibility.Visible;
        // Raising the live-region event makes screen readers announce the new text; the call is
        // skipped when no automation peer can be made.
        UIElementAutomationPeer.CreatePeerForElement(message)?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }

    private static void Hide(TextBlock block)
    {
        // The text is cleared as well, so a collapsed block holds nothing stale for the next time
        // it is shown.
        block.Text = "";
        block.Visibility = Visibility.Collapsed;
    }

    private static TextBlock Live(TextBlock block)
    {
        // Assertive, so announcements interrupt rather than wait for the screen reader to go
        // quiet.
        AutomationProperties.SetLiveSetting(block, AutomationLiveSetting.Assertive);
        return block;
    }

    private static TextBlock Muted(string text, bool center = false)
    {
        // Shared small muted style for notes; left-aligned unless center is set.
        var block = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Foreground = PanelStyle.Muted, FontSize = 12, Margin = new Thickness(0, 6, 0, 0) };
        block.TextAlignment = center ? TextAlignment.Center : TextAlignment.Left;
        return block;
    }
}
