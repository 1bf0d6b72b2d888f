namespace Kept.Core;

// Who may use the panel. There is no licence key to validate: the answer is the
// account's verified subscription, and nothing else.
public sealed class ProGate
{
    private AccountClient account;
    private readonly Func<DateTimeOffset> now;
    private bool pending;
    private int generation;

    public ProGate(AccountClient account, Func<DateTimeOffset>? clock = null)
    {
        this.account = account;
        now = clock ?? (() => DateTimeOffset.UtcNow);
    }

    public SignedEntitlement? Entitlement { get; private set; }
    public ProAccess Access { get; private set; }
    public bool IsSignedIn => account.IsSignedIn;
    public AccountException? LastError { get; private set; }

    public string? Email => account.Email;
    public string? AccountId => account.AccountId;

    /// <summary>
    /// Any state other than Locked opens the panel.
    /// </summary>
    public bool AllowsPanel => Access != ProAccess.Locked;

    public event Action? Changed;

    public async Task RefreshAsync(CancellationToken cancel = default)
    {
        // Each call takes a new generation; a call finishing after a newer one started changes
        // nothing, so only the latest refresh sets state.
        var mine = ++generation;

        if (!account.IsSignedIn)
        {
            Entitlement = null;
            pending = false;
            LastError = null;
            Resolve();
            return;
        }

        Entitlement = account.CachedEntitlement(now());
        // The cached entitlement shows at once; pending is true only when nothing is cached.
        pending = Entitlement == null;
        Resolve();

        // An AccountException goes to LastError, and a cancellation not from the caller's token is
        // ignored; either way the cached entitlement stays. Cancelling through the token
        // propagates from here.
        try
        {
            var fresh = await account.LoadSignedEntitlementAsync(now(), cancel);
            if (mine == generation)
            {
                Entitlement = fresh;
                LastError = null;
            }
        }
        catch (AccountException error)
        {
            if (mine == generation)
            {
                LastError = error;
            }
        }
        catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
        {
        }

        if (mine != generation)
        {
            return;
        }

        if (!account.IsSignedIn)
        {
            // The account went away while the refresh was flying.
            Entitlement = null;
            LastError = null;
        }

        pending = false;
        Resolve();
    }

    // What the panel shows instead of an email address, so the same account can be
    // recognised without putting anyone's inbox on screen.
    public static string? ShortId(string? accountId) =>
        string.IsNullOrEmpty(accountId) ? null : accountId[..Math.Min(8, accountId.Length)];

    private void Resolve()
    {
        Access = ProAccessResolver.Resolve(Entitlement, pending, now());
        // Fires on every resolve: twice per signed-in refresh, once with the cached state and once
        // at the end.
        Changed?.Invoke();
    }
}
