/*
 * Tests the compose helpers against a MailStore fixture: text snippets (saving, checks, and
 * expansion while typing), contact suggestions gathered from stored mail, and the choice between
 * account and global signatures. IAsyncLifetime creates the store before each test and disposes it
 * after.
 */
using DalroLia.Core.Email;
using DalroLia.Core.Entities;
using Xunit;

namespace DalroLia.Tests.Email;

/// <summary>Text snippets, contact suggestions and signatures.</summary>
public sealed class ComposeHelpersTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit makes a new class instance for each test, so each test gets its own store.
    /// </summary>
    private readonly MailStore _store = new();

    public Task InitializeAsync() => _store.InitializeAsync();

    public Task DisposeAsync() => _store.DisposeAsync();

    [Fact]
    public async Task Snippets_AreSavedUnderANormalizedToken_AndExpandWhileTyping()
    {
        ITextSnippetService snippets = new TextSnippetService(_store.Db);
        // The token is saved without a slash and the body uses CRLF; the test shows the lookup and
        // the expansion coping with both.
        await snippets.SaveAsync(new TextSnippet { Token = "Gruss", Body = "Viele Grüße\r\nAnna" });

        // As ComposePage feeds the editor.
        var map = (await snippets.ListAsync()).ToDictionary(s => s.Token, s => s.Body, StringComparer.OrdinalIgnoreCase);
        const string typed = "Danke! /gruss ";

        // Example: typed is 14 characters and the caret is after the trailing space. The edit
        // replaces the "/gruss" token, and the splice keeps everything before Start and after
        // Start + Length. The CRLF in the body comes out as a plain \n.
        Assert.True(SnippetExpander.TryExpand(typed, typed.Length, map, true, out var edit));
        var expanded = typed[..edit.Start] + edit.Replacement + typed[(edit.Start + edit.Length)..];
        Assert.Equal("Danke! Viele Grüße\nAnna ", expanded);
        // Without the space after the token, or with a token that is not in the map, nothing
        // expands.
        Assert.False(SnippetExpander.TryExpand("Danke! /gruss", 13, map, true, out _));
        Assert.False(SnippetExpander.TryExpand("Danke! /unbekannt ", 18, map, true, out _));
    }

    [Fact]
    public async Task Snippets_RefuseABadToken_AndADuplicate_AndCanBeDeleted()
    {
        var snippets = new TextSnippetService(_store.Db);
        // The saved token is "/adr". "ADR" is then refused as a duplicate, so the leading slash
        // and case make no difference when tokens are compared.
        var saved = await snippets.SaveAsync(new TextSnippet { Token = "/adr", Body = "Hauptstraße 1" });

        // A token with a space and a body of only whitespace are argument errors; the duplicate is
        // an InvalidOperationException.
        await Assert.ThrowsAsync<ArgumentException>(() => snippets.SaveAsync(new TextSnippet { Token = "/a b", Body = "x" }));
        await Assert.ThrowsAsync<ArgumentException>(() => snippets.SaveAsync(new TextSnippet { Token = "/leer", Body = " " }));
        await Assert.ThrowsAsync<InvalidOperationException>(() => snippets.SaveAsync(new TextSnippet { Token = "ADR", Body = "y" }));

        await snippets.DeleteAsync(saved.Id);
        Assert.Empty(await snippets.ListAsync());
    }

    [Fact]
    public async Task Contacts_AreSuggestedFromSentAndReceivedMail_WithoutOwnOrAutomatedAddresses()
    {
        var account = await _store.AddAccountAsync("ich@example.org");
        // One received mail has a named sender and two recipients, one of them the account itself.
        // One sent mail goes to a third person, and one mail comes from an automated sender.
        await _store.AddMailAsync(account, "Frage", "Maria Meier <maria@example.com>", "ich@example.org, Mark <mark@example.com>");
        await _store.AddMailAsync(account, "Antwort", "ich@example.org", "Martin <martin@example.com>", MessageDirection.Out);
        await _store.AddMailAsync(account, "Info", "noreply@example.com");
        IContactService contacts = new ContactService(_store.Db);

        var byAddress = await contacts.SuggestAsync("ma");
        // "ma" matches all three addresses; the expected order puts the address from the outgoing
        // mail first.
        Assert.Equal(["martin@example.com", "maria@example.com", "mark@example.com"], byAddress.Select(s => s.Address));

        // "meier" occurs only in a display name, so name search is covered as well as address
        // search.
        var byName = Assert.Single(await contacts.SuggestAsync("meier"));
        Assert.Equal("Maria Meier", byName.DisplayName);

        // Addresses already on the message, given in "Name <address>" form, are left out of the
        // suggestions.
        Assert.DoesNotContain(await contacts.SuggestAsync("ma", ["Martin <martin@example.com>"]), s => s.Address == "martin@example.com");
        // Neither the account's own address nor the no-reply sender is ever suggested.
        Assert.Empty(await contacts.SuggestAsync("ich"));
        Assert.Empty(await contacts.SuggestAsync("noreply"));
    }

    [Fact]
    public async Task Signatures_AccountOwnWinsOverGlobal_AndEmptyFallsBack()
    {
        var work = await _store.AddAccountAsync("arbeit@example.org");
        var home = await _store.AddAccountAsync("privat@example.org");
        IEmailSignatureService signatures = new EmailSignatureService(_store.Db);

        await signatures.SetGlobalAsync("Viele Grüße\nAnna");
        await signatures.SetAccountAsync(work.Id, "Anna Muster\nFirma GmbH");

        // The account's signature wins over the global one; an account without its own signature
        // gets the global one.
        Assert.Equal("Anna Muster\nFirma GmbH", await signatures.ResolveForAccountAsync(work.Id));
        Assert.Equal("Viele Grüße\nAnna", await signatures.ResolveForAccountAsync(home.Id));
        Assert.Equal("Anna Muster\nFirma GmbH", await signatures.GetAccountAsync(work.Id));

        // A signature of only whitespace counts as none, so resolving falls back to the global
        // signature.
        await signatures.SetAccountAsync(work.Id, "  ");
        Assert.Equal("Viele Grüße\nAnna", await signatures.ResolveForAccountAsync(work.Id));

        // Setting the global signature to null clears it, and resolving then gives null or an
        // empty string. Setting a signature for an unknown account throws.
        await signatures.SetGlobalAsync(null);
        Assert.Null(await signatures.GetGlobalAsync());
        Assert.True(string.IsNullOrEmpty(await signatures.ResolveForAccountAsync(home.Id)));
        await Assert.ThrowsAsync<InvalidOperationException>(() => signatures.SetAccountAsync(Guid.NewGuid(), "x"));
    }
}
