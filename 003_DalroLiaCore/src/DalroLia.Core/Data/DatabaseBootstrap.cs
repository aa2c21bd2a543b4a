/*
 * Opens the app's local SQLite store through Entity Framework Core and brings its schema up to the
 * shape the rest of the code expects. ConfigureSqlite builds the connection string and Create
 * wraps it in a new context. EnsureCreatedAsync uses such a context to let EF create a missing
 * schema, then runs idempotent CREATE ... IF NOT EXISTS statements and guarded ALTER TABLE calls
 * for the tables and columns that older files lack. EnsureCreatedResilientAsync wraps that step
 * with an integrity check; on a failed check or a matching exception it renames the database and
 * its side files aside and builds a fresh store. The static PoolingEnabled flag applies to every
 * context this class creates.
 */
using System.IO;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace DalroLia.Core.Data;

/// <summary>
/// Local database bootstrap for the single-user modular desktop mail client.
/// </summary>
public static class DatabaseBootstrap
{
    public const string AppFolderName = "DalroLia";
    public const string DatabaseFileName = "velrorix.db";

    /// <summary>
    /// Resolved on every call rather than stored here, so each null databasePath below goes through
    /// the same lookup.
    /// </summary>
    public static string GetDefaultDatabasePath()
        => AppDataPaths.GetDatabasePath();

    /// <summary>
    /// Pooling is great for concurrency, but a long-lived pooled handle can pin an
    /// old data file when the store is repaired or rebuilt in place.
    /// </summary>
    public static bool PoolingEnabled { get; set; } = true;

    /// <summary>
    /// Applies DalroLia SQLite defaults: shared cache so reader/writer contexts can
    /// talk through a consistent cache, and a bounded busy timeout so contention
    /// returns a transient error instead of a hard lock failure. Pooling keeps many
    /// short-lived scoped contexts cheap while staying bounded in count.
    /// </summary>
    public static DbContextOptionsBuilder<VelrorixDbContext> ConfigureSqlite(
        this DbContextOptionsBuilder<VelrorixDbContext> builder,
        string? databasePath = null)
    {
        // A null path falls back to the default location; an explicit path is used verbatim, so
        // another file can be opened through the same settings.
        var path = databasePath ?? GetDefaultDatabasePath();
        // PoolingEnabled is read here, when the options are built, so changing it later affects
        // only contexts configured afterwards. When it is true nothing is appended and the
        // provider's pooling default stays in force.
        var pooling = PoolingEnabled ? string.Empty : ";Pooling=False";
        // Default Timeout is in seconds, so a command that meets contention waits up to about 5
        // seconds before it fails. Example with pooling off and path p: "Data
        // Source=p;Cache=Shared;Default Timeout=5;Pooling=False".
        var connectionString = $"Data Source={path};Cache=Shared;Default Timeout=5{pooling}";
        // Returns the builder that UseSqlite hands back, so callers can keep chaining option
        // calls.
        return builder.UseSqlite(connectionString);
    }

    /// <summary>
    /// Each call builds fresh options and a new context. The caller owns the returned context and
    /// must dispose it, as every method here does with await using.
    /// </summary>
    public static VelrorixDbContext Create(string? databasePath = null)
    {
        var optionsBuilder = new DbContextOptionsBuilder<VelrorixDbContext>();
        // The return value is ignored because ConfigureSqlite configures this same builder, so its
        // Options already carry the SQLite settings.
        optionsBuilder.ConfigureSqlite(databasePath);
        return new VelrorixDbContext(optionsBuilder.Options);
    }

    /// <summary>
    /// Creates the local store, defending against a partially written or corrupt
    /// SQLite file. If the existing file cannot be opened or fails an integrity
    /// check, it is quarantined (renamed) out of the way and a fresh store is
    /// created, so a bad file can never trap or freeze the app.
    /// </summary>
    public static async Task<LocalStoreBootstrapResult> EnsureCreatedResilientAsync(
        string? databasePath = null,
        CancellationToken cancellationToken = default)
    {
        // The path is resolved once, so the create, check and quarantine steps below all work on
        // the same file.
        var path = databasePath ?? GetDefaultDatabasePath();

        try
        {
            // Runs first so that an absent file is created before the integrity check. A file that
            // cannot be opened or migrated throws here and lands in the catch below.
            await EnsureCreatedAsync(path, cancellationToken).ConfigureAwait(false);

            // A passing check after the first attempt is the only route to Ok. The check can also
            // throw, and that exception goes through the same filtered catch.
            if (await IsIntegrityOkAsync(path, cancellationToken).ConfigureAwait(false))
                return LocalStoreBootstrapResult.Ok;

            QuarantineDatabaseFiles(path);
            // This second creation runs inside the try, so a recoverable exception from it falls
            // into the catch, which quarantines again and makes a third attempt.
            await EnsureCreatedAsync(path, cancellationToken).ConfigureAwait(false);
            return LocalStoreBootstrapResult.RecoveredCorruptDatabase;
        }
        catch (Exception ex) when (IsRecoverableStoreException(ex))
        {
            // The filter excludes busy and locked errors, so they propagate unchanged and a file
            // that is merely in use by another connection is not moved aside.
            QuarantineDatabaseFiles(path);
            // This attempt is outside any try, so if creating the fresh store also fails, the
            // exception reaches the caller.
            await EnsureCreatedAsync(path, cancellationToken).ConfigureAwait(false);
            // Also returned when the exception came from the second creation after a failed
            // integrity check, not only when it came from the first attempt.
            return LocalStoreBootstrapResult.RecoveredAfterException;
        }
    }

