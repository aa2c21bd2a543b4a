using DalroLia.Core.Bulk;
using DalroLia.Core.Calendar;
using DalroLia.Core.Email;
using DalroLia.Core.Entities;
using DalroLia.Core.Teams;
using DalroLia.Infrastructure.Email;
using DalroLia.Stubs;
using Xunit;

namespace DalroLia.Tests.Outside;

/// <summary>
/// Jobs 11, 12 and 4 on a Microsoft 365 account, against the Graph stand-in: a date from a mail into the Outlook
/// calendar, a bulk campaign through sendMail, and mail folders through /me/mailFolders.
/// </summary>
public sealed class GraphMailTests : IDisposable
{
    private readonly OutsideStore _store = new();
    private readonly GraphStandIn _graph = new();
    private readonly EmailCredentialStore _credentials;
    private readonly EmailAccountService _accounts;
    private readonly Microsoft365AccountSource _m365;
    private readonly GraphSignIn _signIn;
    private readonly string _anna;

    public GraphMailTests()
    {
        // Anna signed in for Teams earlier: the calendar, mail and folder scopes are asked for when first needed.
        _anna = _graph.AddUser("Anna Berg", "anna@contoso.test", "User.Read", "Chat.ReadWrite");
        _credentials = new EmailCredentialStore(_store.Secrets, _store.Db);
        _accounts = new EmailAccountService(_store.Db, _credentials);
        _m365 = new Microsoft365AccountSource(_accounts, _credentials);
        _signIn = new GraphSignIn(_graph);
    }

    public void Dispose() => _store.Dispose();

    /// <summary>Anna's Microsoft 365 mail account, as the account page stores it after the Microsoft sign-in.</summary>
    internal static Task<Account> AddMicrosoftAccountAsync(EmailAccountService accounts, string address, string name)
        => accounts.AddAsync(new EmailAccountDraft
        {
            EmailAddress = address, DisplayName = name, Provider = AccountProvider.Ms365,
            CredentialKind = EmailCredentialKind.OAuth, OAuthClientId = "0c6f3e39-0000-4000-8000-da1201a00001",
            ImapHost = "outlook.office365.com", SmtpHost = "smtp.office365.com",
        });

    [Fact]
    public async Task ADateFoundInAMail_IsAddedToTheOutlookCalendar()
    {
        await AddMicrosoftAccountAsync(_accounts, "anna@contoso.test", "Anna Berg");
        var match = MailDateFinder.Find("Wir treffen uns am 12.03.2027 um 14:30 im Büro.", new DateTime(2027, 3, 1))!;
        var account = Assert.Single(await _m365.ListAsync());

        await new GraphCalendarClient(_signIn, new HttpClient(_graph))
            .CreateEventAsync((await _m365.GetCredentialsAsync(account))!, "Projekttreffen", match.Source, match.StartLocal, match.EndLocal);

        var created = Assert.Single(_graph.Events);
        Assert.Equal(("Projekttreffen", new DateTime(2027, 3, 12, 14, 30, 0), new DateTime(2027, 3, 12, 15, 30, 0), TimeZoneInfo.Local.Id),
            (created.Subject, created.Start, created.End, created.StartZone));
        Assert.Equal(_anna, created.OwnerId);
    }

    [Fact]
    public async Task ABulkCampaign_GoesOutThroughGraphSendMail_WithItsPlaceholdersFilled()
    {
        var account = await AddMicrosoftAccountAsync(_accounts, "anna@contoso.test", "Anna Berg");
        var bulk = Bulk();
        var table = new ImportedTable(["Name", "E-Mail"], [["Ben", "ben@fabrikam.test"], ["Cleo", "cleo@fabrikam.test"]]);
        var id = await bulk.CreateAsync(new BulkCampaignDraft
        {
            AccountId = account.Id, Name = "Einladung", Subject = "Einladung für {{Name}}", BodyHtml = "<p>Hallo {{Name}}</p>", RatePerMinute = 60,
        }, BulkPlan.Build(table, BulkPlan.GuessEmailColumn(table)).Recipients);

        await bulk.PrepareAccountAsync(account.Id);
        var done = await RunToEndAsync(bulk, id);

        Assert.Equal((2, 0), (done.Sent, done.Failed));
        Assert.Equal([("ben@fabrikam.test", "Einladung für Ben"), ("cleo@fabrikam.test", "Einladung für Cleo")],
            _graph.SentMail.Select(m => (Assert.Single(m.To), m.Subject)));
        Assert.All(_graph.SentMail, m => Assert.Equal(("anna@contoso.test", "HTML", false), (m.From, m.ContentType, m.SavedToSentItems)));
        Assert.Contains("Hallo Cleo", _graph.SentMail[1].Body);
    }

