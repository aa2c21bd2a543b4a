namespace DalroLia.Core.Email.Push;

/// <summary>Netzwerkverfügbarkeit; meldet Wechsel zwischen online und offline.</summary>
public interface INetworkStatus
{
    bool IsOnline { get; }

    /// <summary>
    /// The argument is the new online state. MailPushSupervisor only reacts to true.
    /// </summary>
    event EventHandler<bool>? Changed;
}
