namespace DalroLia.Core.Email.Push;

/// <summary>
/// Was einen Abruf ausgelöst hat. <see cref="None"/> ist der Nachholabruf nach dem (Wieder-)Verbinden:
/// er holt nach, was offline einging, ohne dafür zu benachrichtigen.
/// </summary>
public enum PushTrigger
{
    /// <summary>
    /// None follows every successful connect. Idle and Poll are sent only when the session reported
    /// new messages.
    /// </summary>
    None,
    Idle,
    Poll,
}
