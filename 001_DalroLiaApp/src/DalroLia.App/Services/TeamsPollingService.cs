using DalroLia.Core.Diagnostics;
using DalroLia.Core.Teams;

namespace DalroLia.App.Services;

/// <summary>
/// Holt Teams-Chats im Hintergrund regelmäßig ab (nur die primäre Instanz startet ihn), meldet jeden
/// Durchlauf über <see cref="Updated"/> und zeigt neue eingehende Nachrichten als Benachrichtigung.
/// </summary>
public sealed class TeamsPollingService
{
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(1);

    private readonly ITeamsChatService _teams;
    private readonly MailNotificationService _notifications;
    private int _started;

    public TeamsPollingService(ITeamsChatService teams, MailNotificationService notifications)
    {
        _teams = teams;
        _notifications = notifications;
    }

    /// <summary>Ein Durchlauf ist fertig; die Teams-Seite lädt daraufhin neu.</summary>
    public event EventHandler<TeamsSyncResult>? Updated;

    /// <summary>Startet die Schleife einmal; weitere Aufrufe tun nichts.</summary>
    public void Start()
    {
        if (Interlocked.Exchange(ref _started, 1) == 1)
        {
            return;
        }

        _ = Task.Run(RunAsync);
    }

    private async Task RunAsync()
    {
        using var timer = new PeriodicTimer(Interval);
        do
        {
            await PollOnceAsync().ConfigureAwait(false);
        }
        while (await timer.WaitForNextTickAsync().ConfigureAwait(false));
    }

    private async Task PollOnceAsync()
    {
        try
        {
            var status = await _teams.GetStatusAsync().ConfigureAwait(false);
            if (status.AccountCount == 0)
            {
                return;
            }

            var result = await _teams.SyncAsync().ConfigureAwait(false);
            Updated?.Invoke(this, result);
            if (result.NewIncoming.Count > 0)
            {
                await _notifications.ShowTeamsMessagesAsync(result.NewIncoming).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            AppLog.Warning("Teams", "Teams-Abruf im Hintergrund fehlgeschlagen: " + ex.Message);
        }
    }
}
