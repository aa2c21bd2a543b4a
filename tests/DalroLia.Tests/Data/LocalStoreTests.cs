using DalroLia.Core.Data;
using DalroLia.Core.Entities;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace DalroLia.Tests.Data;

public sealed class LocalStoreTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("dalrolia-store-").FullName;
    private string DbPath => Path.Combine(_folder, DatabaseBootstrap.DatabaseFileName);

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public async Task Start_CreatesStore_WhereEverySetSavesAndReadsARow()
    {
        Assert.Equal(LocalStoreBootstrapResult.Ok, await DatabaseBootstrap.EnsureCreatedResilientAsync(DbPath));

        var account = new Account { AddressOrId = "anna@example.org", Provider = AccountProvider.Imap };
        var thread = new ThreadEntity { Account = account, Channel = "email" };
        var message = new MessageEntity { Thread = thread, Direction = MessageDirection.In };
        var campaign = new BulkCampaignEntity { AccountId = account.Id };
        var rows = new List<object>
        {
            account, thread, message, campaign,
            new Attachment { Message = message },
            new AiSuggestion { Message = message },
            new DraftEntity { AccountId = account.Id },
            new SyncCursor { Account = account },
            new MailboxFolderEntity { AccountId = account.Id },
            new CalendarEvent { AccountId = account.Id },
            new BulkRecipientEntity { CampaignId = campaign.Id },
        };

        await using (var db = DatabaseBootstrap.Create(DbPath))
        {
            foreach (var type in db.Model.GetEntityTypes().Select(t => t.ClrType))
            {
                if (!rows.Any(r => r.GetType() == type))
                    rows.Add(Activator.CreateInstance(type)!);
            }
            db.AddRange(rows);
            await db.SaveChangesAsync();
        }

        await using (var db = DatabaseBootstrap.Create(DbPath))
        {
            var sets = typeof(VelrorixDbContext).GetProperties()
                .Where(p => p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(DbSet<>))
                .ToList();
            Assert.Equal(db.Model.GetEntityTypes().Count(), sets.Count);
            foreach (var set in sets)
                Assert.True(((IQueryable<object>)set.GetValue(db)!).Any(), set.Name);

            // Date columns are compared and sorted in the store (calendar, scheduler).
            var upcoming = await db.CalendarEvents.Where(e => e.EndUtc >= DateTimeOffset.MinValue).OrderBy(e => e.StartUtc).ToListAsync();
            Assert.Single(upcoming);
        }
    }

    [Fact]
    public async Task Start_MovesAGarbageFileAside_AndMakesAWorkingStore()
    {
        await File.WriteAllTextAsync(DbPath, "this is not a database, just some garbage text that fills the header");

        var result = await DatabaseBootstrap.EnsureCreatedResilientAsync(DbPath);

        Assert.Equal(LocalStoreBootstrapResult.RecoveredAfterException, result);
        var moved = Assert.Single(Directory.GetFiles(_folder, DatabaseBootstrap.DatabaseFileName + ".corrupt-*"));
        Assert.StartsWith("this is not a database", await File.ReadAllTextAsync(moved));
        await using var db = DatabaseBootstrap.Create(DbPath);
        db.Settings.Add(new Setting { Key = "probe", ValueEncryptedOrPlain = "1" });
        await db.SaveChangesAsync();
        Assert.Equal(1, await db.Settings.CountAsync());
    }

    [Fact]
    public async Task EnsureCreated_AddsMissingColumnsToAnOldStore_AndBackfillsIsSeen()
    {
        await DatabaseBootstrap.EnsureCreatedAsync(DbPath);
        Guid accountId = Guid.NewGuid(), unreadThread = Guid.NewGuid(), readThread = Guid.NewGuid();
        Guid unreadIn = Guid.NewGuid(), ownReply = Guid.NewGuid(), readIn = Guid.NewGuid();
        await using (var db = DatabaseBootstrap.Create(DbPath))
        {
            db.Accounts.Add(new Account { Id = accountId, AddressOrId = "anna@example.org" });
            await db.SaveChangesAsync();
            // Shape of an install from before these columns existed.
            foreach (var (table, column) in new[]
            {
                ("Messages", "IsSeen"), ("Messages", "IsFlagged"), ("Messages", "FolderKey"),
                ("Accounts", "SignatureText"), ("Threads", "Labels"), ("Drafts", "BodyHtml"),
            })
            {
                await db.Database.ExecuteSqlRawAsync($"ALTER TABLE \"{table}\" DROP COLUMN \"{column}\";");
            }
            await db.Database.ExecuteSqlRawAsync(
                """
                INSERT INTO "Threads" ("Id","Channel","ExternalId","SubjectOrTitle","ParticipantsJson","UnreadCount","IsNewsletter","AccountId")
                VALUES ({0},'email','t1','Offen','[]',1,0,{2}), ({1},'email','t2','Gelesen','[]',0,0,{2});
                """,
                unreadThread.ToString().ToUpperInvariant(), readThread.ToString().ToUpperInvariant(), accountId.ToString().ToUpperInvariant());
            foreach (var (id, threadId, direction) in new[] { (unreadIn, unreadThread, 0), (ownReply, unreadThread, 1), (readIn, readThread, 0) })
            {
                await db.Database.ExecuteSqlRawAsync(
                    """
                    INSERT INTO "Messages" ("Id","ThreadId","Channel","ExternalId","Direction","Subject","FromDisplay","FromAddress",
                        "ToAddresses","BodyText","BodyLoaded","SentAt","HasAttachments","IsNewsletter")
                    VALUES ({0},{1},'email',{0},{2},'','','','','',1,'2026-01-01 00:00:00+00:00',0,0);
                    """,
                    id.ToString().ToUpperInvariant(), threadId.ToString().ToUpperInvariant(), direction);
            }
        }

        await DatabaseBootstrap.EnsureCreatedAsync(DbPath);

        await using (var db = DatabaseBootstrap.Create(DbPath))
        {
            var seen = await db.Messages.ToDictionaryAsync(m => m.Id, m => m.IsSeen);
            Assert.False(seen[unreadIn]);
            Assert.True(seen[ownReply]);
            Assert.True(seen[readIn]);
            Assert.Equal(1, (await db.Threads.SingleAsync(t => t.Id == unreadThread)).UnreadCount);
            Assert.Null((await db.Accounts.SingleAsync()).SignatureText);
            Assert.Equal(0, await db.Drafts.CountAsync(d => d.BodyHtml != null));
        }
    }
}
