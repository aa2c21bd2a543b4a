/*
 * Tests help search and support requests. HelpCatalog searches topic texts through a lookup
 * function. ContactRequestBuilder turns form input into a mail draft and a mailto link that stays
 * within a length limit.
 */
using DalroLia.Core.Email;
using DalroLia.Core.Support;
using Xunit;

namespace DalroLia.Tests.Areas;

public sealed class HelpSupportTests
{
    private static readonly Dictionary<string, string> Texts = new()
    {
        ["Help_TopicSnooze"] = "Mails zurückstellen",
        ["Help_BodySnooze"] = "Eine Mail verschwindet bis zur gewählten Zeit aus dem Posteingang.",
        ["Help_TopicAutomation"] = "Regeln und geplante Nachrichten",
        ["Help_BodyAutomation"] = "Automatische Antworten, Weiterleiten, Rechnungen ablegen.",
        ["Help_ScArchive"] = "Archivieren",
    };

    /// <summary>
    /// Keys without a text give an empty string, so those topics match nothing through that text.
    /// </summary>
    private static string Text(string key) => Texts.GetValueOrDefault(key, string.Empty);

    [Fact]
    public void HelpSearch_FindsTopicsByWordPart_AndSupportRequestCarriesTheMessage()
    {
        // "ZURÜCKSTELL" finds "Mails zurückstellen", so the search ignores case and matches parts
        // of words.
        Assert.Equal(["snooze"], HelpCatalog.Search("ZURÜCKSTELL", Text).Select(t => t.Id));
        Assert.Equal(["automation"], HelpCatalog.Search("rechnung", Text).Select(t => t.Id));
        // Das Tastenkürzel-Thema wird auch über die Kürzel gefunden.
        Assert.Equal([HelpCatalog.ShortcutsTopicId], HelpCatalog.Search("archivieren", Text).Select(t => t.Id));
        // A whitespace-only query returns every topic.
        Assert.Equal(HelpCatalog.Topics.Count, HelpCatalog.Search("  ", Text).Count);

        // The subject line break becomes a space, and the diagnosis line with "token=" is left out
        // of the body while the other lines stay.
        var draft = ContactRequestBuilder.Build(new ContactInput(
            "Eva Maier", "eva@example.org", "Frage", "Kein\nSync",
            "Mein Postfach synchronisiert nicht.", IncludeDiagnosis: true,
            Diagnosis: "Version 1.2\nGraph token=abc123\nKonten: 2"));

        Assert.True(draft.IsValid);
        Assert.Equal(ContactRequestBuilder.Recipient, draft.Recipient);
        Assert.Equal("[Messageboard] Frage: Kein Sync", draft.Subject);
        Assert.Contains("Antwort an: eva@example.org", draft.Body);
        Assert.Contains("Mein Postfach synchronisiert nicht.", draft.Body);
        Assert.Contains("Konten: 2", draft.Body);
        Assert.DoesNotContain("abc123", draft.Body);
        Assert.StartsWith("mailto:" + ContactRequestBuilder.Recipient, ContactRequestBuilder.Mailto(draft).ToString());
    }

    [Theory]
    [InlineData("", "eva@example.org")]
    [InlineData("Hallo", "keine-adresse")]
    public void SupportRequest_WithoutMessageOrReplyAddress_IsNotValid(string message, string replyTo) =>
        Assert.False(ContactRequestBuilder.Build(new ContactInput("", replyTo, "Frage", "x", message, false, "")).IsValid);

    [Fact]
    public void LongRequest_IsCutToTheMailtoLimit()
    {
        // 400 repeats of a 16-character sentence give 6400 characters, more than the link may
        // hold.
        var draft = ContactRequestBuilder.Build(new ContactInput("", "eva@example.org", "Fehler", "lang",
            string.Concat(Enumerable.Repeat("Sehr viel Text. ", 400)), false, ""));
        // The whole mailto link, not just the body, stays within MailtoLimit.
        Assert.True(ContactRequestBuilder.Mailto(draft).OriginalString.Length <= ContactRequestBuilder.MailtoLimit);
    }
}
