namespace DalroLia.Core.Email;

/// <summary>Abbestellen eines Newsletters über seine List-Unsubscribe-Header.</summary>
public interface IEmailUnsubscribeService
{
    Task<UnsubscribeResult> UnsubscribeAsync(Guid messageId, CancellationToken cancellationToken = default);
}
