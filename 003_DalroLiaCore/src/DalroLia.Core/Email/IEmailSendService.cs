using DalroLia.Core.Entities;

namespace DalroLia.Core.Email;

/// <summary>Versand einer verfassten Mail über das Konto.</summary>
public interface IEmailSendService
{
    Task<MessageEntity> SendAsync(ComposeMessageRequest request, CancellationToken cancellationToken = default);
}
