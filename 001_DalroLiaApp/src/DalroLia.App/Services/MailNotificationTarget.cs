namespace DalroLia.App.Services;

/// <summary>Routing data from a Windows mail notification to the desktop shell.</summary>
public sealed record MailNotificationTarget(Guid AccountId, Guid? ThreadId);
