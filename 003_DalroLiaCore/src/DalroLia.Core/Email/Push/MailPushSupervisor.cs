/*
 * Keeps one account's push connection alive in a loop. While offline, it waits for a network
 * change event. Once online, it connects, resets the backoff and calls the change callback with
 * PushTrigger.None to catch up. It then alternates between IDLE (or delay plus poll) and reporting
 * changes with the matching trigger. Any failure is logged and followed by the backoff delay if
 * still online, then a reconnect. The session is disposed whenever a connection attempt ends, and
 * cancelling the token ends RunAsync.
 */
using DalroLia.Core.Diagnostics;

namespace DalroLia.Core.Email.Push;

/// <summary>
/// Hält die Push-Verbindung eines Kontos am Leben: verbinden, nachholen, dann per IDLE warten (oder im
/// Polling-Intervall abfragen) und jede Änderung melden. Bricht die Verbindung ab, wird nach
/// <see cref="ReconnectBackoff"/> neu verbunden; offline wird auf das Netz gewartet.
/// </summary>
public sealed class MailPushSupervisor
{
    private readonly IMailPushConnector _connector;
    private readonly INetworkStatus _network;
    private readonly Func<PushTrigger, CancellationToken, Task> _onChange;
    private readonly ReconnectBackoff _backoff;
    private readonly MailPushOptions _options;
    /// <summary>
    /// Defaults to Task.Delay and is used for both poll waits and backoff waits, so passing a
    /// different delay function replaces all timing.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly string _source;

    public MailPushSupervisor(
        IMailPushConnector connector,
        INetworkStatus network,
        Func<PushTrigger, CancellationToken, Task> onChange,
        ReconnectBackoff backoff,
        MailPushOptions options,
        Func<TimeSpan, CancellationToken, Task>? delay,
        string source)
    {
        _connector = connector;
        _network = network;
        _onChange = onChange;
        _backoff = backoff;
        _options = options;
        _delay = delay ?? Task.Delay;
        _source = source;
    }

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            if (!_network.IsOnline)
            {
                await WaitOnlineAsync(cancellationToken).ConfigureAwait(false);
                // Loops back so that cancellation and IsOnline are checked again. WaitOnlineAsync
                // also returns silently on cancellation.
                continue;
            }

            try
            {
                await using var session = await _connector.ConnectAsync(cancellationToken).ConfigureAwait(false);
                // Reset only after a successful connect, so repeated failures keep doubling. With
                // Default() the waits are 2 s, 4 s, 8 s and so on, capped at 5 min.
                _backoff.Reset();
                // Exceptions thrown by the callback land in the general catch below and cause a
                // reconnect, just like connection errors.
                await _onChange(PushTrigger.None, cancellationToken).ConfigureAwait(false);
                while (!cancellationToken.IsCancellationRequested)
                {
                    bool changed;
                    PushTrigger trigger;
                    if (session.SupportsIdle)
                    {
                        // Returns after at most IdleRenewInterval. A false result simply re-enters
                        // IDLE on the next pass.
                        changed = await session.IdleAsync(_options.IdleRenewInterval, cancellationToken).ConfigureAwait(false);
                        trigger = PushTrigger.Idle;
                    }
                    else
                    {
                        // Waits before polling, so the first poll after connecting comes one full
                        // interval after the catch-up call.
                        await _delay(_options.PollInterval, cancellationToken).ConfigureAwait(false);
                        changed = await session.PollAsync(cancellationToken).ConfigureAwait(false);
                        trigger = PushTrigger.Poll;
                    }
                    if (changed)
                    {
                        await _onChange(trigger, cancellationToken).ConfigureAwait(false);
                    }
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Applies only when this run's token was cancelled. A cancellation exception from
                // any other source is handled as a broken connection.
                return;
            }
            catch (Exception ex)
            {
                AppLog.Warning(_source, $"Push-Verbindung unterbrochen: {ex.Message}");
                // When offline, the backoff is neither waited for nor advanced. The next pass goes
                // straight to WaitOnlineAsync.
                if (_network.IsOnline)
                {
                    try { await _delay(_backoff.Next(), cancellationToken).ConfigureAwait(false); }
                    catch (OperationCanceledException) { return; }
                }
            }
        }
    }

    private async Task WaitOnlineAsync(CancellationToken cancellationToken)
    {
        // Continuations run asynchronously, so resuming the waiter does not run inside the code
        // that raises the Changed event.
        var online = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnChanged(object? sender, bool isOnline)
        {
            if (isOnline) online.TrySetResult();
        }

        // Subscribes before checking IsOnline, so a switch to online between the check and the
        // await is not missed.
        _network.Changed += OnChanged;
        try
        {
            if (_network.IsOnline) return;
            await online.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Unsubscribes on every exit: when already online, when the event fires, or on
            // cancellation.
            _network.Changed -= OnChanged;
        }
    }
}
