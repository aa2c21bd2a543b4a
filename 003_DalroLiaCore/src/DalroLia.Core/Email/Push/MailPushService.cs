/*
 * Keeps one background push supervisor running per pushable mail account and raises MailArrived
 * when a push sync adds messages. RefreshAccountsAsync reads account ids from the database,
 * resolves stored credentials, and keeps those that CanPush accepts. It compares each account's
 * fingerprint with the running entry, stops removed or changed ones, then starts any account that
 * has no entry. RefreshAccountsAsync and StopAsync are serialized by one semaphore, and a lock on
 * the dictionary guards reads from ActiveAccounts.
 */
using DalroLia.Core.Data;
using DalroLia.Core.Diagnostics;
using DalroLia.Core.Entities;
using Microsoft.EntityFrameworkCore;

namespace DalroLia.Core.Email.Push;

/// <summary>
/// Haelt pro gepushtem Konto genau eine Verbindung offen (IMAP-IDLE oder Graph-Subscription) und holt beim
/// Push die neuen Mails ab. Die Zugangsdaten zieht sie sich selbst, damit der Aufrufer sie nicht ausliefern
/// muss.
/// </summary>
public sealed class MailPushService : IAsyncDisposable
{
    /// <summary>
    /// Called once per load, and the context is disposed right after the query, so no context
    /// outlives a refresh.
    /// </summary>
    private readonly Func<VelrorixDbContext> _dbFactory;
    private readonly IEmailCredentialStore _credentials;
    private readonly IEmailInboxService _inbox;
    private readonly Func<EmailAccountCredentials, IMailPushConnector> _connectorFactory;
    /// <summary>
    /// The string is only compared for equality with the running entry's value, and any difference
    /// forces a reconnect.
    /// </summary>
    private readonly Func<EmailAccountCredentials, string> _fingerprint;
    private readonly INetworkStatus _network;
    private readonly MailPushOptions _options;
    /// <summary>
    /// Passed through unchanged to every supervisor, null included.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task>? _delay;

    /// <summary>
    /// Lets only one refresh or stop run at a time, so two refreshes cannot both start a connection
    /// for the same id.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly Dictionary<Guid, Running> _running = new();
    private bool _disposed;

    public MailPushService(
        Func<VelrorixDbContext> dbFactory,
        IEmailCredentialStore credentials,
        IEmailInboxService inbox,
        Func<EmailAccountCredentials, IMailPushConnector> connectorFactory,
        Func<EmailAccountCredentials, string> fingerprint,
        INetworkStatus network,
        MailPushOptions? options = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
	        _dbFactory = dbFactory;
	        _credentials = credentials;
	        _inbox = inbox;
	        _connectorFactory = connectorFactory;
	        _fingerprint = fingerprint;
	        _network = network;
	        _options = options ?? new MailPushOptions();
	        _delay = delay;
    }

    /// <summary>
    /// Ausgeloest, sobald ein Push neue Mails gebracht hat.
    /// Wird im Push-Thread gefeuert: der Aufrufer soll nur ablegen, nicht selbst verarbeiten.
    /// </summary>
    public event EventHandler<MailArrivedEventArgs>? MailArrived;

    /// <summary>Konten, fuer die eine Verbindung besteht.</summary>
    public IReadOnlyCollection<Guid> ActiveAccounts
    {
        // Returns a copy taken under the lock, so callers can enumerate it while refreshes change
        // the dictionary.
        get { lock (_running) return _running.Keys.ToList(); }
    }

    /// <summary>
    /// Gleicht den Satz der Verbindungen gegen den der Push-faehigen Konten ab: neue Konten verbinden, entfernte
    /// und geaenderte abtrennen.
    /// </summary>
    public async Task RefreshAccountsAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Once disposal has completed, later refreshes start nothing.
            if (_disposed) return;

            var wanted = await LoadPushAccountsAsync(cancellationToken).ConfigureAwait(false);

            // Konto entfernt oder geaendert (anderer Fingerabdruck) -> neu verbinden.
            List<Running> stale;
            lock (_running)
            {
                // Example: running A has fingerprint "f1" but wanted A has "f2", and running B is
                // missing from wanted. Both are stale, while an unchanged C stays running.
                stale = _running
                    .Where(r => !wanted.TryGetValue(r.Key, out var a) || a.Fingerprint != r.Value.Fingerprint)
                    .Select(r => r.Value)
                    .ToList();
                foreach (var running in stale) _running.Remove(running.AccountId);
            }

            // Stoppen BEVOR sie ersetzt werden: sonst liefen zwei Verbindungen fuer dasselbe Konto.
            foreach (var running in stale) await running.StopAsync().ConfigureAwait(false);

