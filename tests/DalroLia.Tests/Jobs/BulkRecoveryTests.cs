using DalroLia.Core.Bulk;
using DalroLia.Core.Email;
using DalroLia.Infrastructure.Email;
using DalroLia.Tests.Mail;

namespace DalroLia.Tests.Jobs;

/// <summary>
/// Bulk mail and the start: a campaign left running when the app ended is sent by the next start; a paused one
/// is not, and cancelling it skips its open recipients.
/// </summary>
public sealed class BulkRecoveryTests
{
    [Fact]
    public async Task RunningCampaign_IsSentAfterARestart_APausedOneWaits_AndCancelSkipsItsRest()
    {
        await using var rig = new MailRig();
        var alice = await rig.AddAccountAsync();
        var anna = MailRig.NewAddress("anna");
        var tag = Guid.NewGuid().ToString("N")[..8];
        var table = new ImportedTable(["Name", "E-Mail"], [["Anna", anna]]);
        var id = await rig.Bulk.CreateAsync(new BulkCampaignDraft
        {
            AccountId = alice.Id, Name = "Rundbrief", Subject = "Rundbrief {{Name}} " + tag, BodyHtml = "<p>Hallo {{Name}}</p>", RatePerMinute = 60,
        }, BulkPlan.Build(table, BulkPlan.GuessEmailColumn(table)).Recipients);
        await rig.Bulk.StartAsync(id); // no send loop ran before the app ended
        var paused = await rig.Bulk.CreateAsync(new BulkCampaignDraft
        {
            AccountId = alice.Id, Name = "Später", Subject = "Später " + tag, BodyHtml = "<p>Hallo</p>", RatePerMinute = 60,
        }, BulkPlan.Build(table, BulkPlan.GuessEmailColumn(table)).Recipients);
        // The start time is already past, so only the pause keeps this campaign from sending.
        await rig.Bulk.ScheduleAsync(paused, DateTimeOffset.UtcNow.AddMinutes(-1));
        await rig.Bulk.PauseAsync(paused);

        // The next start, as App.xaml.cs runs it: a fresh service on the same store, RecoverAsync, then RunAsync.
        var restarted = new BulkMailService(rig.Db, new BulkMailSender(
            new TransportBulkMailSender(rig.Credentials, rig.Transport, rig.Signatures),
            new GraphBulkMailSender(rig.Credentials, rig.GraphTokens, new HttpClient(), rig.Signatures),
            rig.Credentials));
        // RecoverAsync must find the running campaign, or RunAsync would not send it.
        await restarted.RecoverAsync();
        using var run = new CancellationTokenSource();
        var loop = restarted.RunAsync(run.Token);

        // The placeholder {{Name}} is filled from the imported row, giving "Anna".
        Assert.Single(await MailRig.WaitOnServerAsync(anna, "INBOX", "Rundbrief Anna " + tag));
        // This polls at most 100 times, 100 ms apart (about 10 seconds), for the status to reach
        // Completed.
        for (var i = 0; i < 100 && (await restarted.GetAsync(id))!.Status != BulkCampaignStatus.Completed; i++)
            await Task.Delay(100);
        Assert.Equal((BulkCampaignStatus.Completed, 1), ((await restarted.GetAsync(id))!.Status, (await restarted.GetAsync(id))!.Sent));
        // The paused campaign still holds its one recipient as pending.
        Assert.Equal((BulkCampaignStatus.Paused, 1), ((await restarted.GetAsync(paused))!.Status, (await restarted.GetAsync(paused))!.Pending));

        await restarted.CancelAsync(paused);
        Assert.Equal(BulkCampaignStatus.Cancelled, (await restarted.GetAsync(paused))!.Status);
        Assert.Equal(BulkRecipientStatus.Skipped, Assert.Single(await restarted.GetRecipientsAsync(paused)).Status);
        // The loop is stopped and awaited before the rig is disposed.
        run.Cancel();
        await loop;
    }
}
