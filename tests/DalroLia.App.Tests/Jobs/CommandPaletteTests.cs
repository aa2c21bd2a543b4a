/*
 * Runs the command palette against the app's real container. A demo mailbox is added and synced,
 * and a library index with one book is written into the book HTML folder. Then the palette entries
 * are loaded and searched. A word search must give the Mail group before Bücher, and an empty
 * search must give only the Einstellungen and WhatsApp groups.
 */
using DalroLia.Core.Books;
using DalroLia.Core.Email;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace DalroLia.App.Tests.Jobs;

/// <summary>The command palette's entries from App's container, searched as the palette searches them.</summary>
public sealed class CommandPaletteTests
{
    [Fact]
    public async Task Palette_FindsMailAndBooksByWord_AndShowsSettingsAndWhatsAppBeforeTyping()
    {
        using var app = await AppRun.StartAsync();
        var account = await DemoAccount.AddAndSyncAsync(app.Services);
        // The thread with the searched word in its subject supplies the id that the mail entry
        // must carry.
        var thread = (await app.Services.GetRequiredService<IEmailInboxService>().GetThreadsAsync(account.Id))
            .First(t => t.Subject.Contains("Rechtschreib-Training"));
        // File.WriteAllTextAsync does not create directories, and the index must exist before
        // LoadAsync so that the loaded entries can hold the book.
        Directory.CreateDirectory(BookPaths.GetHtmlRoot());
        await File.WriteAllTextAsync(Path.Combine(BookPaths.GetHtmlRoot(), "library.json"), """{"books":[{"title":"Rechtschreibung kompakt"}]}""");

        var items = await app.Services.GetRequiredService<ICommandPaletteService>().LoadAsync();

        var found = CommandPalette.Search("rechtschreib", items);
        Assert.Equal(["Mail", "Bücher"], found.Select(g => g.Name));
        // The mail entry's Arg is the account id and the thread id, each in N format without
        // hyphens, joined by a bar.
        Assert.Contains(found[0].Items, i => i.Kind == "mail" && i.Arg == $"{account.Id:N}|{thread.Id:N}");
        Assert.Equal("Rechtschreibung kompakt", Assert.Single(found[1].Items).Title);
        Assert.Equal(["Einstellungen", "WhatsApp"], CommandPalette.Search("", items).Select(g => g.Name));
    }
}
