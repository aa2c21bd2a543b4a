namespace DalroLia.Core.Email.Push;

/// <summary>Öffnet die Push-Verbindung eines Kontos.</summary>
public interface IMailPushConnector
{
    /// <summary>
    /// The caller owns the returned session. MailPushSupervisor disposes it with await using on
    /// every reconnect cycle.
    /// </summary>
    Task<IMailPushSession> ConnectAsync(CancellationToken cancellationToken);
}

/// <summary>Eine offene Push-Verbindung: wartet per IDLE oder fragt ab, ob neue Nachrichten da sind.</summary>
public interface IMailPushSession : IAsyncDisposable
{
    /// <summary>
    /// When false, the supervisor waits its own poll interval and calls PollAsync instead of
    /// IdleAsync.
    /// </summary>
    bool SupportsIdle { get; }

    /// <summary>Wartet höchstens <paramref name="maxDuration"/>; <c>true</c>, wenn neue Nachrichten kamen.</summary>
    Task<bool> IdleAsync(TimeSpan maxDuration, CancellationToken cancellationToken);

    /// <summary>Fragt einmal ab; <c>true</c>, wenn neue Nachrichten kamen.</summary>
    Task<bool> PollAsync(CancellationToken cancellationToken);
}
