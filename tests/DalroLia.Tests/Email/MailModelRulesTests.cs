/*
 * Pins the pure mail-model helpers with literal inputs and exact expected outputs, without a store
 * or network. The areas are address parsing and formatting, folder role mapping and protection,
 * List-Unsubscribe method choice, paging state, search query parsing and matching, and inline cid
 * image rewriting with its on-disk set. Only the inline-image test touches disk, in a temporary
 * folder that it removes in finally.
 */
using DalroLia.Core.Email;
using Xunit;

namespace DalroLia.Tests.Email;

public sealed class MailModelRulesTests
{
    [Fact]
    public void MailAddresses_ParsesQuotedNamesAndNameAddressPairs_AndKeepsAnInvalidEntryVisible()
    {
        var list = MailAddresses.ParseList("\"Müller, Hans\" <Hans.Mueller@Example.de>; Eva eva@firma.de, kein-at-zeichen");

        Assert.Equal(3, list.Count);
        Assert.Equal(new MailAddress("Müller, Hans", "Hans.Mueller@Example.de"), list[0]);
        Assert.Equal(new MailAddress("Eva", "eva@firma.de"), list[1]);
        Assert.False(list[2].IsValid);
        Assert.Equal("kein-at-zeichen", list[2].Address);
        // Format quotes a display name that contains a comma. AddressOf pulls out the address and
        // lower-cases it, but gives an empty string for "a@b", whose host has no dot.
        Assert.Equal("\"Müller, Hans\" <Hans.Mueller@Example.de>", MailAddresses.Format(list[0]));
        Assert.Equal("hans.mueller@example.de", MailAddresses.AddressOf(MailAddresses.Format(list[0])));
        Assert.Equal(string.Empty, MailAddresses.AddressOf("a@b"));
        // An unclosed angle bracket makes TryParse fail.
        Assert.False(MailAddresses.TryParse("Name <a@b.de", out _));

        // SplitForInput returns every entry before the last separator as a token, with the quoted
        // comma kept intact, and the text after it as the tail that is still being typed.
        var (tokens, tail) = MailAddresses.SplitForInput("a@b.de, \"X, Y\" <x@y.de>; tipp");
        Assert.Equal(["a@b.de", "\"X, Y\" <x@y.de>"], tokens);
        Assert.Equal("tipp", tail);
    }

    [Fact]
    public void MailFolderMapping_MapsRolesToKeys_AndPolicyProtectsSystemFolders()
    {
        // The role decides first: Trash maps to "trash" whatever the server name. A Custom folder
        // named INBOX maps to "inbox". Other custom names become "imap:" plus the full path, and
        // the None role with a null name maps to null.
        Assert.Equal("trash", MailFolderMapping.FolderKeyFor(MailFolderRole.Trash, "Deleted Items"));
        Assert.Equal("inbox", MailFolderMapping.FolderKeyFor(MailFolderRole.Custom, "INBOX"));
        Assert.Equal("imap:Projekte/2024", MailFolderMapping.FolderKeyFor(MailFolderRole.Custom, "Projekte/2024"));
        Assert.Null(MailFolderMapping.FolderKeyFor(MailFolderRole.None, null));
        // TargetFor reverses the mapping: an "imap:" key becomes a named target without the
        // prefix, while "newsletter" maps back to the Inbox target.
        Assert.Equal(MailFolderTarget.Named("Projekte/2024"), MailFolderMapping.TargetFor("imap:Projekte/2024"));
        Assert.Equal(MailFolderTarget.Inbox, MailFolderMapping.TargetFor("newsletter"));
        Assert.True(MailFolderMapping.DeleteIsPermanent("trash"));
        Assert.False(MailFolderMapping.DeleteIsPermanent("archive"));
        // DisplayName keeps only the last segment after the given delimiter.
        Assert.Equal("2024", MailFolderMapping.DisplayName("Projekte/2024", '/'));

        // Ohne SPECIAL-USE findet die Rolle den Ordner am üblichen Namen.
        var folders = new[]
        {
            new MailFolderInfo { FullName = "INBOX", Role = MailFolderRole.Inbox },
            new MailFolderInfo { FullName = "INBOX.Papierkorb", Role = MailFolderRole.Custom },
        };
        // Assert.Same requires the very instance from the list, not an equal copy.
        Assert.Same(folders[1], MailFolderMapping.Resolve(folders, MailFolderRole.Trash));
        Assert.Null(MailFolderMapping.Resolve(folders, MailFolderRole.Archive));

        // Protection looks at the role (Junk) as well as the server name (INBOX.Sent). The keys
        // "inbox" and "imap:Gesendet" cannot be renamed or deleted, while an ordinary custom
        // folder can be deleted.
        Assert.True(MailboxFolderPolicy.IsProtected(new MailFolderInfo { FullName = "Spam", Role = MailFolderRole.Junk }));
        Assert.True(MailboxFolderPolicy.IsProtectedServerName("INBOX.Sent"));
        Assert.False(MailboxFolderPolicy.CanRename("inbox"));
        Assert.False(MailboxFolderPolicy.CanDelete("imap:Gesendet"));
        Assert.True(MailboxFolderPolicy.CanDelete("imap:Rechnungen"));
        // A name containing the hierarchy delimiter '/' or only whitespace is refused.
        Assert.False(MailboxFolderPolicy.IsValidCreateName("a/b"));
        Assert.False(MailboxFolderPolicy.IsValidCreateName("  "));
        Assert.True(MailboxFolderPolicy.IsValidCreateName("Rechnungen 2024"));
    }

