/*
 * Runs a background loop that waits 10 seconds after Start and then runs one pass every 30
 * seconds. Each pass sends due scheduled messages, collects snoozed mails and follow-ups whose
 * time has passed, and raises SnoozeWoke or FollowUpDue with them. Start and DisposeAsync share
 * the cancellation source and loop task; a non-null source means the loop is running. The snooze
 * and follow-up services are optional and are skipped when null.
 */
using DalroLia.Core.Diagnostics;
using DalroLia.Core.Email;

namespace DalroLia.Core.Automation
{
    /// <summary>
    /// Regelmäßiger Lauf der Automatisierungen im Hintergrund: alle
    /// <see cref="Interval"/> werden fällige geplante Nachrichten verschickt
    /// und fällige zurückgestellte Mails sowie Nachverfolgungen gemeldet.
    /// </summary>
    public sealed class AutomationRunner : IAsyncDisposable
    {
        public static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);

        private readonly IAutomationService _automation;
        private readonly ISnoozeService? _snooze;
        private readonly IFollowUpService? _followUps;
        private CancellationTokenSource? _cts;
        private Task? _loop;

        public AutomationRunner(
            IAutomationService automation,
            ISnoozeService? snooze = null,
            IFollowUpService? followUps = null)
        {
            _automation = automation;
            _snooze = snooze;
            _followUps = followUps;
        }

        /// <summary>Zurückgestellte Mails, deren Zeit abgelaufen ist.</summary>
        public event EventHandler<IReadOnlyList<NewMailInfo>>? SnoozeWoke;

        /// <summary>Nachverfolgungen, die fällig geworden sind.</summary>
        public event EventHandler<IReadOnlyList<NewMailInfo>>? FollowUpDue;

        /// <summary>Startet die Schleife einmalig, kurz nach dem Start, dann regelmäßig.</summary>
        public void Start()
        {
            // Repeated calls do nothing while a loop exists. Once DisposeAsync has cleared the
            // source, Start launches a fresh loop.
            if (_cts is not null)
            {
                return;
            }

            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            _loop = Task.Run(() => RunAsync(token));
        }

        private async Task RunAsync(CancellationToken token)
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(10), token).ConfigureAwait(false);

                // The do/while runs one pass right after the start delay and then one per tick.
                // PeriodicTimer coalesces missed ticks, so a slow pass does not cause a burst of
                // passes.
                using var timer = new PeriodicTimer(Interval);
                do
                {
                    try
                    {
                        await _automation.RunDueScheduledAsync(cancellationToken: token).ConfigureAwait(false);

                        // Zurückgestellte Mails wecken, deren Zeit um ist ...
                        if (_snooze is not null)
                        {
                            var woken = await _snooze.TakeDueAsync(DateTimeOffset.UtcNow, token).ConfigureAwait(false);
                            if (woken.Count > 0)
                            {
                                // Events fire on the loop's thread-pool thread and only for
                                // non-empty lists, so handlers must marshal to a UI thread
                                // themselves.
                                SnoozeWoke?.Invoke(this, woken);
                            }
                        }

                        // ... und fällige Nachverfolgungen melden.
                        if (_followUps is not null)
                        {
                            var due = await _followUps.TakeDueAsync(DateTimeOffset.UtcNow, token).ConfigureAwait(false);
                            if (due.Count > 0)
                            {
                                FollowUpDue?.Invoke(this, due);
                            }
                        }
                    }
                    catch (OperationCanceledException) when (token.IsCancellationRequested)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        AppLog.Warning("E-Mail", "Geplante Nachrichten konnten nicht geprüft werden: " + ex.Message);
                    }
                }
                while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false));
            }
            catch (OperationCanceledException)
            {
            }
        }

        public async ValueTask DisposeAsync()
        {
            if (_cts is null)
            {
                return;
            }

            // Cancelling interrupts the delay, the timer wait or the service call in progress.
            // Awaiting the loop then waits until the current pass has unwound.
            _cts.Cancel();
            try
            {
                if (_loop is not null)
                {
                    await _loop.ConfigureAwait(false);
                }
            }
            catch
            {
            }

            // The source is disposed only after the loop has ended. It is then set to null so a
            // second DisposeAsync returns early and Start can run again.
            _cts.Dispose();
            _cts = null;
        }
    }
}
