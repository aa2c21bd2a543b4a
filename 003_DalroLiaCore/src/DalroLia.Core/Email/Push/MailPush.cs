namespace DalroLia.Core.Email.Push;

/// <summary>
/// Push-Optionen: Erneuerung der IDLE-Verbindung und Polling-Intervall.
/// </summary>
public sealed class MailPushOptions
{
    /// <summary>IDLE-Verbindungen erneuern (25 Minuten).</summary>
    public TimeSpan IdleRenewInterval { get; init; } = TimeSpan.FromMinutes(25);

    /// <summary>Polling-Intervall als Fallback (3 Minuten).</summary>
    public TimeSpan PollInterval { get; init; } = TimeSpan.FromMinutes(3);
}

/// <summary>
/// Neuankunft von Mails für ein Konto.
/// </summary>
public sealed class MailArrivedEventArgs : EventArgs
{
    public Guid AccountId { get; init; }

    /// <summary>Auslöser; bei <see cref="PushTrigger.None"/> wird nicht benachrichtigt.</summary>
    public PushTrigger Trigger { get; init; }

    /// <summary>
    /// A trigger alone is not enough: without at least one unread mail in Result, no notification
    /// is shown.
    /// </summary>
    public bool ShouldNotify => Trigger != PushTrigger.None && Result.Unread.Count > 0;

    /// <summary>
    /// Defaults to an empty result, so ShouldNotify can read Result.Unread even when the sender set
    /// no result.
    /// </summary>
    public NewMailResult Result { get; init; } = new();
}
