/*
 * Opens a long-lived IMAP connection on the inbox and wraps it in a session that reports newly
 * arrived mail. ConnectAsync fetches OAuth-ready credentials, connects, opens the inbox read-only
 * and hands the client to MailKitPushSession, which then owns it. The session watches the inbox
 * message count via CountChanged. When the count rises, it sets a shared flag and ends any running
 * IDLE by cancelling its done token. IdleAsync and PollAsync both read and clear that flag under
 * one lock, and DisposeAsync must be called to log out and release the client.
 */
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using DalroLia.Core.Email;
using DalroLia.Core.Email.Push;

namespace DalroLia.Infrastructure.Email;

/// <summary>
/// Öffnet eine langlebige, NICHT gepoolte IMAP-Verbindung für die Push-Erkennung.
/// </summary>
public sealed class MailKitPushConnector : IMailPushConnector
{
    private readonly EmailAccountCredentials _credentials;
    private readonly IEmailOAuthTokenProvider _tokens;

    public MailKitPushConnector(EmailAccountCredentials credentials, IEmailOAuthTokenProvider tokens)
    {
        _credentials = credentials;
        _tokens = tokens;
    }

    public async Task<IMailPushSession> ConnectAsync(CancellationToken cancellationToken)
    {
        var credentials = await MailKitConnection.WithOAuthTokenAsync(_credentials, _tokens, false, cancellationToken)
            .ConfigureAwait(false);
        var client = await MailKitConnection.ConnectImapAsync(credentials, cancellationToken).ConfigureAwait(false);
        // If opening the inbox fails, the client is disposed here because no session exists yet to
        // own it.
        try
        {
            await client.Inbox.OpenAsync(FolderAccess.ReadOnly, cancellationToken).ConfigureAwait(false);
            return new MailKitPushSession(client);
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }
}

/// <summary>
/// Langlebige IMAP-Push-Sitzung auf dem Posteingang: wartet per IDLE oder fragt per NOOP ab, ob neue
/// Nachrichten eingetroffen sind.
/// </summary>
public sealed class MailKitPushSession : IMailPushSession, IAsyncDisposable
{
    /// <summary>
    /// Caps the LOGOUT attempt so that disposing never hangs on a dead connection.
    /// </summary>
    private static readonly TimeSpan DisconnectTimeout = TimeSpan.FromSeconds(5);

    private readonly ImapClient _client;
    private readonly IMailFolder _inbox;
    private readonly object _gate = new();
    /// <summary>
    /// Baseline for spotting growth: an expunge from 10 to 9 sets nothing, and a later rise from 9
    /// to 10 counts as new mail.
    /// </summary>
    private int _lastCount;
    /// <summary>
    /// Set by the event handler and cleared by the next reader, so a change arriving between calls
    /// is not lost.
    /// </summary>
    private bool _changed;
    /// <summary>
    /// Token source of the IDLE currently running, or null outside IdleAsync. The handler cancels
    /// it to end the wait early.
    /// </summary>
    private CancellationTokenSource? _done;

    public MailKitPushSession(ImapClient client)
    {
        _client = client;
        _inbox = client.Inbox;
        // The inbox must already be open here for the count to be meaningful.
        _lastCount = _inbox.Count;
        _inbox.CountChanged += OnCountChanged;
    }

    public bool SupportsIdle => (_client.Capabilities & ImapCapabilities.Idle) != 0;

    public async Task<bool> IdleAsync(TimeSpan maxDuration, CancellationToken cancellationToken)
    {
        // When maxDuration elapses, this token ends the IDLE normally, and the method then returns
        // false unless a change arrived.
        using var done = new CancellationTokenSource(maxDuration);
        lock (_gate)
        {
            // Checked under the same lock that publishes _done, so a change can't slip in between
            // this check and the handler's cancel.
            if (_changed)
            {
                _changed = false;
                return true; // changed before idling — deliver without blocking
            }

            _done = done;
        }

        try
        {
            await _client.IdleAsync(done.Token, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            lock (_gate)
            {
                // Cleared before `using` disposes the source, so the handler never cancels a
                // disposed source after IDLE has ended.
                _done = null;
            }
        }

        return TakeChanged();
    }

    public async Task<bool> PollAsync(CancellationToken cancellationToken)
    {
        // Unsolicited server updates carried by the NOOP response raise CountChanged during this
        // call, so the flag is already set when it is read.
        await _client.NoOpAsync(cancellationToken).ConfigureAwait(false);
        return TakeChanged();
    }

    public async ValueTask DisposeAsync()
    {
        // Unhooked first so that disconnect-time updates no longer touch the session state.
        _inbox.CountChanged -= OnCountChanged;
        try
        {
            if (_client.IsConnected)
            {
                using var timeout = new CancellationTokenSource(DisconnectTimeout);
                await _client.DisconnectAsync(quit: true, timeout.Token).ConfigureAwait(false);
            }
        }
        catch
        {
            // ignore — best effort
        }
        finally
        {
            _client.Dispose();
        }
    }

    private bool TakeChanged()
    {
        lock (_gate)
        {
            var changed = _changed;
            _changed = false;
            return changed;
        }
    }

    private void OnCountChanged(object? sender, EventArgs e)
    {
        lock (_gate)
        {
            var count = _inbox.Count;
            if (count > _lastCount)
            {
                _changed = true;
                try
                {
                    _done?.Cancel();
                }
                catch (ObjectDisposedException)
                {
                }
            }

            // Always updated, including on decreases, so the next comparison starts from the
            // current count.
            _lastCount = count;
        }
    }
}
