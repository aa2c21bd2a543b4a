using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using DalroLia.Core.Bulk;
using DalroLia.Core.Email;
using DalroLia.Core.Entities;
using Xunit;

namespace DalroLia.Tests.Mail;

public sealed class UnsubscribeAndBulkTests
{
    private static async Task<Guid> NewsletterAsync(MailRig rig, Account account, string listUnsubscribe, string? post)
    {
        var subject = "Newsletter " + Guid.NewGuid().ToString("N")[..8];
        await MailRig.DeliverAsync(account.AddressOrId, subject, shape: m =>
        {
            m.Headers.Add("List-Unsubscribe", listUnsubscribe);
            if (post is not null) m.Headers.Add("List-Unsubscribe-Post", post);
        });
        await MailRig.WaitOnServerAsync(account.AddressOrId, "INBOX", subject);
        await rig.Inbox.SyncAccountAsync(account.Id);
        var thread = (await rig.Inbox.GetThreadsAsync(account.Id)).Single(t => t.Subject == subject);
        return (await rig.Inbox.GetThreadAsync(thread.Id))!.UnsubscribeMessageId!.Value;
    }

    [Fact]
    public async Task Unsubscribe_OneClickPostsToTheList_MailtoIsHandedToTheMailProgram()
    {
        await using var rig = new MailRig();
        var bob = await rig.AddAccountAsync();
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var posted = ServeOneRequestAsync(listener);

        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var oneClick = await NewsletterAsync(rig, bob, $"<https://127.0.0.1:{port}/abmelden?id=42>", "List-Unsubscribe=One-Click");
        var result = await rig.Unsubscribe.UnsubscribeAsync(oneClick);
        Assert.Equal(UnsubscribeAttemptStatus.Succeeded, result.Status);
        Assert.Equal(("POST /abmelden?id=42 HTTP/1.1", "List-Unsubscribe=One-Click"), await posted);
        listener.Stop();

        var mailto = await NewsletterAsync(rig, bob, "<mailto:abmelden@" + MailRig.Domain + "?subject=unsubscribe>", null);
        var byMail = await rig.Unsubscribe.UnsubscribeAsync(mailto);
        Assert.Equal(UnsubscribeMethod.Mailto, byMail.Method);
        Assert.StartsWith("mailto:abmelden@", byMail.LaunchUri);
        Assert.Equal(UnsubscribeAttemptStatus.Attempted, (await rig.Unsubscribe.GetLatestAttemptAsync(mailto))!.Status);
    }

    /// <summary>The list's HTTPS endpoint: answers one request with 200, under the test servers' trusted certificate.</summary>
    private static async Task<(string RequestLine, string Body)> ServeOneRequestAsync(TcpListener listener)
    {
        using var client = await listener.AcceptTcpClientAsync();
        using var certificate = X509Certificate2.CreateFromPemFile(MailRig.CertificatePath, MailRig.KeyPath);
        await using var tls = new SslStream(client.GetStream());
        await tls.AuthenticateAsServerAsync(certificate);
        using var reader = new StreamReader(tls, leaveOpen: true);
        var requestLine = await reader.ReadLineAsync() ?? string.Empty;
        var length = 0;
        for (var line = await reader.ReadLineAsync(); !string.IsNullOrEmpty(line); line = await reader.ReadLineAsync())
        {
            if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) length = int.Parse(line[15..].Trim());
        }

        var body = new char[length];
        await reader.ReadBlockAsync(body);
        await tls.WriteAsync("HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"u8.ToArray());
        return (requestLine, new string(body));
    }

    [Fact]
    public async Task BulkCampaign_TestSendThenTwoRecipients_TheRefusedOneFailsAndIsRetried()
    {
        await using var rig = new MailRig();
        var alice = await rig.AddAccountAsync();
        var anna = MailRig.NewAddress("anna");
        var tester = MailRig.NewAddress("test");
        var table = new ImportedTable(["Name", "E-Mail"], [["Anna", anna], ["Niemand", "nobody@" + MailRig.Domain]]);
        var plan = BulkPlan.Build(table, BulkPlan.GuessEmailColumn(table));
        var tag = Guid.NewGuid().ToString("N")[..8];
        var id = await rig.Bulk.CreateAsync(new BulkCampaignDraft
        {
            AccountId = alice.Id, Name = "Einladung", Subject = "Einladung {{Name}} " + tag,
            BodyHtml = "<p>Hallo {{Name}}</p>", RatePerMinute = 60,
        }, plan.Recipients);

        await rig.Bulk.SendTestAsync(id, tester);
        Assert.Single(await MailRig.WaitOnServerAsync(tester, "INBOX", "Einladung Anna " + tag));

        using var run = new CancellationTokenSource();
        var loop = rig.Bulk.RunAsync(run.Token);
        await rig.Bulk.StartAsync(id);
        var done = await WaitAsync(rig, id, c => c.Status == BulkCampaignStatus.Completed);
        Assert.Equal((1, 1), (done.Sent, done.Failed));
        Assert.Single(await MailRig.WaitOnServerAsync(anna, "INBOX", "Einladung Anna " + tag));
        var failed = (await rig.Bulk.GetRecipientsAsync(id)).Single(r => r.Status == BulkRecipientStatus.Failed);
        Assert.StartsWith("nobody@", failed.Address);
        Assert.StartsWith("Adresse abgelehnt", failed.Error);

        await rig.Bulk.RetryFailedAsync(id);
        var retried = await WaitAsync(rig, id, c => c.Status == BulkCampaignStatus.Completed);
        Assert.Equal((1, 1, 0), (retried.Sent, retried.Failed, retried.Pending));
        run.Cancel();
        await loop;
        Assert.Single(await MailRig.WaitOnServerAsync(anna, "INBOX", "Einladung Anna " + tag));
    }

    private static async Task<BulkCampaignInfo> WaitAsync(MailRig rig, Guid id, Func<BulkCampaignInfo, bool> done)
    {
        for (var i = 0; ; i++)
        {
            var campaign = (await rig.Bulk.GetAsync(id))!;
            if (done(campaign) || i == 300) return campaign;
            await Task.Delay(100);
        }
    }
}
