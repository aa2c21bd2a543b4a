/*
 * Tests DatabaseBootstrap on a SQLite file in a temporary folder. It covers a fresh start, an
 * older store that misses tables, a file that is not a database and is moved aside, and missing
 * columns being added with their values filled in. SaveAndReadARowInEverySetAsync is the shared
 * check: it saves at least one row for each entity type in the model, then requires every DbSet on
 * the context to return a row.
 */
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
        // Pooled connections keep the database file open, and an open file would make the folder
        // delete fail.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public async Task Start_CreatesStore_WhereEverySetSavesAndReadsARow()
    {
        // The resilient variant reports Ok when nothing had to be recovered.
        Assert.Equal(LocalStoreBootstrapResult.Ok, await DatabaseBootstrap.EnsureCreatedResilientAsync(DbPath));
        await SaveAndReadARowInEverySetAsync(DbPath);
    }

    [Fact]
    public async Task Start_OnAnOlderStore_MakesTheMissingTablesSoEverySetSavesAndReads()
    {
        // An older store holds only some tables: EnsureCreated leaves it alone and the
        // bootstrap SQL makes the rest, which must fit the model's columns.
        await DatabaseBootstrap.EnsureCreatedAsync(DbPath);
        await using (var db = DatabaseBootstrap.Create(DbPath))
        {
            foreach (var table in new[]
            {
                "CalendarEvents", "UnsubscribeAttempts", "Drafts", "TrustedSenders", "Contacts", "VaultCards",
                "ThreadSnoozes", "ThreadFollowUps", "BlockedSenders", "TextSnippets", "MailboxFolders", "TeamMembers",
                "ThreadTeamStates", "ThreadNotes", "AutomationRules", "ScheduledMessages", "AutomationLog",
                "ConversationBriefs", "PersonNotes", "VipSenders", "DeferredNotices", "BulkRecipients", "BulkCampaigns",
            })
            {
                // Dropping these tables leaves a store that has only the remaining ones, which is
                // the shape the bootstrap must complete.
                await db.Database.ExecuteSqlRawAsync($"DROP TABLE \"{table}\";");
            }
        }

        Assert.Equal(LocalStoreBootstrapResult.Ok, await DatabaseBootstrap.EnsureCreatedResilientAsync(DbPath));
        await SaveAndReadARowInEverySetAsync(DbPath);
    }

    private static async Task SaveAndReadARowInEverySetAsync(string path)
    {
        // Entities with foreign keys are built with their parent, either by navigation or by Id,
        // so every link points at a row saved in the same SaveChanges.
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

        await using (var db = DatabaseBootstrap.Create(path))
        {
            // Every other entity type in the model gets a default instance from its parameterless
            // constructor. A type is skipped only when a row of exactly that type is already in
            // the list.
            foreach (var type in db.Model.GetEntityTypes().Select(t => t.ClrType))
            {
                if (!rows.Any(r => r.GetType() == type))
                    rows.Add(Activator.CreateInstance(type)!);
            }
            db.AddRange(rows);
            await db.SaveChangesAsync();
        }

        await using (var db = DatabaseBootstrap.Create(path))
        {
            // Reflection finds every public DbSet<> property on the context. Passing set.Name as
            // the message makes a failure name the empty set.
            foreach (var set in typeof(VelrorixDbContext).GetProperties()
                         .Where(p => p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(DbSet<>)))
            {
                Assert.True(((IQueryable<object>)set.GetValue(db)!).Any(), set.Name);
            }

            // Date columns are compared and sorted in the store (calendar, scheduler).
            var upcoming = await db.CalendarEvents.Where(e => e.EndUtc >= DateTimeOffset.MinValue).OrderBy(e => e.StartUtc).ToListAsync();
            // Exactly one calendar event was added, so the query must return just that one.
            Assert.Single(upcoming);
        }
    }

    [Fact]
    public async Task Start_MovesAGarbageFileAside_AndMakesAWorkingStore()
    {
        // The file exists but is not a database, so opening it fails and the recovery path must
        // run.
        await File.WriteAllTextAsync(DbPath, "this is not a database, just some garbage text that fills the header");

        var result = await DatabaseBootstrap.EnsureCreatedResilientAsync(DbPath);

        // Recovery is reported as RecoveredAfterException. The old file is kept under a
        // ".corrupt-" name with its content intact, not deleted.
        Assert.Equal(LocalStoreBootstrapResult.RecoveredAfterException, result);
        var moved = Assert.Single(Directory.GetFiles(_folder, DatabaseBootstrap.DatabaseFileName + ".corrupt-*"));
        Assert.StartsWith("this is not a database", await File.ReadAllTextAsync(moved));
        // A write and a read on the new file prove the rebuilt store works.
        await using var db = DatabaseBootstrap.Create(DbPath);
        db.Settings.Add(new Setting { Key = "probe", ValueEncryptedOrPlain = "1" });
        await db.SaveChangesAsync();
        Assert.Equal(1, await db.Settings.CountAsync());
    }

    [Fact]
    public async Task EnsureCreated_AddsMissingColumnsToAnOldStore_AndBackfillsIsSeen()
    {
        // Rows are saved while every column still exists; then the columns are dropped to copy an
        // older install.
        await DatabaseBootstrap.EnsureCreatedAsync(DbPath);
        var account = new Account { AddressOrId = "anna@example.org" };
        var unreadThread = new ThreadEntity { Account = account, UnreadCount = 1 };
        var readThread = new ThreadEntity { Account = account, UnreadCount = 0 };
        var unreadIn = new MessageEntity { Thread = unreadThread, Direction = MessageDirection.In };
        var ownReply = new MessageEntity { Thread = unreadThread, Direction = MessageDirection.Out };
        var readIn = new MessageEntity { Thread = readThread, Direction = MessageDirection.In };
        await using (var db = DatabaseBootstrap.Create(DbPath))
        {
            db.AddRange(unreadIn, ownReply, readIn);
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
        }

        // The plain EnsureCreatedAsync, not the resilient one, must add the missing columns back.
        await DatabaseBootstrap.EnsureCreatedAsync(DbPath);

        await using (var db = DatabaseBootstrap.Create(DbPath))
        {
            // Backfill example: IsSeen becomes false only for the inbound message in the thread
            // with UnreadCount 1. The user's own reply in that thread and the inbound message in
            // the read thread become true.
            var seen = await db.Messages.ToDictionaryAsync(m => m.Id, m => m.IsSeen);
            Assert.False(seen[unreadIn.Id]);
            Assert.True(seen[ownReply.Id]);
            Assert.True(seen[readIn.Id]);
            Assert.Equal(1, (await db.Threads.SingleAsync(t => t.Id == unreadThread.Id)).UnreadCount);
            // Restored columns start out empty: no signature and no HTML body.
            Assert.Null((await db.Accounts.SingleAsync()).SignatureText);
            Assert.Equal(0, await db.Drafts.CountAsync(d => d.BodyHtml != null));
        }
    }
}
