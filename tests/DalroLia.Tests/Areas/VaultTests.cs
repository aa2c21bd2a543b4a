/*
 * Tests VaultService against a temporary store. It covers saving travel cards with attachments,
 * how category and title are normalized on save, listing, searching, and deleting along with the
 * stored attachment file. It also checks the limit on files per save and extraction without an API
 * key. Matches copies the search over the card's visible fields.
 */
using DalroLia.Infrastructure.Ai;
using DalroLia.Infrastructure.Secrets;
using DalroLia.Core.Entities;
using DalroLia.Core.Vault;
using Xunit;

namespace DalroLia.Tests.Areas;

public sealed class VaultTests
{
    /// <summary>Wie App.xaml.cs, ohne Selleno-Token (die Karten bleiben lokal) und ohne API-Key (der Demo-Anbieter antwortet).</summary>
    private static VaultService Vault(AreaStore store)
    {
        // Secrets and vault files go under the store's own folder, so each test works on its own
        // vault.
        var secrets = new DpapiSecretVault(Path.Combine(store.Folder, "secrets"));
        return new VaultService(store.Factory, new VaultRemoteProvider(secrets, store.Factory), new AiProviderResolver(secrets, store.Factory),
            filesDirectory: Path.Combine(store.Folder, "vault"));
    }

    [Fact]
    public async Task Cards_AreListed_Searched_AndDeleted()
    {
        using var store = await AreaStore.CreateAsync();
        IVaultService vault = Vault(store);
        // The title has spaces around it and the category is a display label, so the test can see
        // both being normalized on save.
        var flight = new VaultCardEntity { Category = "Flug & Bahn", Title = "  Flug Wien – Rom ", Reference = "ABC123" };
        var hotel = new VaultCardEntity { Category = "unbekannt", Title = "Hotel Roma", Place = "Via Nazionale" };
        var attachment = Path.Combine(store.Folder, "buchung.pdf");
        await File.WriteAllTextAsync(attachment, "%PDF-1.4");
        await vault.SaveAsync(flight, [attachment]);
        await vault.SaveAsync(hotel);

        var cards = await vault.ListAsync();
        Assert.Equal(2, cards.Count);
        var saved = cards.Single(c => c.Id == flight.Id);
        // The label "Flug & Bahn" is stored as the key "flight" and the title is trimmed. An
        // unknown category falls back to "other".
        Assert.Equal(("flight", "Flug Wien – Rom"), (saved.Category, saved.Title));
        Assert.Equal("other", cards.Single(c => c.Id == hotel.Id).Category);
        // VaultFiles.List reads the attachments recorded on the saved card. GetFilePathAsync must
        // resolve that entry to a file that exists.
        var file = Assert.Single(VaultFiles.List(saved));
        Assert.True(File.Exists(await vault.GetFilePathAsync(saved.Id, file.Id)));

        // Gesucht wird in Titel, Ort, Nummer und der Kartenart (wie die Mappe-Seite).
        Assert.Equal([flight.Id], cards.Where(c => Matches(c, "abc1")).Select(c => c.Id));
        // "bahn" appears only in the category label, so this hit proves the label is searched as
        // well as the stored key.
        Assert.Equal([flight.Id], cards.Where(c => Matches(c, "bahn")).Select(c => c.Id));
        Assert.Equal([hotel.Id], cards.Where(c => Matches(c, "nazionale")).Select(c => c.Id));

        await vault.DeleteAsync(flight.Id);
        Assert.Equal([hotel.Id], (await vault.ListAsync()).Select(c => c.Id));
        // An attachment is stored as its id in "N" format plus ".bin" in the vault folder, and
        // deleting the card removes that file.
        Assert.False(File.Exists(Path.Combine(store.Folder, "vault", file.Id.ToString("N") + ".bin")));
    }

    [Fact]
    public async Task Save_RefusesTooManyFiles_AndExtractWithoutKeyGivesNoCard()
    {
        using var store = await AreaStore.CreateAsync();
        var vault = Vault(store);
        // Eleven files are refused, and the list stays empty afterwards, so the card is not saved
        // when the limit throws.
        var files = Enumerable.Range(0, 11).Select(i => Path.Combine(store.Folder, $"f{i}.txt")).ToList();
        foreach (var f in files) await File.WriteAllTextAsync(f, "x");

        await Assert.ThrowsAsync<InvalidOperationException>(() => vault.SaveAsync(new VaultCardEntity { Title = "Zu viel" }, files));
        Assert.Empty(await vault.ListAsync());
        // Without an API key, extraction gives null rather than a half-filled card.
        Assert.Null(await vault.ExtractAsync("Flug OS 501 am 12.04.2030 von Wien nach Rom, Buchung XY12Z"));
    }

    /// <summary>
    /// Null fields are skipped by the ?. together with == true. Case is ignored using the current
    /// culture, and the category is matched through its label, not its key.
    /// </summary>
    private static bool Matches(VaultCardEntity card, string query) =>
        new[] { card.Title, card.Place, card.Reference, card.People, card.Details, card.Price, VaultCategory.Label(card.Category) }
            .Any(field => field?.Contains(query, StringComparison.CurrentCultureIgnoreCase) == true);
}
