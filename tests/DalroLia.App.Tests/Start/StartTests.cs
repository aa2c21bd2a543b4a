/*
 * Starts the app off Windows by calling App's private ConfigureServices through reflection and
 * preparing the local store. It then resolves every listed service from the container and checks
 * the undo-send controller's hold and cancel cycle. XDG_DATA_HOME is pointed at a temporary folder
 * for each test and restored in Dispose, because the variable is process-wide.
 */
using System.Reflection;
using DalroLia.App.Services;
using DalroLia.Core.Ai;
using DalroLia.Core.Automation;
using DalroLia.Core.Books;
using DalroLia.Core.Bulk;
using DalroLia.Core.Calendar;
using DalroLia.Core.Data;
using DalroLia.Core.Email;
using DalroLia.Core.Email.Push;
using DalroLia.Core.Modules;
using DalroLia.Core.Teams;
using DalroLia.Core.Vault;
using DalroLia.Infrastructure.Ai;
using DalroLia.Infrastructure.Email;
using DalroLia.Infrastructure.Secrets;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace DalroLia.App.Tests.Start;

/// <summary>The start as far as it runs off Windows: the container App builds, then the local store.</summary>
public sealed class StartTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("dalrolia-start-").FullName;
    /// <summary>
    /// Keeps the earlier value, which may be null, so Dispose can put it back for the other tests
    /// in the process.
    /// </summary>
    private readonly string? _dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    /// <summary>
    /// Sets XDG_DATA_HOME to the temp folder, so data written under it goes into the folder that
    /// Dispose deletes.
    /// </summary>
    public StartTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _folder);

    public void Dispose()
    {
        // Restoring comes before the delete, so the variable is reset even if the folder cannot be
        // removed.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public async Task Start_ContainerResolvesEveryRegisteredService_AndPreparesTheLocalStore()
    {
        // ConfigureServices is private and static, so it is called through reflection with no
        // target and no arguments, and its result is cast to IServiceProvider.
        var configure = typeof(App).GetMethod("ConfigureServices", BindingFlags.NonPublic | BindingFlags.Static)!;
        var services = (IServiceProvider)configure.Invoke(null, null)!;

        // The store is prepared before the settings round trip, and the file check right after it
        // shows that preparing created the database at the path AppDataPaths reports.
        await LocalStoreStartup.PrepareAsync(services);
        Assert.True(File.Exists(AppDataPaths.GetDatabasePath()));
        var settings = services.GetRequiredService<SettingsService>();
        await settings.SavePlainAsync("ui.theme", "dark");
        Assert.Equal("dark", await settings.GetPlainAsync("ui.theme"));

        // GetRequiredService throws when a type is not registered or cannot be built, so the loop
        // fails at the first such type in the array.
        foreach (var type in Registered)
        {
            Assert.NotNull(services.GetRequiredService(type));
        }
    }

    /// <summary>The undo-send window of the controller App registers.</summary>
    [Fact]
    public void HeldMessage_CanBeTakenBackOnlyOnce_AndTheNextMessageCanBeHeldAgain()
    {
        // Builds its own container through the same reflection call and takes only the controller
        // from it.
        var configure = typeof(App).GetMethod("ConfigureServices", BindingFlags.NonPublic | BindingFlags.Static)!;
        var undo = ((IServiceProvider)configure.Invoke(null, null)!).GetRequiredService<UndoSendController>();
        // Counts Changed events. The four calls up to the second Cancel raise it twice in total.
        var changes = 0;
        undo.Changed += (_, _) => changes++;
        var draft = Guid.NewGuid();
        var request = new ComposeMessageRequest { AccountId = Guid.NewGuid(), To = "anna@example.org", Subject = "Hallo" };

        Assert.True(undo.TryArm(request, draft));
        Assert.True(undo.IsHolding);
        // While a message is held, arming again is refused even for a different draft id, and
        // DraftId still names the first draft.
        Assert.False(undo.TryArm(request, Guid.NewGuid()));
        Assert.True(undo.Cancel());
        // Once the hold is cancelled, a second Cancel returns false.
        Assert.False(undo.Cancel());
        Assert.False(undo.IsHolding);
        // After the cancel the controller still reports the cancelled draft, has no error and has
        // raised Changed twice.
        Assert.Equal((draft, (string?)null, 2), (undo.DraftId, undo.Error, changes));

        // Once cancelled, the controller can hold a message again.
        Assert.True(undo.TryArm(request, draft));
        Assert.True(undo.Cancel());
    }

    /// <summary>Every service type App.xaml.cs registers.</summary>
    private static readonly Type[] Registered =
    [
        typeof(ISecretVault), typeof(SettingsService), typeof(IEmailCredentialStore), typeof(IEmailOAuthTokenProvider),
        typeof(IGraphTokenProvider), typeof(MailKitEmailTransport), typeof(IEmailTransport), typeof(IEmailSyncTransport),
        typeof(IEmailDraftTransport), typeof(IEmailConnectionTester), typeof(IMailDomainProbe), typeof(Func<VelrorixDbContext>),
        typeof(EmailAccountService), typeof(IEmailAccountService), typeof(Microsoft365AccountSource),
        typeof(IMicrosoft365AccountSource), typeof(IMicrosoft365CredentialSource), typeof(IEmailInboxService),
        typeof(IEmailDraftService), typeof(INetworkStatus), typeof(MailPushService), typeof(INotificationGate),
        typeof(MailNotificationService), typeof(IEmailMailboxTransport), typeof(IEmailMailActionService),
        typeof(IGraphMailFolderClient), typeof(IMailboxFolderService), typeof(IEmailSearchService),
        typeof(IEmailSignatureService), typeof(IRemoteContentTrustService), typeof(IContactService), typeof(IEmailSendService),
        typeof(IBulkMailSender), typeof(IBulkMailService), typeof(IAutomationAiDrafts), typeof(IAutomationService),
        typeof(ISnoozeService), typeof(IFollowUpService), typeof(IBlockedSenderService), typeof(ITextSnippetService),
        typeof(IGraphCalendarClient), typeof(IVaultRemoteProvider), typeof(IVaultService), typeof(UndoSendController),
        typeof(AutomationRunner), typeof(ITeamCollaborationService), typeof(IUnsubscribeHttpClient),
        typeof(IEmailUnsubscribeService), typeof(ILearningStore), typeof(IAiProviderResolver), typeof(ModelCatalogService),
        typeof(Core.Spelling.ISpellCorrectionClient), typeof(IReplySuggestionService), typeof(IConversationBriefService),
        typeof(IMailTranslationService), typeof(IPersonTimelineService), typeof(IBriefingService), typeof(SellenoSyncService),
        typeof(ICommandPaletteService), typeof(IGoogleCalendarClient), typeof(ICalendarService),
        typeof(IModuleConfigurationProbe), typeof(IModuleEnabledStore), typeof(IModuleActivationService),
        typeof(IMicrosoftGraphChatClient), typeof(ITeamsChatService), typeof(TeamsPollingService),
        typeof(IHtmlLibraryService), typeof(VelrorixDbContext),
    ];
}
