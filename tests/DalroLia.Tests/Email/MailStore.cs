/*
 * Test fixture that gives each owner a private SQLite database in a new temporary folder, built
 * with the app's own bootstrap. Db returns a factory that opens a new context on every call. The
 * add helpers insert an account, or a thread with one message, and return the saved entity for
 * later lookups. InitializeAsync must run before use, and DisposeAsync clears connection pools
 * before deleting the folder.
 */
using DalroLia.Core.Data;
using DalroLia.Core.Entities;
using Microsoft.Data.Sqlite;
using Xunit;

namespace DalroLia.Tests.Email;

/// <summary>A temporary local store, made as the app makes it, with a few mail rows to act on.</summary>
public sealed class MailStore : IAsyncLifetime
{
    /// <summary>
    /// Each instance gets a uniquely named folder, so parallel test classes never share a database.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("dalrolia-mail-").FullName;

    public string Path => System.IO.Path.Combine(_folder, DatabaseBootstrap.DatabaseFileName);

    /// <summary>The factory App.xaml.cs registers as <c>Func&lt;VelrorixDbContext&gt;</c>.</summary>
    public Func<VelrorixDbContext> Db => () => DatabaseBootstrap.Create(Path);

    public Task InitializeAsync() => DatabaseBootstrap.EnsureCreatedAsync(Path);

    public Task DisposeAsync()
    {
        // Pooled SQLite connections can keep the database file open, so the pools are cleared
        // before the recursive delete.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, recursive: true);
        return Task.CompletedTask;
    }

    public async Task<Account> AddAccountAsync(string address = "ich@example.org")
    {
        // The same instance that was saved is returned, so callers read its key straight from it.
        var account = new Account { AddressOrId = address, DisplayName = "Ich", Provider = AccountProvider.Imap };
        await using var db = Db();
        db.Accounts.Add(account);
        await db.SaveChangesAsync();
        return account;
    }

    /// <summary>One thread holding one message; <paramref name="from"/> is "Name &lt;address&gt;" or an address.</summary>
    public async Task<MessageEntity> AddMailAsync(
        Account account, string subject, string from, string to = "ich@example.org",
        MessageDirection direction = MessageDirection.In, DateTimeOffset? at = null, bool seen = true)
    {
        // The default time is an hour ago, so the mail is already in the past for checks based on
        // now.
        var sentAt = at ?? DateTimeOffset.UtcNow.AddHours(-1);
        var open = from.IndexOf('<');
        var thread = new ThreadEntity
        {
            AccountId = account.Id, Channel = "email", ExternalId = Guid.NewGuid().ToString("N"),
            SubjectOrTitle = subject, LastMessageAt = sentAt, UnreadCount = seen ? 0 : 1,
        };
        // Only the message is added; the thread is inserted with it through the Thread navigation
        // and shares its ExternalId.
        var message = new MessageEntity
        {
            Thread = thread, Channel = "email", ExternalId = thread.ExternalId, Direction = direction,
            Subject = subject, SentAt = sentAt, IsSeen = seen, ToAddresses = to, BodyText = "Hallo, " + subject,
            FromDisplay = open > 0 ? from[..open].Trim() : string.Empty,
            FromAddress = open > 0 ? from[(open + 1)..from.IndexOf('>')] : from,
        };
        await using var db = Db();
        db.Messages.Add(message);
        await db.SaveChangesAsync();
        return message;
    }
}
