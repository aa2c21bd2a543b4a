using DalroLia.Core.Email;

namespace DalroLia.Core.Ai;

/// <summary>Lädt für die KI die vollständigen Mailtexte eines Threads über den Posteingang nach.</summary>
public sealed class InboxMessageBodyLoader : IMessageBodyLoader
{
    private readonly IEmailInboxService _inbox;

    public InboxMessageBodyLoader(IEmailInboxService inbox)
    {
        _inbox = inbox;
    }

    public Task EnsureBodiesAsync(Guid threadId, CancellationToken cancellationToken = default)
        => _inbox.EnsureBodiesAsync(threadId, cancellationToken);
}