    [Fact]
    public void ListUnsubscribeParser_PrefersOneClickOnlyForHttpsWithPostHeader()
    {
        const string header = "<mailto:off@list.example?subject=unsubscribe>, <https://list.example/u/42>";

        // OneClickPost is chosen when the second header carries the one-click value and an https
        // URL is present. Both URIs are still exposed for the other methods.
        var oneClick = ListUnsubscribeParser.Parse(header, "List-Unsubscribe=One-Click");
        Assert.Equal(UnsubscribeMethod.OneClickPost, oneClick.PreferredMethod);
        Assert.Equal("https://list.example/u/42", oneClick.HttpUrl);
        Assert.Equal("mailto:off@list.example?subject=unsubscribe", oneClick.MailtoUri);

        // Without the post header the choice is HttpGet, and a plain http URL also falls back to
        // HttpGet. A mailto-only header gives Mailto, and text with no bracketed URI gives no
        // method at all.
        Assert.Equal(UnsubscribeMethod.HttpGet, ListUnsubscribeParser.Parse(header, null).PreferredMethod);
        Assert.Equal(UnsubscribeMethod.HttpGet,
            ListUnsubscribeParser.Parse("<http://list.example/u>", "List-Unsubscribe=One-Click").PreferredMethod);
        Assert.Equal(UnsubscribeMethod.Mailto, ListUnsubscribeParser.Parse("<mailto:off@list.example>", null).PreferredMethod);

        var none = ListUnsubscribeParser.Parse("kein Link", null);
        Assert.False(none.HasUnsubscribe);
        Assert.Null(none.PreferredMethod);
    }

    [Fact]
    public void MailPaging_KeepsTheServerDepth_AndStartsOverOnABrokenState()
    {
        // The offset and total survive a format and parse round trip. Unreadable text restarts at
        // (0, -1), and a total of -1 still reports more on the server. Otherwise there is more
        // while the offset is below the total.
        var (offset, total) = MailPaging.ParseState(MailPaging.FormatState(150, 420));
        Assert.Equal((150, 420), (offset, total));
        Assert.Equal((0, -1), MailPaging.ParseState("kaputt"));
        Assert.True(MailPaging.HasMoreOnServer(0, -1));
        Assert.True(MailPaging.HasMoreOnServer(150, 420));
        Assert.False(MailPaging.HasMoreOnServer(420, 420));

        // Worked numbers: with 420 on the server and 20 loaded, the range ends at 420 - 20 = 400
        // and starts 30 earlier at 370. With 410 loaded only 10 remain, so the start is held at 0.
        // With all 420 loaded the result is null.
        Assert.Equal((370, 400), MailPaging.NextOlderRange(420, 20, 30));
        Assert.Equal((0, 10), MailPaging.NextOlderRange(420, 410, 30));
        Assert.Null(MailPaging.NextOlderRange(420, 420, 30));
        // The visible count grows by the step but is capped at what is available: 50 + 50 = 100,
        // while 100 + 50 is capped at 120.
        Assert.Equal(100, MailPaging.NextVisibleCount(50, 120, 50));
        Assert.Equal(120, MailPaging.NextVisibleCount(100, 120, 50));
    }

