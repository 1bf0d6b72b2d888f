using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Kept.Core;

namespace Kept.Windows;

// The Account page. It only drives AccountClient: signing in, creating an account, confirming the email
// and showing the plan.
sealed partial class AccountPanel : StackPanel {
    readonly AccountClient account;
    readonly StackPanel body = new();
    readonly TextBlock status = Live(new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) });
    readonly Button retry = new() { Content = "Try again", Padding = new Thickness(10, 7, 10, 7), Margin = new Thickness(0, 6, 0, 0), HorizontalAlignment = HorizontalAlignment.Left, Visibility = Visibility.Collapsed };
    readonly DispatcherTimer ticker = new() { Interval = TimeSpan.FromSeconds(1) };
    bool busy;
    bool verifying;
    bool? seenSignedIn;
    DateTimeOffset resendAllowedAt;
    Button? resend;
    Func<Task>? retryWork;

    public AccountPanel(AccountClient account) {
        this.account = account;
        Margin = new Thickness(0, 0, 0, 24);
        Children.Add(new TextBlock { Text = "Account", FontSize = 22, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) });
        Children.Add(body);
        Children.Add(status);
        Children.Add(retry);
        // Does nothing until OfferRetry has stored work.
        retry.Click += async (_, _) => { if (retryWork is { } work) await work(); };
        ticker.Tick += (_, _) => UpdateResend();
        // Without Unloaded the ticker would keep waking the dispatcher after the panel leaves the tree.
        Unloaded += (_, _) => ticker.Stop();
        Show();
    }

    // One render path for every account state: signed out, code required, signed in. Whenever signed
    // in/out flips, access is re-derived.
    void Show() {
        // seenSignedIn is null on the first render, so building the panel never triggers a
        // refresh; only a real sign-in or sign-out does. The refresh is not awaited.
        if (seenSignedIn is { } seen && seen != account.IsSignedIn) _ = AccountStore.Gate.RefreshAsync();
        seenSignedIn = account.IsSignedIn;
        body.Children.Clear();
        // The old code view's resend button is gone after the clear; nulling it makes the ticker's
        // UpdateResend a no-op.
        resend = null;
        ticker.Stop();
        retry.Visibility = Visibility.Collapsed;
        // Signing out drops any pending code step, so the next sign-in starts on the signed-in
        // view instead of the code box.
        if (!account.IsSignedIn) { verifying = false; ShowSignedOut(); return; }
        if (verifying) { ShowCode(); return; }
        ShowSignedIn();
    }

    // ---- Signed out ----
    void ShowSignedOut() {
        body.Children.Add(Muted("Kept Pro lives on your Kept account. Sign in or create an account to use Kept on this PC."));
        var google = SmallButton("Sign in with Google");
        google.Margin = new Thickness(0, 6, 0, 10);
        google.HorizontalAlignment = HorizontalAlignment.Left;
        google.Click += async (_, _) => await Run(async () => {
            Say(status, "Finish signing in with Google in your browser…");
            using var httpClient = new HttpClient();
            // UseShellExecute lets the URL open in the default browser instead of being run as a
            // file.
            Action<Uri> open = uri => Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            string idToken = await GoogleSignIn.GetIdTokenAsync(open, httpClient);
            await account.SignInWithGoogleAsync(idToken);
            // Render first, then announce, so the message lands on the new view.
            Show();
            Say(status, "Signed in");
            // Brings the app back to the front after the browser step.
            Window.GetWindow(this)?.Activate();
        });
        body.Children.Add(google);
        body.Children.Add(Muted("Or use your email:"));

        body.Children.Add(Label("Email"));
        var email = new TextBox { Padding = new Thickness(6), MaxLength = 254 };
        AutomationName(email, "Email");
        body.Children.Add(email);
        var emailError = FieldError();
        body.Children.Add(emailError);

        // Shown when an account already exists for the typed address, with Sign in instead and
        // Forgot password? as the next steps.
        var taken = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 4, 0, 0) };
        var actions = new WrapPanel();
        var useSignIn = SmallButton("Sign in instead");
        var forgot = SmallButton("Forgot password?");
        actions.Children.Add(useSignIn);
        actions.Children.Add(forgot);
        taken.Children.Add(actions);
        taken.Children.Add(Muted("Signed up with Google? Use Sign in with Google above."));
        body.Children.Add(taken);

        body.Children.Add(Label("Password"));
        // 256 matches the upper bound in the hint below.
        var password = new PasswordBox { Padding = new Thickness(6), MaxLength = 256 };
        AutomationName(password, "Password");
        body.Children.Add(password);
        var passwordError = FieldError();
        body.Children.Add(passwordError);
        body.Children.Add(Muted("New passwords need 10 to 256 characters."));

        // Editing either field clears the messages OnError raises below, so a correction reads as
        // progress instead of the old error standing around it.
        email.TextChanged += (_, _) => { Hide(emailError); taken.Visibility = Visibility.Collapsed; };
        password.PasswordChanged += (_, _) => Hide(passwordError);

        var row = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        // Names errors by the field they belong to. email_taken explains itself in place and offers
        // the next step.
        void OnError(AccountException ex) {
            switch (ex.Field) {
                case "email": Say(emailError, ex.Message); email.Focus(); break;
                case "password": Say(passwordError, ex.Message); password.Focus(); break;
                default: Say(status, ex.Message); break;
            }
            // Runs after the field routing, so the next steps appear under the email error.
            if (ex.Code == "email_taken") taken.Visibility = Visibility.Visible;
            if (ex.Code == "invalid_credentials") { password.Clear(); password.Focus(); }
        }
        Func<Task> signIn = () => account.SignInAsync(email.Text, password.Password);
        // After registering, the panel moves on to the code step and starts the resend countdown.
        Func<Task> create = async () => {
            await account.RegisterAsync(email.Text, password.Password);
            verifying = true;
            // The countdown starts at registration because registering sends the first code.
            resendAllowedAt = DateTimeOffset.UtcNow + AccountClient.ResendCooldown;
        };
        var signInButton = Action(row, "Sign in", signIn, password, "Signed in", OnError);
        Action(row, "Create account", create, password, "Account created. You're signed in.", OnError);
        // Both Forgot password? buttons send the same reset request.
        Func<Task> sendReset = () => Run(async () => { Say(status, await account.ForgotPasswordAsync(email.Text)); }, OnError);
        var forgotLink = SmallButton("Forgot password?");
        forgotLink.Click += async (_, _) => await sendReset();
        forgot.Click += async (_, _) => await sendReset();
        // No request is made; it only moves the user to the password field.
        useSignIn.Click += (_, _) => {
            taken.Visibility = Visibility.Collapsed;
            Hide(emailError);
            password.Clear();
            password.Focus();
            Say(status, "Enter your password, then select Sign in.");
        };
        row.Children.Add(forgotLink);
        body.Children.Add(row);

        // Enter always means Sign in, never Create account. Raising Click sends it through the
        // same busy guard.
        password.KeyDown += (_, e) => { if (e.Key == Key.Enter) signInButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent)); };
    }

    // ---- Signed in ----
    void ShowSignedIn() {
        body.Children.Add(Label("Signed in as"));
        body.Children.Add(new TextBlock { Text = account.Email ?? "—", FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
        if (ProGate.ShortId(account.AccountId) is { } shortId) body.Children.Add(Muted($"Account ID {shortId}"));

        body.Children.Add(Label("Plan"));
        var plan = new TextBlock { Text = "Checking…" };
        body.Children.Add(plan);

        // Only an explicit false shows the row; an unknown state stays hidden until the summary
        // arrives.
        var verifyRow = new WrapPanel { Margin = new Thickness(0, 8, 0, 0), Visibility = account.EmailVerified == false ? Visibility.Visible : Visibility.Collapsed };
        verifyRow.Children.Add(new TextBlock { Text = "Email not verified · ", Foreground = PanelStyle.Danger, VerticalAlignment = System.Windows.VerticalAlignment.Center });
        var verifyButton = new Button { Content = "Verify", Padding = new Thickness(10, 4, 10, 4) };
        verifyButton.Click += (_, _) => { verifying = true; status.Text = ""; Show(); };
        verifyRow.Children.Add(verifyButton);
        body.Children.Add(verifyRow);

        var row = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        var signOut = new Button { Content = "Sign out", Padding = new Thickness(10, 7, 10, 7) };
        signOut.Click += async (_, _) => await Run(async () => {
            await account.SignOutAsync();
            Say(status, "Signed out");
            Show();
        });
        row.Children.Add(signOut);
        body.Children.Add(row);

        // Not awaited, so the page renders with "Checking…" first.
        _ = LoadPlan(plan, verifyRow);
    }

    /// <summary>
    /// This runs outside Run, so it neither sets busy nor disables the panel.
    /// </summary>
    async Task LoadPlan(TextBlock plan, UIElement unverified) {
        try {
            var summary = await account.SummaryAsync();
            plan.Text = summary.Plan;
            // Pro may have just arrived, so refresh access now instead of waiting for the next sync.
            await AccountStore.Gate.RefreshAsync();
            // If that sync failed, the plan line names the cause rather than letting "Pro" read as verified
            // when it's only the last good answer.
            if (AccountStore.Gate is { Access: ProAccess.StaleUnknown, LastError: { } cause } && summary.Pro)
                plan.Text = summary.Plan + " · couldn't verify on this PC (" + (cause.Code ?? "error") + ")";
            unverified.Visibility = summary.EmailVerified ? Visibility.Collapsed : Visibility.Visible;
        } catch (AccountException ex) {
            // An ended session re-renders as signed out before the message is shown.
            if (ex.SessionEnded) { Show(); Say(status, ex.Message); return; }
            plan.Text = "Unavailable";
            Say(status, ex.Message);
            // When offline, the retry is available without a restart or a sign-out.
            if (ex.IsOffline) OfferRetry(() => { status.Text = ""; Show(); return Task.CompletedTask; });
        }
    }

    // ---- Enter your 6-digit code ----
    // Typed or pasted digits are normalized, and the sixth digit submits the code. A rejected code clears
    // the box; an expired or locked one points to Resend code when it's available.
    void ShowCode() {
        body.Children.Add(new TextBlock { Text = "Enter the 6-digit code we sent to " + account.Email, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 6) });
        // A paste longer than 32 characters is cut to its first 32 before the normalization pass
        // sees it.
        var code = new TextBox { Padding = new Thickness(6), FontSize = 20, Width = 160, HorizontalAlignment = HorizontalAlignment.Left, MaxLength = 32 };
        code.InputScope = new InputScope { Names = { new InputScopeName(InputScopeNameValue.Number) } };
        AutomationName(code, "Verification code");
        var codeError = FieldError();

        // The normalization pass and the failure reset below both change the text, which raises
        // TextChanged too; without this guard a rejected code would instantly re-enter verification.
        bool normalizing = false;
        Action<AccountException> onCodeError = ex => {
            // Clear raises TextChanged; the guard stops that from being read as new input.
            normalizing = true;
            code.Clear();
            normalizing = false;
            if (ex.Field == "code") Say(codeError, ex.Message);
            else Say(status, ex.Message);
            bool spent = ex.Code is "verification_code_expired" or "verification_code_locked";
            if (resend is not null) resend.FontWeight = spent ? FontWeights.Bold : FontWeights.Normal;
            // Resend gets focus only once its cooldown has ended; otherwise the code box does.
            if (spent && resend is not null && resend.IsEnabled) resend.Focus();
            else code.Focus();
        };
        code.TextChanged += async (_, _) => {
            if (normalizing) return;
            Hide(codeError);
            // IsAsciiDigit skips digits from other scripts, and Take(6) drops extra ones, so
            // "Code: 123 456 7" becomes "123456".
            string digits = new(code.Text.Where(char.IsAsciiDigit).Take(6).ToArray());
            if (digits != code.Text) {  // Paste normalization: "Code: 123 456" becomes 123456
                normalizing = true;
                code.Text = digits;
                code.CaretIndex = digits.Length;
                normalizing = false;
            }
            if (digits.Length < 6) return;
            bool verified = false;
            // Run swallows AccountException and returns early when busy, so this flag is the only
            // sign that verification succeeded.
            await Run(async () => { await account.VerifyEmailAsync(digits); verified = true; }, onCodeError);
            if (verified) {
                verifying = false;
                Say(status, "Email verified");
                Show();
            }
        };
        body.Children.Add(code);
        body.Children.Add(codeError);
        body.Children.Add(Muted("You can verify later. Subscribing needs a verified email."));

        var row = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        resend = new Button { Padding = new Thickness(10, 7, 10, 7), Margin = new Thickness(0, 0, 8, 0) };
        resend.Click += async (_, _) => await Run(() => ResendCodeAsync(code));
        row.Children.Add(resend);
        var later = new Button { Content = "Later", Padding = new Thickness(10, 7, 10, 7) };
        later.Click += (_, _) => { verifying = false; status.Text = ""; Show(); };
        row.Children.Add(later);
        body.Children.Add(row);
        UpdateResend();
        // Focus once the panel has joined the tree: the code box is what this mode is for.
        Dispatcher.BeginInvoke(() => code.Focus(), DispatcherPriority.Input);
    }

    void UpdateResend() {
        if (resend is null) return;
        // Ceiling keeps the button disabled through the last fraction, so 29.2s left reads "30s"
        // and 0.4s reads "1s". An unset resendAllowedAt is far in the past and enables it at once.
        int seconds = (int)Math.Ceiling((resendAllowedAt - DateTimeOffset.UtcNow).TotalSeconds);
        resend.IsEnabled = seconds <= 0;
        // The ticker runs only while a countdown is showing.
        if (seconds <= 0) ticker.Stop(); else ticker.Start();
        resend.Content = seconds > 0 ? $"Resend code ({seconds}s)" : "Resend code";
    }

    // Creates a button that runs work; onError lets a failure be shown next to the field it belongs to,
    // such as an email or password error.
    Button Action(Panel row, string title, Func<Task> work, PasswordBox password, string done, Action<AccountException> onError) {
        var button = SmallButton(title);
        button.Click += async (_, _) => await Run(async () => {
            await work();
            // Runs only on success. A failed attempt keeps the password, except
            // invalid_credentials, which OnError clears.
            password.Clear();     // never leave a credential sitting in a hidden page
            Show();
            Say(status, done);
        }, onError);
        row.Children.Add(button);
        return button;
    }

    // Errors on this panel are plain sentences. `onError` lets a field action (see Action) name the
    // field it failed on instead of repeating that the form was wrong.
    async Task Run(Func<Task> work, Action<AccountException>? onError = null) {
        // A click while another action runs is dropped, not queued. Disabling the whole panel also
        // disables the retry button and the code box.
        if (busy) return;
        busy = true;
        IsEnabled = false;
        retry.Visibility = Visibility.Collapsed;
        status.Text = "Working…";
        try {
            await work();
        } catch (AccountException ex) {
            // Enabled again first: a disabled panel gives no field focus, and a disabled resend
            // button reads as still cooling down.
            IsEnabled = true;
            // Clears "Working…" before the error is routed, so a field error isn't shown beside a
            // stale progress line.
            status.Text = "";
            if (ex.SessionEnded) { Show(); Say(status, ex.Message); }
            else if (ex.Code == "email_verification_required" && account.IsSignedIn) { verifying = true; Show(); Say(status, ex.Message); }
            else if (onError is not null) onError(ex);
            else Say(status, ex.Message);
            // This runs after the branches above, because the Show() calls in them collapse the
            // retry button. Retry replays the same work with the same error routing.
            if (ex.IsOffline) OfferRetry(() => Run(work, onError));
        } finally {
            busy = false;
            IsEnabled = true;
        }
    }

    void OfferRetry(Func<Task> work) { retryWork = work; retry.Visibility = Visibility.Visible; }

    static void Say(TextBlock target, string text) {
        target.Text = text;
        target.Visibility = Visibility.Visible;
        // The peer can be null; then the text still changes but nothing is announced.
        UIElementAutomationPeer.CreatePeerForElement(target)?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }

    static void Hide(TextBlock error) { error.Text = ""; error.Visibility = Visibility.Collapsed; }

    static TextBlock Live(TextBlock block) {
        // Assertive makes screen readers announce changes right away instead of waiting for a
        // pause.
        AutomationProperties.SetLiveSetting(block, AutomationLiveSetting.Assertive);
        return block;
    }

    static TextBlock FieldError() {
        return Live(new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = PanelStyle.Danger, Margin = new Thickness(0, 4, 0, 0), Visibility = Visibility.Collapsed });
    }

    static Button SmallButton(string title) => new() { Content = title, Padding = new Thickness(10, 7, 10, 7), Margin = new Thickness(0, 0, 8, 0) };
    static TextBlock Label(string text) => new() { Text = text, Margin = new Thickness(0, 8, 0, 4) };
    static TextBlock Muted(string text) => new() { Text = text, TextWrapping = TextWrapping.Wrap, Foreground = System.Windows.Media.Brushes.DimGray, Margin = new Thickness(0, 4, 0, 0) };
    static void AutomationName(DependencyObject element, string name) => AutomationProperties.SetName(element, name);
}
