using System.Windows.Controls;
using Kept.Core;

namespace Kept.Windows;

// The code step's Resend code button.
sealed partial class AccountPanel {
    async Task ResendCodeAsync(TextBox code) {
        try {
            await account.ResendCodeAsync();
        } catch (AccountException ex) when (ex.RetryAfter is { } wait) {
            // Asked too soon: the button counts down the server's wait instead.
            resendAllowedAt = DateTimeOffset.UtcNow + wait;
            UpdateResend();
            throw;
        }
        // A new code restarts the countdown; the old one is no longer worth typing.
        resendAllowedAt = DateTimeOffset.UtcNow + AccountClient.ResendCooldown;
        UpdateResend();
        code.Clear();
        code.Focus();
        Say(status, "We sent a new code to " + account.Email + ".");
    }
}