    /// <summary>
    /// Ensures the database schema exists. Existing installations did not create
    /// a migrations history, so EF's EnsureCreated cannot add columns
    /// for tables that are already present. This adds the additive columns idempotently.
    /// </summary>
    public static async Task EnsureCreatedAsync(
        string? databasePath = null,
        CancellationToken cancellationToken = default)
    {
        // One context serves every statement below and is disposed when the method returns,
        // including when a statement throws.
        await using var db = Create(databasePath);
        // EF's EnsureCreated builds the full model only when the database has no tables yet and
        // leaves an existing schema untouched. For that reason every later step is written to be
        // harmless on both new and old files.
        await db.Database.EnsureCreatedAsync(cancellationToken).ConfigureAwait(false);

        // IF NOT EXISTS lets this run on every start: a table that is already present is left as
        // it is, and an older file gains the table. The foreign key sets AccountId to null when
        // the referenced account row is deleted.
        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE TABLE IF NOT EXISTS "CalendarEvents" (
                "Id" TEXT NOT NULL CONSTRAINT "PK_CalendarEvents" PRIMARY KEY,
                "ExternalId" TEXT NOT NULL,
                "Title" TEXT NOT NULL,
                "Description" TEXT NULL,
                "Location" TEXT NULL,
                "StartUtc" TEXT NOT NULL,
                "EndUtc" TEXT NOT NULL,
                "IsAllDay" INTEGER NOT NULL,
                "Source" TEXT NOT NULL,
                "AccountId" TEXT NULL,
                "CalendarName" TEXT NULL,
                "ImportedAt" TEXT NOT NULL,
                "UpdatedAt" TEXT NOT NULL,
                CONSTRAINT "FK_CalendarEvents_Accounts_AccountId" FOREIGN KEY ("AccountId") REFERENCES "Accounts" ("Id") ON DELETE SET NULL
            );
            """,
            cancellationToken).ConfigureAwait(false);

        // The unique pair (Source, ExternalId) makes a second import of the same external event
        // from the same source collide instead of adding a duplicate row; different sources may
        // reuse an ExternalId.
        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE UNIQUE INDEX IF NOT EXISTS "IX_CalendarEvents_Source_ExternalId"
            ON "CalendarEvents" ("Source", "ExternalId");
            """,
            cancellationToken).ConfigureAwait(false);

