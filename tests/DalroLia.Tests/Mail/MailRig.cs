/*
 * Builds the whole set of mail services on a fresh temporary folder with its own SQLite database
 * and secret vault, wired to the local Dovecot and Postfix test servers. Each test creates one rig
 * and adds accounts with AddAccountAsync. Static helpers deliver mail over plain SMTP on port 25,
 * open a mailbox over IMAPS on port 993, and poll a folder until mail with a given subject shows
 * up. Disposal closes the transport, clears SQLite's connection pools and deletes the temporary
 * folder.
 */
using DalroLia.Core.Bulk;
using DalroLia.Core.Data;
using DalroLia.Core.Email;
using DalroLia.Core.Email.Push;
using DalroLia.Core.Entities;
using DalroLia.Infrastructure.Email;
using DalroLia.Infrastructure.Secrets;
using DalroLia.Infrastructure.Teams;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit.Search;
using MailKit.Security;
using Microsoft.Data.Sqlite;
using MimeKit;

namespace DalroLia.Tests.Mail;

/// <summary>
/// The mail services joined as App.xaml.cs joins them, on a temporary SQLite file and vault, against the
/// Dovecot/Postfix servers of tests/servers (127.0.0.1, any name @dalrolia.test, password "secret").
/// </summary>
public sealed class MailRig : IAsyncDisposable
{
    public const string Domain = "dalrolia.test";
    public const string Password = "secret";

    /// <summary>The servers' certificate for 127.0.0.1, trusted on this machine by tests/servers/start-mail-servers.sh.</summary>
    public const string CertificatePath = "/etc/dovecot/private/dalrolia-mail.crt";
    public const string KeyPath = "/etc/dovecot/private/dalrolia-mail.key";

    /// <summary>
    /// Each rig gets its own temporary subdirectory, so the database and vault of one test never
    /// meet another's.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("dalrolia-mail-").FullName;

    public MailRig()
    {
        var dbPath = Path.Combine(_folder, "velrorix.db");
        // A constructor cannot await, so the schema is created synchronously before any service is
        // built.
        DatabaseBootstrap.EnsureCreatedAsync(dbPath).GetAwaiter().GetResult();
        // Db is a factory, and each call asks DatabaseBootstrap.Create for a context on the same
        // file.
        Db = () => DatabaseBootstrap.Create(dbPath);
        Vault = new DpapiSecretVault(Path.Combine(_folder, "secrets"));
        Credentials = new EmailCredentialStore(Vault, Db);
        // One Lazy MSAL provider backs both the mail OAuth token provider and the Graph token
        // provider. It is constructed only when msal.Value is first read.
        var msal = new Lazy<MsalEmailOAuthTokenProvider>(() => new MsalEmailOAuthTokenProvider(Vault));
        Tokens = new LazyEmailOAuthTokenProvider(() => msal.Value);
        GraphTokens = new LazyGraphTokenProvider(() => msal.Value);
        Transport = new MailKitEmailTransport(Tokens);
        Accounts = new EmailAccountService(Db, Credentials);
        Inbox = new EmailInboxService(Db, Credentials, Transport);
        Drafts = new EmailDraftService(Db, Credentials, Transport);
        Signatures = new EmailSignatureService(Db);
        Send = new EmailSendService(Db, Credentials, Transport, null, Signatures);
        Actions = new EmailMailActionService(Db, Credentials, Transport);
        Folders = new MailboxFolderService(Db, Credentials, Transport, new GraphMailFolderClient(new HttpClient(), GraphTokens));
        Search = new EmailSearchService(Db, Credentials, Transport);
        Unsubscribe = new EmailUnsubscribeService(Db, new UnsubscribeHttpClient());
        // Bulk sending gets a transport-based sender and a Graph-based sender, plus the credential
        // store. The restart test builds the same chain for its second service.
        Bulk = new BulkMailService(Db, new BulkMailSender(
            new TransportBulkMailSender(Credentials, Transport, Signatures),
            new GraphBulkMailSender(Credentials, GraphTokens, new HttpClient(), Signatures),
            Credentials));
    }