    [Fact]
    public async Task GraphThrottling_ParksTheRestOfTheCampaignWithTheReason()
    {
        var account = await AddMicrosoftAccountAsync(_accounts, "anna@contoso.test", "Anna Berg");
        var bulk = Bulk();
        var table = new ImportedTable(["E-Mail"], [["ben@fabrikam.test"], ["cleo@fabrikam.test"]]);
        var id = await bulk.CreateAsync(new BulkCampaignDraft { AccountId = account.Id, Subject = "Info", BodyHtml = "<p>Info</p>", RatePerMinute = 60 },
            BulkPlan.Build(table, 0).Recipients);
        await bulk.PrepareAccountAsync(account.Id);
        _graph.Throttle(1);

        var done = await RunToEndAsync(bulk, id);

        Assert.Equal((0, 2), (done.Sent, done.Failed));
        Assert.All(await bulk.GetRecipientsAsync(id), r => Assert.StartsWith("Versand blockiert: Graph 429 TooManyRequests", r.Error));
        Assert.Empty(_graph.SentMail);
    }

    [Fact]
    public async Task MailFolders_AreCreatedRenamedAndDeletedOnTheMicrosoftMailbox()
    {
        var account = await AddMicrosoftAccountAsync(_accounts, "anna@contoso.test", "Anna Berg");
        var creds = (await _credentials.TryGetAsync(account.Id))!;
        var folders = new GraphMailFolderClient(new HttpClient(_graph), _signIn);
        Assert.False(await folders.CanManageAsync(creds));

        await folders.CreateAsync(creds, "Projekte");
        Assert.True(await folders.CanManageAsync(creds));
        await folders.RenameAsync(creds, "projekte", "Projekte 2027");
        Assert.Contains("Projekte 2027", _graph.MailFolderPaths(_anna));
        var twice = await Assert.ThrowsAsync<GraphApiException>(() => folders.CreateAsync(creds, "Projekte 2027"));
        Assert.Equal((409, "ErrorFolderExists"), (twice.StatusCode, twice.Code));

        await folders.DeleteAsync(creds, "Projekte 2027");
        Assert.Contains("Deleted Items/Projekte 2027", _graph.MailFolderPaths(_anna));
        var gone = await Assert.ThrowsAsync<GraphApiException>(() => folders.RenameAsync(creds, "Projekte 2027", "X"));
        Assert.Equal(404, gone.StatusCode);
    }

    private BulkMailService Bulk()
    {
        var msal = new Lazy<MsalEmailOAuthTokenProvider>(() => new MsalEmailOAuthTokenProvider(_store.Secrets));
        var transport = new MailKitEmailTransport(new LazyEmailOAuthTokenProvider(() => msal.Value));
        var signatures = new EmailSignatureService(_store.Db);
        return new BulkMailService(_store.Db, new BulkMailSender(
            new TransportBulkMailSender(_credentials, transport, signatures),
            new GraphBulkMailSender(_credentials, _signIn, new HttpClient(_graph), signatures),
            _credentials));
    }

    private static async Task<BulkCampaignInfo> RunToEndAsync(BulkMailService bulk, Guid id)
    {
        using var run = new CancellationTokenSource();
        var loop = bulk.RunAsync(run.Token);
        await bulk.StartAsync(id);
        var campaign = (await bulk.GetAsync(id))!;
        for (var i = 0; campaign.Status != BulkCampaignStatus.Completed && i < 100; i++)
        {
            await Task.Delay(100);
            campaign = (await bulk.GetAsync(id))!;
        }
        run.Cancel();
        await loop;
        return campaign;
    }
}