        // Supports range lookups and ordering of events by start time.
        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE INDEX IF NOT EXISTS "IX_CalendarEvents_StartUtc"
            ON "CalendarEvents" ("StartUtc");
            """,
            cancellationToken).ConfigureAwait(false);

        // Each TryAddColumnAsync call is safe to repeat: when the column already exists, the ALTER
        // fails and the call returns false. SQLite refuses to add a NOT NULL column without a
        // non-null default, so every NOT NULL addition here carries a DEFAULT that existing rows
        // receive.
        await TryAddColumnAsync(db, "Threads", "IsNewsletter", "INTEGER NOT NULL DEFAULT 0", cancellationToken).ConfigureAwait(false);
        await TryAddColumnAsync(db, "Messages", "ListUnsubscribeHeader", "TEXT NULL", cancellationToken).ConfigureAwait(false);
        await TryAddColumnAsync(db, "Messages", "ListUnsubscribePostHeader", "TEXT NULL", cancellationToken).ConfigureAwait(false);
        await TryAddColumnAsync(db, "Messages", "IsNewsletter", "INTEGER NOT NULL DEFAULT 0", cancellationToken).ConfigureAwait(false);

        // Created only when missing. This table declares no foreign keys, so the database does not
        // tie its MessageId, ThreadId or AccountId values to existing rows.
        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE TABLE IF NOT EXISTS "UnsubscribeAttempts" (
                "Id" TEXT NOT NULL CONSTRAINT "PK_UnsubscribeAttempts" PRIMARY KEY,
                "MessageId" TEXT NOT NULL,
                "ThreadId" TEXT NOT NULL,
                "AccountId" TEXT NOT NULL,
                "Method" TEXT NOT NULL,
                "Status" INTEGER NOT NULL,
                "TargetUri" TEXT NULL,
                "Detail" TEXT NULL,
                "CreatedAt" TEXT NOT NULL,
                "CompletedAt" TEXT NULL
            );
            """,
            cancellationToken).ConfigureAwait(false);

        // This index and the next two serve lookups of attempts by message, by thread and by
        // creation time. Each statement is independent and idempotent.
        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE INDEX IF NOT EXISTS "IX_UnsubscribeAttempts_MessageId"
            ON "UnsubscribeAttempts" ("MessageId");
            """,
            cancellationToken).ConfigureAwait(false);

        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE INDEX IF NOT EXISTS "IX_UnsubscribeAttempts_ThreadId"
            ON "UnsubscribeAttempts" ("ThreadId");
            """,
            cancellationToken).ConfigureAwait(false);

        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE INDEX IF NOT EXISTS "IX_UnsubscribeAttempts_CreatedAt"
            ON "UnsubscribeAttempts" ("CreatedAt");
            """,
            cancellationToken).ConfigureAwait(false);

        // This index needs Threads.IsNewsletter, so it must stay after the TryAddColumnAsync call
        // that adds that column to older files. If it ran earlier, it would fail on those files
        // with a no such column error.
        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE INDEX IF NOT EXISTS "IX_Threads_IsNewsletter"
            ON "Threads" ("IsNewsletter");
            """,
            cancellationToken).ConfigureAwait(false);

        await TryAddColumnAsync(db, "Accounts", "SignatureText", "TEXT NULL", cancellationToken).ConfigureAwait(false);
        await TryAddColumnAsync(db, "Messages", "ImapUid", "TEXT NULL", cancellationToken).ConfigureAwait(false);
        // BodyLoaded defaults to 1, so rows that already exist in an older file count as having
        // their body loaded.
        await TryAddColumnAsync(db, "Messages", "BodyLoaded", "INTEGER NOT NULL DEFAULT 1", cancellationToken).ConfigureAwait(false);

        // A plain, non-unique index, so repeated ExternalId values in Messages remain allowed
        // while lookups by that value get faster.
        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE INDEX IF NOT EXISTS "IX_Messages_ExternalId"
            ON "Messages" ("ExternalId");
            """,
            cancellationToken).ConfigureAwait(false);

        // Local drafts table
        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE TABLE IF NOT EXISTS "Drafts" (
                "Id" TEXT NOT NULL CONSTRAINT "PK_Drafts" PRIMARY KEY,
                "AccountId" TEXT NOT NULL,
                "ToAddresses" TEXT NOT NULL,
                "CcAddresses" TEXT NULL,
                "BccAddresses" TEXT NULL,
                "Subject" TEXT NOT NULL,
                "BodyText" TEXT NOT NULL,
                "ReplyToThreadId" TEXT NULL,
                "ForwardOfMessageId" TEXT NULL,
                "ForwardThreadId" TEXT NULL,
                "AttachmentsJson" TEXT NOT NULL,
                "CreatedAt" TEXT NOT NULL,
                "UpdatedAt" TEXT NOT NULL,
                "ServerUid" TEXT NULL,
                "StaleServerUids" TEXT NULL,
                "ServerContentHash" TEXT NULL,
                CONSTRAINT "FK_Drafts_Accounts_AccountId" FOREIGN KEY ("AccountId") REFERENCES "Accounts" ("Id") ON DELETE CASCADE
            );
            """,
            cancellationToken).ConfigureAwait(false);

        // Supports per-account draft queries and the cascade from Accounts, which removes an
        // account's drafts when that account is deleted.
        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE INDEX IF NOT EXISTS "IX_Drafts_AccountId"
            ON "Drafts" ("AccountId");
            """,
            cancellationToken).ConfigureAwait(false);

        // Read/unread state. IsSeen defaults to 1 ("read") so that rows of an
        // existing install and messages we send ourselves are never shown as unread.
        // EF does not see this additive column on old databases, so a raw query that
        // selects m."IsSeen" would fail with "no such column" and kill the whole
        // inbox load. Add it first, then backfill from the old unread counters so
        // known unread mail is preserved.
        if (await TryAddColumnAsync(
                db,
                "Messages",
                "IsSeen",
                "INTEGER NOT NULL DEFAULT 1",
                cancellationToken).ConfigureAwait(false))
        {
            // Runs only when IsSeen was just added, because TryAddColumnAsync returns true only
            // then, so the backfill happens once per database. Every Direction 0 message in a
            // thread whose UnreadCount is above zero is marked unseen, and then UnreadCount is
            // recounted from those flags. Example: a thread with UnreadCount 2 and five Direction
            // 0 messages ends with all five unseen and UnreadCount 5, while a thread at 0 keeps
            // its messages seen and stays at 0.
            await db.Database.ExecuteSqlRawAsync(
                """
                UPDATE "Messages" SET "IsSeen" = 0
                WHERE "Direction" = 0 AND "ThreadId" IN (SELECT "Id" FROM "Threads" WHERE "UnreadCount" > 0);
                UPDATE "Threads" SET "UnreadCount" = (
                    SELECT COUNT(*) FROM "Messages" m
                    WHERE m."ThreadId" = "Threads"."Id" AND m."Direction" = 0 AND m."IsSeen" = 0);
                """,
                cancellationToken).ConfigureAwait(false);
        }

        // These four additions are not used by any later statement in this method, so their
        // position after the IsSeen block carries no ordering constraint.
        await TryAddColumnAsync(db, "Messages", "IsFlagged", "INTEGER NOT NULL DEFAULT 0", cancellationToken).ConfigureAwait(false);
        await TryAddColumnAsync(db, "Messages", "FolderKey", "TEXT NULL", cancellationToken).ConfigureAwait(false);
        await TryAddColumnAsync(db, "Messages", "ImapFolder", "TEXT NULL", cancellationToken).ConfigureAwait(false);
        await TryAddColumnAsync(db, "Messages", "TeamsMetaJson", "TEXT NULL", cancellationToken).ConfigureAwait(false);

        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE TABLE IF NOT EXISTS "TrustedSenders" (
                "Id" TEXT NOT NULL CONSTRAINT "PK_TrustedSenders" PRIMARY KEY,
                "Kind" INTEGER NOT NULL,
                "Value" TEXT NOT NULL,
                "CreatedAt" TEXT NOT NULL
            );
            """,
            cancellationToken).ConfigureAwait(false);

        // Makes a repeated Kind and Value pair an insert error, so each trusted entry exists once
        // per kind.
        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE UNIQUE INDEX IF NOT EXISTS "IX_TrustedSenders_Kind_Value"
            ON "TrustedSenders" ("Kind", "Value");
            """,
            cancellationToken).ConfigureAwait(false);

        // The Drafts definition above has no BodyHtml column, so wherever that statement created
        // the table, this call adds the column; where the table already has it, the call returns
        // false.
        await TryAddColumnAsync(db, "Drafts", "BodyHtml", "TEXT NULL", cancellationToken).ConfigureAwait(false);

        // The address itself is the primary key, so there is exactly one row per address and the
        // counters accumulate on that row.
        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE TABLE IF NOT EXISTS "Contacts" (
                "Address" TEXT NOT NULL CONSTRAINT "PK_Contacts" PRIMARY KEY,
                "DisplayName" TEXT NULL,
                "ReceivedCount" INTEGER NOT NULL,
                "SentCount" INTEGER NOT NULL,
                "CoRecipientCount" INTEGER NOT NULL,
                "LastContactAt" TEXT NOT NULL
            );
            """,
            cancellationToken).ConfigureAwait(false);

        // Created here with the base column set. The loop below adds the later columns, so after
        // both steps a table made here ends up with the same columns as an older one.
        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE TABLE IF NOT EXISTS "VaultCards" (
                "Id" TEXT NOT NULL CONSTRAINT "PK_VaultCards" PRIMARY KEY,
                "Category" TEXT NOT NULL,
                "Title" TEXT NOT NULL,
                "WhenText" TEXT NULL,
                "Place" TEXT NULL,
                "Reference" TEXT NULL,
                "People" TEXT NULL,
                "Price" TEXT NULL,
                "Details" TEXT NULL,
                "OriginalText" TEXT NULL,
                "UpdatedAtMs" INTEGER NOT NULL,
                "Deleted" INTEGER NOT NULL
            );
            """,
            cancellationToken).ConfigureAwait(false);

        // Vault columns added after the original schema.
        foreach (var (column, sqlType) in new[]
        {
            ("Provider", "TEXT NULL"),
            ("EndText", "TEXT NULL"),
            ("PaymentStatus", "TEXT NULL"),
            ("Contact", "TEXT NULL"),
            ("Notes", "TEXT NULL"),
            ("FileName", "TEXT NULL"),
            ("FileMime", "TEXT NULL"),
            ("FilesJson", "TEXT NULL"),
            ("FileSize", "INTEGER NOT NULL DEFAULT 0"),
            ("FileSynced", "INTEGER NOT NULL DEFAULT 1"),
        })
        {
            // Every name in this loop must also be in TryAddColumnAsync's allow-list, or that call
            // throws before SQLite is reached. FileSynced defaults to 1, so existing cards count
            // as synced, while FileSize starts at 0.
            await TryAddColumnAsync(db, "VaultCards", column, sqlType, cancellationToken).ConfigureAwait(false);
        }

        // Both ThreadSnoozes and the following ThreadFollowUps are keyed on ThreadId, so a thread
        // has at most one snooze row and one follow-up row.
        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE TABLE IF NOT EXISTS "ThreadSnoozes" (
                "ThreadId" TEXT NOT NULL CONSTRAINT "PK_ThreadSnoozes" PRIMARY KEY,
                "WakeAt" TEXT NOT NULL,
                "Notified" INTEGER NOT NULL
            );
            """,
            cancellationToken).ConfigureAwait(false);

        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE TABLE IF NOT EXISTS "ThreadFollowUps" (
                "ThreadId" TEXT NOT NULL CONSTRAINT "PK_ThreadFollowUps" PRIMARY KEY,
                "Until" TEXT NOT NULL,
                "CreatedAt" TEXT NOT NULL,
                "Notified" INTEGER NOT NULL
            );
            """,
            cancellationToken).ConfigureAwait(false);

        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE TABLE IF NOT EXISTS "BlockedSenders" (
                "Id" TEXT NOT NULL CONSTRAINT "PK_BlockedSenders" PRIMARY KEY,
                "Address" TEXT NOT NULL,
                "DisplayName" TEXT NULL,
                "CreatedAt" TEXT NOT NULL
            );
            """,
            cancellationToken).ConfigureAwait(false);

        // Blocking the same address twice fails on insert. No collation is given, so SQLite's
        // default binary comparison applies and addresses that differ only in case count as
        // distinct.
        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE UNIQUE INDEX IF NOT EXISTS "IX_BlockedSenders_Address" ON "BlockedSenders" ("Address");
            """,
            cancellationToken).ConfigureAwait(false);

        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE TABLE IF NOT EXISTS "TextSnippets" (
                "Id" TEXT NOT NULL CONSTRAINT "PK_TextSnippets" PRIMARY KEY,
                "Token" TEXT NOT NULL,
                "Body" TEXT NOT NULL,
                "UpdatedAt" TEXT NOT NULL
            );
            """,
            cancellationToken).ConfigureAwait(false);

        // Same rule for snippets: each Token string exists once, compared exactly and
        // case-sensitively.
        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE UNIQUE INDEX IF NOT EXISTS "IX_TextSnippets_Token" ON "TextSnippets" ("Token");
            """,
            cancellationToken).ConfigureAwait(false);

        // Mailbox folders (empty until a folder sync runs)
        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE TABLE IF NOT EXISTS "MailboxFolders" (
                "Id" TEXT NOT NULL CONSTRAINT "PK_MailboxFolders" PRIMARY KEY,
                "AccountId" TEXT NOT NULL,
                "FullName" TEXT NOT NULL,
                "DisplayName" TEXT NOT NULL,
                "Role" INTEGER NOT NULL,
                CONSTRAINT "FK_MailboxFolders_Accounts_AccountId" FOREIGN KEY ("AccountId") REFERENCES "Accounts" ("Id") ON DELETE CASCADE
            );
            """,
            cancellationToken).ConfigureAwait(false);

        // A FullName may repeat across accounts but only once within a single account, which makes
        // a repeated folder sync an insert conflict rather than a duplicate row.
        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE UNIQUE INDEX IF NOT EXISTS "IX_MailboxFolders_AccountId_FullName"
            ON "MailboxFolders" ("AccountId", "FullName");
            """,
            cancellationToken).ConfigureAwait(false);

        // Local team members / assignees
        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE TABLE IF NOT EXISTS "TeamMembers" (
                "Id" TEXT NOT NULL CONSTRAINT "PK_TeamMembers" PRIMARY KEY,
                "Name" TEXT NOT NULL,
                "Address" TEXT NOT NULL
            );
            """,
            cancellationToken).ConfigureAwait(false);

        // Local thread team state
        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE TABLE IF NOT EXISTS "ThreadTeamStates" (
                "ThreadId" TEXT NOT NULL CONSTRAINT "PK_ThreadTeamStates" PRIMARY KEY,
                "Status" INTEGER NOT NULL,
                "AssignedToId" TEXT NULL,
                "AssignedToName" TEXT NULL,
                "UpdatedAt" TEXT NOT NULL
            );
            """,
            cancellationToken).ConfigureAwait(false);

        // Supports listing the threads assigned to one member; AssignedToId is nullable, so
        // unassigned threads share the null key.
        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE INDEX IF NOT EXISTS "IX_ThreadTeamStates_AssignedToId" ON "ThreadTeamStates" ("AssignedToId");
            """,
            cancellationToken).ConfigureAwait(false);

        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE TABLE IF NOT EXISTS "ThreadNotes" (
                "Id" TEXT NOT NULL CONSTRAINT "PK_ThreadNotes" PRIMARY KEY,
                "ThreadId" TEXT NOT NULL,
                "Author" TEXT NOT NULL,
                "Text" TEXT NOT NULL,
                "CreatedAt" TEXT NOT NULL
            );
            """,
            cancellationToken).ConfigureAwait(false);

        // Supports loading all notes of one thread without scanning the table.
        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE INDEX IF NOT EXISTS "IX_ThreadNotes_ThreadId" ON "ThreadNotes" ("ThreadId");
            """,
            cancellationToken).ConfigureAwait(false);

        // Automation rules
        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE TABLE IF NOT EXISTS "AutomationRules" (
                "Id" TEXT NOT NULL CONSTRAINT "PK_AutomationRules" PRIMARY KEY,
                "Name" TEXT NOT NULL,
                "IsEnabled" INTEGER NOT NULL,
                "AccountId" TEXT NULL,
                "FromContains" TEXT NULL,
                "SubjectContains" TEXT NULL,
                "BodyContains" TEXT NULL,
                "RequireAttachment" INTEGER NOT NULL DEFAULT 0,
                "AttachmentNameContains" TEXT NULL,
                "Action" INTEGER NOT NULL,
                "ActionArg" TEXT NULL,
                "ReplySubject" TEXT NULL,
                "AsDraft" INTEGER NOT NULL,
                "CooldownHours" INTEGER NOT NULL,
                "ActiveFrom" TEXT NULL,
                "ActiveUntil" TEXT NULL,
                "StopProcessing" INTEGER NOT NULL,
                "SortOrder" INTEGER NOT NULL,
                "RunCount" INTEGER NOT NULL,
                "LastRunAt" TEXT NULL,
                "CreatedAt" TEXT NOT NULL
            );
            """,
            cancellationToken).ConfigureAwait(false);

        // Scheduled (recurring) messages
        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE TABLE IF NOT EXISTS "ScheduledMessages" (
                "Id" TEXT NOT NULL CONSTRAINT "PK_ScheduledMessages" PRIMARY KEY,
                "Name" TEXT NOT NULL,
                "IsEnabled" INTEGER NOT NULL,
                "AccountId" TEXT NOT NULL,
                "ToAddresses" TEXT NOT NULL,
                "CcAddresses" TEXT NULL,
                "BccAddresses" TEXT NULL,
                "Subject" TEXT NOT NULL,
                "BodyText" TEXT NOT NULL,
                "BodyHtml" TEXT NULL,
                "ReplyToThreadId" TEXT NULL,
                "ForwardOfMessageId" TEXT NULL,
                "AttachmentsJson" TEXT NOT NULL DEFAULT '[]',
                "Recurrence" INTEGER NOT NULL,
                "NextRunAt" TEXT NOT NULL,
                "EndAt" TEXT NULL,
                "SentCount" INTEGER NOT NULL,
                "FailCount" INTEGER NOT NULL,
                "LastSentAt" TEXT NULL,
                "LastError" TEXT NULL,
                "CreatedAt" TEXT NOT NULL
            );
            """,
            cancellationToken).ConfigureAwait(false);

        // The ScheduledMessages definition above already lists these four columns, so on a table
        // it just created these calls fail and return false, and on a table with an earlier shape
        // they add what is missing. AttachmentsJson defaults to '[]', so existing rows hold an
        // empty JSON array.
        await TryAddColumnAsync(db, "ScheduledMessages", "BodyHtml", "TEXT NULL", cancellationToken).ConfigureAwait(false);
        await TryAddColumnAsync(db, "ScheduledMessages", "ReplyToThreadId", "TEXT NULL", cancellationToken).ConfigureAwait(false);
        await TryAddColumnAsync(db, "ScheduledMessages", "ForwardOfMessageId", "TEXT NULL", cancellationToken).ConfigureAwait(false);
        await TryAddColumnAsync(db, "ScheduledMessages", "AttachmentsJson", "TEXT NOT NULL DEFAULT '[]'", cancellationToken).ConfigureAwait(false);
        // BodyContains, RequireAttachment and AttachmentNameContains are in the AutomationRules
        // definition above, while CreateTeamTask and LabelName are not, so those two are added
        // even to a table created moments earlier.
        await TryAddColumnAsync(db, "AutomationRules", "BodyContains", "TEXT NULL", cancellationToken).ConfigureAwait(false);
        await TryAddColumnAsync(db, "AutomationRules", "RequireAttachment", "INTEGER NOT NULL DEFAULT 0", cancellationToken).ConfigureAwait(false);
        await TryAddColumnAsync(db, "AutomationRules", "AttachmentNameContains", "TEXT NULL", cancellationToken).ConfigureAwait(false);
        await TryAddColumnAsync(db, "AutomationRules", "CreateTeamTask", "INTEGER NOT NULL DEFAULT 0", cancellationToken).ConfigureAwait(false);
        await TryAddColumnAsync(db, "AutomationRules", "LabelName", "TEXT NULL", cancellationToken).ConfigureAwait(false);
        // Nullable text with no default, so existing threads start with null Labels; no index is
        // created on it here.
        await TryAddColumnAsync(db, "Threads", "Labels", "TEXT NULL", cancellationToken).ConfigureAwait(false);

        // Desk tables
        await EnsureDeskTablesAsync(db, cancellationToken).ConfigureAwait(false);

        // Supports finding scheduled messages by their next run time in order.
        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE INDEX IF NOT EXISTS "IX_ScheduledMessages_NextRunAt"
            ON "ScheduledMessages" ("NextRunAt");
            """,
            cancellationToken).ConfigureAwait(false);

        // Automation audit log
        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE TABLE IF NOT EXISTS "AutomationLog" (
                "Id" TEXT NOT NULL CONSTRAINT "PK_AutomationLog" PRIMARY KEY,
                "At" TEXT NOT NULL,
                "RuleId" TEXT NULL,
                "ScheduledId" TEXT NULL,
                "MessageId" TEXT NULL,
                "Target" TEXT NOT NULL,
                "Summary" TEXT NOT NULL,
                "Success" INTEGER NOT NULL
            );
            """,
            cancellationToken).ConfigureAwait(false);

        // Supports reading the log in time order or by time range.
        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE INDEX IF NOT EXISTS "IX_AutomationLog_At" ON "AutomationLog" ("At");
            """,
            cancellationToken).ConfigureAwait(false);

        // RuleId leads the composite key, so the index serves lookups by rule alone as well as by
        // rule and message together.
        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE INDEX IF NOT EXISTS "IX_AutomationLog_RuleId_MessageId" ON "AutomationLog" ("RuleId", "MessageId");
            """,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Creates a further group of tables on the shared context with the same create-if-missing
    /// pattern. It is private and called only from EnsureCreatedAsync, after ScheduledMessages and
    /// AutomationRules have been brought up to date.
    /// </summary>
    static async Task EnsureDeskTablesAsync(
        VelrorixDbContext db,
        CancellationToken cancellationToken)
    {
        // Keyed on ThreadId, so a thread holds at most one brief, and storing a new one must
        // replace the existing row rather than add a second.
        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE TABLE IF NOT EXISTS "ConversationBriefs" (
                "ThreadId" TEXT NOT NULL CONSTRAINT "PK_ConversationBriefs" PRIMARY KEY,
                "Fingerprint" TEXT NOT NULL,
                "Summary" TEXT NOT NULL,
                "DeadlinesJson" TEXT NOT NULL,
                "QuestionsJson" TEXT NOT NULL,
                "CreatedAt" TEXT NOT NULL
            );
            """,
            cancellationToken).ConfigureAwait(false);

        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE TABLE IF NOT EXISTS "PersonNotes" (
                "Id" TEXT NOT NULL CONSTRAINT "PK_PersonNotes" PRIMARY KEY,
                "Address" TEXT NOT NULL,
                "Text" TEXT NOT NULL,
                "CreatedAt" TEXT NOT NULL
            );
            """,
            cancellationToken).ConfigureAwait(false);

        // Notes are looked up by address; the index is not unique, so one address can carry many
        // notes.
        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE INDEX IF NOT EXISTS "IX_PersonNotes_Address" ON "PersonNotes" ("Address");
            """,
            cancellationToken).ConfigureAwait(false);

        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE TABLE IF NOT EXISTS "VipSenders" (
                "Id" TEXT NOT NULL CONSTRAINT "PK_VipSenders" PRIMARY KEY,
                "Address" TEXT NOT NULL,
                "DisplayName" TEXT NULL
            );
            """,
            cancellationToken).ConfigureAwait(false);

        // Each address can appear once in VipSenders, compared exactly as stored.
        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE UNIQUE INDEX IF NOT EXISTS "IX_VipSenders_Address" ON "VipSenders" ("Address");
            """,
            cancellationToken).ConfigureAwait(false);

        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE TABLE IF NOT EXISTS "DeferredNotices" (
                "Id" TEXT NOT NULL CONSTRAINT "PK_DeferredNotices" PRIMARY KEY,
                "Kind" TEXT NOT NULL,
                "Title" TEXT NOT NULL,
                "Detail" TEXT NOT NULL,
                "TargetId" TEXT NULL,
                "At" TEXT NOT NULL,
                "Shown" INTEGER NOT NULL
            );
            """,
            cancellationToken).ConfigureAwait(false);

        // Supports selecting the notices that have or have not been shown yet without a full scan.
        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE INDEX IF NOT EXISTS "IX_DeferredNotices_Shown" ON "DeferredNotices" ("Shown");
            """,
            cancellationToken).ConfigureAwait(false);

        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE TABLE IF NOT EXISTS "BulkCampaigns" (
                "Id" TEXT NOT NULL CONSTRAINT "PK_BulkCampaigns" PRIMARY KEY,
                "Name" TEXT NOT NULL,
                "AccountId" TEXT NOT NULL,
                "Subject" TEXT NOT NULL,
                "BodyHtml" TEXT NOT NULL,
                "AttachmentsJson" TEXT NOT NULL DEFAULT '[]',
                "RatePerMinute" INTEGER NOT NULL,
                "Status" INTEGER NOT NULL,
                "CreatedAt" TEXT NOT NULL,
                "StartedAt" TEXT NULL,
                "FinishedAt" TEXT NULL,
                "LastError" TEXT NULL,
                "StartAt" TEXT NULL
            );
            """,
            cancellationToken).ConfigureAwait(false);

        // StartAt is in the definition above, so this only adds it to a BulkCampaigns table that
        // lacks it; otherwise it returns false.
        await TryAddColumnAsync(db, "BulkCampaigns", "StartAt", "TEXT NULL", cancellationToken).ConfigureAwait(false);

        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE INDEX IF NOT EXISTS "IX_BulkCampaigns_Status" ON "BulkCampaigns" ("Status");
            """,
            cancellationToken).ConfigureAwait(false);

        // Recipient rows reference their campaign and are removed with it through ON DELETE
        // CASCADE.
        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE TABLE IF NOT EXISTS "BulkRecipients" (
                "Id" TEXT NOT NULL CONSTRAINT "PK_BulkRecipients" PRIMARY KEY,
                "CampaignId" TEXT NOT NULL,
                "RowNumber" INTEGER NOT NULL,
                "Address" TEXT NOT NULL,
                "FieldsJson" TEXT NOT NULL,
                "Status" INTEGER NOT NULL,
                "Error" TEXT NULL,
                "Attempts" INTEGER NOT NULL,
                "SentAt" TEXT NULL,
                CONSTRAINT "FK_BulkRecipients_BulkCampaigns_CampaignId" FOREIGN KEY ("CampaignId") REFERENCES "BulkCampaigns" ("Id") ON DELETE CASCADE
            );
            """,
            cancellationToken).ConfigureAwait(false);

        // Serves queries for the recipients of one campaign in a given status, since CampaignId
        // leads the key.
        await db.Database.ExecuteSqlRawAsync(
            """
            CREATE INDEX IF NOT EXISTS "IX_BulkRecipients_CampaignId_Status" ON "BulkRecipients" ("CampaignId", "Status");
            """,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Adds a column to an existing table if it is not already present. Idempotent:
    /// a failure (e.g. the column already exists) is swallowed and reported as false;
    /// true means the column was added.
    /// </summary>
    static async Task<bool> TryAddColumnAsync(
        VelrorixDbContext db,
        string table,
        string column,
        string sqlType,
        CancellationToken cancellationToken)
    {
        // Identifiers cannot be bound as SQL parameters, so table and column names
        // are written into the SQL text. They are checked against a closed allow-list
        // so that no other identifier can ever end up in a "migration".
        var knownTables = new HashSet<string>(StringComparer.Ordinal)
        {
            "Threads", "Messages", "Accounts", "Drafts", "ScheduledMessages", "AutomationRules", "VaultCards", "BulkCampaigns",
        };

        // Table and column names are checked separately, not as pairs, so any listed column may be
        // added to any listed table. A new additive column needs its name added to the matching
        // set before it can be migrated.
        var knownColumns = new HashSet<string>(StringComparer.Ordinal)
        {
            "IsNewsletter", "ListUnsubscribeHeader", "ListUnsubscribePostHeader", "SignatureText", "ImapUid",
            "BodyLoaded", "IsSeen", "IsFlagged", "FolderKey", "ImapFolder", "BodyHtml", "TeamsMetaJson",
            "ReplyToThreadId", "ForwardOfMessageId", "AttachmentsJson", "BodyContains", "RequireAttachment",
            "AttachmentNameContains", "CreateTeamTask", "LabelName", "Labels", "Provider", "EndText",
            "PaymentStatus", "Contact", "Notes", "FileName", "FileMime", "FilesJson", "FileSize",
            "FileSynced", "StartAt",
        };

        // The check runs before the try, so an unlisted name throws ArgumentException out of
        // EnsureCreatedAsync instead of being turned into false. In EnsureCreatedResilientAsync
        // that exception is not one of the recoverable kinds and reaches the caller.
        if (!knownTables.Contains(table) || !knownColumns.Contains(column))
        {
            throw new ArgumentException($"Ungültige Schema-Migration: {table}.{column}");
        }

        try
        {
            // sqlType goes into the statement as given; every call in this class passes a fixed
            // type clause. Example: ("Messages", "IsSeen", "INTEGER NOT NULL DEFAULT 1") yields
            // ALTER TABLE "Messages" ADD COLUMN "IsSeen" INTEGER NOT NULL DEFAULT 1;
            await db.Database.ExecuteSqlRawAsync(
                $"ALTER TABLE \"{table}\" ADD COLUMN \"{column}\" {sqlType};",
                cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch
        {
            // Every exception type lands here, so false covers both a column that is already
            // present and any other failure of the statement.
            return false;
        }
    }

    /// <summary>
    /// Returns true for a missing file because there is nothing to check. Otherwise it opens a
    /// connection configured like every other context here and reads the first result of the check.
    /// </summary>
    static async Task<bool> IsIntegrityOkAsync(string databasePath, CancellationToken cancellationToken)
    {
        if (!File.Exists(databasePath))
            return true;

        await using var db = Create(databasePath);
        var connection = db.Database.GetDbConnection();
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

        await using var command = connection.CreateCommand();
        // integrity_check returns a single row reading ok when nothing is wrong and otherwise rows
        // describing problems, so reading the first row is enough to decide.
        command.CommandText = "PRAGMA integrity_check;";
        var result = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // Any result other than the text ok fails the check, including null and values that are
        // not strings; the comparison ignores case.
        return result is string text &&
               text.Equals("ok", StringComparison.OrdinalIgnoreCase);
    }

    static bool IsRecoverableStoreException(Exception ex)
    {
        // Walks the exception and its InnerException chain from the outermost level down. The
        // first level that matches a rule decides, so an outer type takes precedence over anything
        // nested inside it.
        for (Exception? current = ex; current is not null; current = current.InnerException)
        {
            // Busy and locked mean that another connection holds the file, not that it is damaged.
            // These errors stop the walk with false, so the exception propagates and the file is
            // not quarantined.
            if (current is SqliteException { SqliteErrorCode: SQLitePCL.raw.SQLITE_BUSY or SQLitePCL.raw.SQLITE_LOCKED })
                return false;

            // Example: an IOException at the top returns true at once; a wrapper of some other
            // type whose inner exception is a SqliteException with a non-busy code returns true on
            // the second level.
            if (current is SqliteException or IOException or InvalidOperationException)
                return true;

            // Matches SQLite-related types that are not SqliteException itself by their full type
            // name, falling back to the short name when FullName is null.
            var typeName = current.GetType().FullName ?? current.GetType().Name;
            if (typeName.Contains("Sqlite", StringComparison.OrdinalIgnoreCase))
                return true;
        }
        // Reached when no level of the chain matched, for example a lone ArgumentException, which
        // then propagates out of the resilient path.
        return false;
    }

    /// <summary>
    /// Moves the database and its journal files aside so the next run gets a fresh store.
    /// Files are renamed rather than deleted so the previous data stays recoverable.
    /// </summary>
    public static void QuarantineDatabaseFiles(string databasePath)
    {
        // Drop pooled connections first, or the runtime keeps the old file handle
        // open while we try to move it.
        try { SqliteConnection.ClearAllPools(); } catch { /* ignore */ }

        // UTC with one-second resolution, shared by all four files, so each quarantined set
        // carries a common suffix.
        var stamp = DateTime.UtcNow.ToString("yyyyMMddHHmmss");
        // SQLite keeps write-ahead, shared-memory and rollback-journal data in these side files
        // next to the main file. Moving them together keeps them paired with the database file
        // they belong to.
        foreach (var path in new[]
        {
            databasePath,
            databasePath + "-wal",
            databasePath + "-shm",
            databasePath + "-journal",
        })
        {
            // Each file is handled on its own, so a failure on one does not stop the others, and
            // files that do not exist are skipped.
            TryMoveAside(path, stamp);
        }
    }

    /// <summary>
    /// Tries a rename first and a delete second, and lets none of its file errors escape, so
    /// quarantining never aborts the caller's recovery.
    /// </summary>
    static void TryMoveAside(string path, string stamp)
    {
        if (!File.Exists(path))
            return;

        try
        {
            // Example: a path ending in velrorix.db becomes one ending in velrorix.db.corrupt-
            // followed by the 14-digit stamp.
            var target = path + ".corrupt-" + stamp;
            // File.Move does not overwrite an existing target, so when the same path is
            // quarantined twice within one second, the earlier copy with that name is deleted
            // first.
            if (File.Exists(target))
                File.Delete(target);
            // If the rename throws, the catch deletes the original file instead, so its contents
            // are then gone rather than kept beside the new store.
            File.Move(path, target);
        }
        catch (Exception)
        {
            // If moving it fails (e.g. still locked), at least get it out of the
            // store's way so a fresh database can be created.
            try { File.Delete(path); } catch { /* ignore */ }
        }
    }
}