            // Stale accounts that are still wanted were removed above, so this loop restarts them
            // with fresh credentials.
            foreach (var (id, account) in wanted)
            {
                lock (_running)
                {
                    if (_running.ContainsKey(id)) continue;
                    _running[id] = Start(id, account);
                }
            }
        }
        finally { _gate.Release(); }
    }

    public async Task StopAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            List<Running> all;
            lock (_running)
            {
                all = _running.Values.ToList();
                _running.Clear();
            }
            // Stops all supervisors concurrently. The first failure other than cancellation is
            // rethrown only after every stop has finished.
            await Task.WhenAll(all.Select(r => r.StopAsync())).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    public async ValueTask DisposeAsync()
    {
        // Waits for StopAsync to take and release the gate before setting the flag.
        await StopAsync().ConfigureAwait(false);
        _disposed = true;
    }

    private Running Start(Guid accountId, PushAccount account)
    {
        var source = AppLog.Sources.EmailAccount(account.Address);
        var cts = new CancellationTokenSource();

        var supervisor = new MailPushSupervisor(
            _connectorFactory(account.Credentials),
            _network,
            (trigger, ct) => OnChangeAsync(accountId, trigger, ct),
            ReconnectBackoff.Default(),
            _options,
            _delay,
            source);

        // Runs the supervisor loop off the caller's thread. The token is cancelled only by
        // Running.StopAsync.
        var task = Task.Run(() => supervisor.RunAsync(cts.Token));
        return new Running(accountId, account.Fingerprint, cts, task);
    }

    private async Task OnChangeAsync(Guid accountId, PushTrigger trigger, CancellationToken cancellationToken)
    {
        // Fetches at most Limit (20) new messages per trigger.
        var result = await _inbox.SyncNewAsync(accountId, Limit, cancellationToken).ConfigureAwait(false);
        if (result.MessagesAdded == 0) return;

        // Handler exceptions are logged here, so a failing subscriber cannot break the
        // supervisor's loop.
        try { MailArrived?.Invoke(this, new MailArrivedEventArgs { AccountId = accountId, Trigger = trigger, Result = result }); }
        catch (Exception ex) { AppLog.Error("E-Mail", "Push-Ereignis konnte nicht verarbeitet werden.", ex); }
    }

    /// <summary>Deckelt die Zahl der Mails je Abruf.</summary>
    private const int Limit = 20;

    /// <summary>
    /// Push-faehige Konten mit aus dem Speicher aufgeloesten Zugangsdaten.
    /// </summary>
    private async Task<Dictionary<Guid, PushAccount>> LoadPushAccountsAsync(CancellationToken cancellationToken)
    {
        List<(Guid Id, string AddressOrId)> rows;
        await using (var db = _dbFactory())
        {
            // Read-only query that returns only Ms365, Gmail and Imap accounts, and only their id
            // and address.
            var found = await db.Accounts.AsNoTracking()
                .Where(a => a.Provider == AccountProvider.Ms365 || a.Provider == AccountProvider.Gmail || a.Provider == AccountProvider.Imap)
                .Select(a => new { a.Id, a.AddressOrId })
                .ToListAsync(cancellationToken).ConfigureAwait(false);
            rows = found.Select(a => (a.Id, a.AddressOrId)).ToList();
        }

        var wanted = new Dictionary<Guid, PushAccount>();
        foreach (var (id, address) in rows)
        {
            var creds = await _credentials.TryGetAsync(id, cancellationToken).ConfigureAwait(false);
            // Accounts with no stored credentials are dropped silently, and any running connection
            // for them is stopped as stale.
            if (creds is null) continue;
            if (!CanPush(creds)) continue;
            // The fingerprint is computed once here and stored with the entry for the next refresh
            // to compare.
            wanted[id] = new PushAccount(address, creds, _fingerprint(creds));
        }
        return wanted;
    }

    /// <summary>
    /// Ob fuer das Konto eine Push-Verbindung moeglich ist: IMAP-Host gesetzt und Anmeldung per Passwort
    /// oder Microsoft-OAuth.
    /// </summary>
    public static bool CanPush(EmailAccountCredentials creds)
        => !string.IsNullOrWhiteSpace(creds.ImapHost)
           && (creds.Kind == EmailCredentialKind.ImapPassword
               || EmailAuthPolicy.UsesMicrosoftOAuth(creds));

    private sealed record PushAccount(string Address, EmailAccountCredentials Credentials, string Fingerprint);

    /// <summary>
    /// Owns the cancellation source and task of one account's supervisor. The fingerprint records
    /// which credentials it was started with.
    /// </summary>
    private sealed class Running
    {
        public Guid AccountId { get; }
        public string Fingerprint { get; }
        private readonly CancellationTokenSource _cts;
        private readonly Task _task;

        public Running(Guid accountId, string fingerprint, CancellationTokenSource cts, Task task)
        {
            AccountId = accountId; Fingerprint = fingerprint; _cts = cts; _task = task;
        }

        public async Task StopAsync()
        {
            // Cancels, then awaits the loop so that it has ended before the entry is replaced.
            // Cancellation is swallowed, other exceptions reach the caller, and the source is
            // always disposed.
            _cts.Cancel();
            try { await _task.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
            finally { _cts.Dispose(); }
        }
    }
}