    [Fact]
    public void MailSearchQuery_KeepsQuotedPhrases_EscapesLike_AndMergesOverlappingMatches()
    {
        // Outer spaces are trimmed and the quoted phrase stays one term with its inner space.
        // ToString re-quotes only that phrase, and an empty pair of quotes leaves the query empty.
        var query = MailSearchQuery.Parse("  Rechnung \"50% Rabatt\" rech ");

        Assert.Equal(["Rechnung", "50% Rabatt", "rech"], query.Terms);
        Assert.Equal("Rechnung \"50% Rabatt\" rech", query.ToString());
        Assert.True(MailSearchQuery.Parse(" \"\" ").IsEmpty);
        // '%' and '_' are escaped with a backslash, and the whole text is wrapped in '%' so that
        // it matches anywhere.
        Assert.Equal("%50\\% a\\_b%", MailSearchQuery.LikePattern("50% a_b"));

        // Matching ignores case. "Rechnung" at 5 with length 8 and "rech" at 5 with length 4
        // overlap and merge into (5, 8), and "50% Rabatt" starts at 18 with length 10.
        var matches = query.FindMatches("Ihre RECHNUNG mit 50% Rabatt");
        Assert.Equal([(5, 8), (18, 10)], matches);
    }

    [Fact]
    public void InlineImages_RewritesOnlyKnownCidReferences_AndReloadsTheSavedSet()
    {
        const string html = "<img src=\"cid:Logo@Firma\"><img src='cid:fehlt@firma'><a href=\"https://x.example\">x</a>";

        // Content ids come back in document order with their case kept, whichever quote style the
        // src used.
        Assert.Equal(["Logo@Firma", "fehlt@firma"], InlineImages.ReferencedContentIds(html));
        // NormalizeContentId strips the surrounding spaces, the angle brackets and the "cid:"
        // prefix.
        Assert.Equal("logo@firma", InlineImages.NormalizeContentId(" <cid:logo@firma> "));

        // The map key "<logo@firma>" still matches "cid:Logo@Firma", so both sides are normalized
        // before comparing. The unknown cid and the link are left untouched, and null html returns
        // null.
        var rewritten = InlineImages.RewriteCidReferences(html, new Dictionary<string, string> { ["<logo@firma>"] = "data:image/png;base64,AA==" });
        Assert.Equal("<img src=\"data:image/png;base64,AA==\"><img src='cid:fehlt@firma'><a href=\"https://x.example\">x</a>", rewritten);
        Assert.Null(InlineImages.RewriteCidReferences(null, new Dictionary<string, string> { ["a"] = "b" }));

        var folder = Directory.CreateTempSubdirectory("dalrolia-inline-").FullName;
        try
        {
            // A folder with no saved set loads as null.
            Assert.Null(InlineImages.TryLoad(folder));
            var file = InlineImages.FileNameFor(1, "logo", "image/png");
            File.WriteAllBytes(Path.Combine(folder, file), [1, 2, 3]);
            InlineImages.Save(folder, new Dictionary<string, string> { ["logo@firma"] = file });

            var loaded = InlineImages.TryLoad(folder);
            Assert.NotNull(loaded);
            // FileNameFor builds a two-digit index and takes the extension from the MIME type: 1,
            // "image/png" gives "inline-01.png".
            Assert.Equal("inline-01.png", file);
            // The loaded map is looked up by content id ignoring case, and each URL points at the
            // saved file.
            Assert.Contains(file, loaded.Urls["LOGO@FIRMA"]);

            // Once a listed file is missing, TryLoad returns null again instead of a partial set.
            File.Delete(Path.Combine(folder, file));
            Assert.Null(InlineImages.TryLoad(folder));
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }
}
