namespace DalroLia.Infrastructure.Email;

using MimeKit.Utils;
using DalroLia.Core.Email;

/// <summary>Transport des Demo-Kontos: liefert das Beispiel-Postfach und „versendet“, ohne einen Server zu berühren.</summary>
public sealed class DemoEmailTransport
{
    public Task<string> SendAsync(EmailAccountCredentials credentials, string fromAddress, string fromDisplay,
        ComposeMessageRequest request, string effectiveBcc, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        DalroLia.Core.Diagnostics.AppLog.Info(DalroLia.Core.Diagnostics.AppLog.Sources.EmailAccount(fromAddress),
            $"Demo-Konto: „{request.Subject}“ an {request.To} nicht versendet (kein Server).");
        return Task.FromResult("<" + MimeUtils.GenerateMessageId("demo.velrorix") + ">");
    }

    public Task<IReadOnlyList<FetchedEmailMessage>> FetchRecentAsync(EmailAccountCredentials credentials,
        string accountAddress, int maxMessages, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        IReadOnlyList<FetchedEmailMessage> newest = DemoEmailData.BuildSampleInbox(accountAddress)
            .OrderByDescending(m => m.SentAt)
            .Take(Math.Max(0, maxMessages))
            .OrderBy(m => m.SentAt)
            .ToList();
        return Task.FromResult(newest);
    }
}