    public Func<VelrorixDbContext> Db { get; }
    public DpapiSecretVault Vault { get; }
    public EmailCredentialStore Credentials { get; }
    public IEmailOAuthTokenProvider Tokens { get; }
    public LazyGraphTokenProvider GraphTokens { get; }
    public MailKitEmailTransport Transport { get; }
    public EmailAccountService Accounts { get; }
    public EmailInboxService Inbox { get; }
    public EmailDraftService Drafts { get; }
    public EmailSignatureService Signatures { get; }
    public EmailSendService Send { get; }
    public EmailMailActionService Actions { get; }
    public MailboxFolderService Folders { get; }
    public EmailSearchService Search { get; }
    public EmailUnsubscribeService Unsubscribe { get; }
    public BulkMailService Bulk { get; }

    public string TempFolder => _folder;

    /// <summary>A fresh, empty mailbox on the test server.</summary>
    public static string NewAddress(string name = "t") => $"{name}{Guid.NewGuid():N}"[..16] + "@" + Domain;

    /// <summary>The account form's draft for an IMAP account at 127.0.0.1 with the app's default ports.</summary>
    public static EmailAccountDraft Draft(string address, string password = Password) => new()
    {
        EmailAddress = address,
        DisplayName = address.Split('@')[0],
        Provider = AccountProvider.Imap,
        ImapHost = "127.0.0.1",
        SmtpHost = "127.0.0.1",
        Password = password,
    };

    /// <summary>
    /// Without an address a new random mailbox is used, so no two accounts in a test share a
    /// mailbox.
    /// </summary>
    public async Task<Account> AddAccountAsync(string? address = null)
        => await Accounts.AddAsync(Draft(address ?? NewAddress()));

    /// <summary>Delivers a mail from outside (port 25, no login), as another server would.</summary>
    public static async Task DeliverAsync(string to, string subject, string body = "Hallo", string from = "sender@example.org",
        Action<MimeMessage>? shape = null)
    {
        var message = new MimeMessage();
        message.From.Add(MailboxAddress.Parse(from));
        message.To.Add(MailboxAddress.Parse(to));
        message.Subject = subject;
        message.Body = new TextPart("plain") { Text = body };
        // shape runs after the defaults are set, so a caller can replace or add headers such as
        // Message-ID or In-Reply-To.
        shape?.Invoke(message);
        using var smtp = new SmtpClient();
        await smtp.ConnectAsync("127.0.0.1", 25, SecureSocketOptions.None);
        await smtp.SendAsync(message);
        await smtp.DisconnectAsync(true);
    }

    /// <summary>Opens the account's mailbox on the server, to see what an action did there.</summary>
    public static async Task<ImapClient> OpenServerAsync(string address)
    {
        var imap = new ImapClient();
        // Uses TLS from the first byte, so the servers' certificate must be trusted on the machine
        // for the connection to succeed.
        await imap.ConnectAsync("127.0.0.1", 993, SecureSocketOptions.SslOnConnect);
        await imap.AuthenticateAsync(address, Password);
        return imap;
    }

    /// <summary>Waits until the server's folder holds a mail with this subject (delivery is asynchronous).</summary>
    public static async Task<IList<IMessageSummary>> WaitOnServerAsync(string address, string folder, string subject, int count = 1)
    {
        using var imap = await OpenServerAsync(address);
        // Polls up to 101 times with 100 ms pauses in between, so a mail that never arrives ends
        // the wait after about ten seconds plus IMAP time.
        for (var i = 0; ; i++)
        {
            // INBOX comes from the client's Inbox property, and any other folder is looked up by
            // name on each pass.
            var box = folder == "INBOX" ? imap.Inbox : await imap.GetFolderAsync(folder);
            await box.OpenAsync(FolderAccess.ReadOnly);
            var uids = await box.SearchAsync(SearchQuery.SubjectContains(subject));
            // On the last pass it returns whatever it found, even fewer than count, so the
            // caller's assertion shows the shortfall. With count 0 it returns on the first pass.
            if (uids.Count >= count || i == 100)
            {
                // An empty result is returned without a fetch. Otherwise flags and envelope are
                // fetched for the matching uids.
                return uids.Count == 0 ? [] : await box.FetchAsync(uids, MessageSummaryItems.Flags | MessageSummaryItems.Envelope);
            }

            // Closing before the pause makes the next pass reopen the folder and search it again.
            await box.CloseAsync();
            await Task.Delay(100);
        }
    }

    public async ValueTask DisposeAsync()
    {
        Transport.Dispose();
        // Pooled SQLite connections can keep the database file open, so the pools are cleared
        // before the folder is deleted.
        SqliteConnection.ClearAllPools();
        await Task.Yield();
        Directory.Delete(_folder, recursive: true);
    }
}
