/*
 * Tests the automation rules, templates, invoice filing and AI text helpers against a fixed clock.
 * Most cases are pure functions. Only the filing test copies files, into an AreaStore folder that
 * gets no database.
 */
using DalroLia.Core.Ai;
using DalroLia.Core.Automation;
using DalroLia.Core.Email;
using DalroLia.Core.Entities;
using Xunit;

namespace DalroLia.Tests.Areas;

public sealed class AutomationAiRulesTests
{
    /// <summary>
    /// 4 March 2030, 09:00 UTC, which the period and recurrence checks measure against.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2030, 3, 4, 9, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// HasAttachments follows the file list, so a call without file names builds a mail with no
    /// attachments.
    /// </summary>
    private static NewMailInfo Mail(string subject = "Rechnung März", params string[] files) => new()
    {
        AccountId = Guid.NewGuid(),
        FromDisplay = "Huber, Anna",
        FromAddress = "anna@example.org",
        Subject = subject,
        BodyText = "Im Anhang die Rechnung.",
        AttachmentNames = files,
        HasAttachments = files.Length > 0,
    };

    [Fact]
    public void Rules_MatchOnConditions_Period_AndAttachments()
    {
        // "rechnung" matches "Rechnung März", so the subject check ignores case.
        var rule = new AutomationRule { IsEnabled = true, SubjectContains = "rechnung; invoice", RequireAttachment = true, AttachmentNameContains = ".pdf" };
        Assert.True(AutomationRules.Matches(rule, Mail("Rechnung März", "re-03.pdf"), Now));
        // Each of these fails one condition: no attachment, an attachment without ".pdf", or a
        // subject without any listed word.
        Assert.False(AutomationRules.Matches(rule, Mail("Rechnung März"), Now));
        Assert.False(AutomationRules.Matches(rule, Mail("Rechnung März", "bild.png"), Now));
        Assert.False(AutomationRules.Matches(rule, Mail("Angebot", "a.pdf"), Now));
        // With ActiveUntil one day before now, the rule no longer matches even a mail it would
        // otherwise accept.
        rule.ActiveUntil = Now.AddDays(-1);
        Assert.False(AutomationRules.Matches(rule, Mail("Rechnung", "a.pdf"), Now));

        // The invoice template files a mail whose subject has no invoice word when an attachment
        // name has one, and an empty rule files nothing.
        Assert.True(InvoiceFiling.ShouldFile(InvoiceFiling.Template(), Mail("Ihre Bestellung", "Rechnung_123.pdf")));
        Assert.False(InvoiceFiling.ShouldFile(new AutomationRule(), Mail("Ihre Bestellung")));
    }

    /// <summary>
    /// Only a personal address with the newsletter flag false may get a reply. A noreply address,
    /// the user's own address in any case, and a newsletter are refused.
    /// </summary>
    [Theory]
    [InlineData("noreply@shop.example", false, false)]
    [InlineData("anna@example.org", true, false)]
    [InlineData("ich@example.org", false, false)]
    [InlineData("anna@example.org", false, true)]
    public void AutoReply_OnlyToPeople(string sender, bool newsletter, bool allowed) =>
        Assert.Equal(allowed, AutomationRules.CanAutoReplyTo(sender, newsletter, ["Ich@Example.org"]));

    [Fact]
    public void Templates_Subjects_AndRecurrence()
    {
        // Placeholders ignore case and inner spaces ("{{ Betreff }}"), the first name comes from
        // "Huber, Anna" as "Anna", and an unknown placeholder stays as written.
        var values = AutomationTemplate.ForIncoming("Huber, Anna", "anna@example.org", "Termin", "Büro", Now);
        Assert.Equal("Guten Tag Anna, danke für „Termin“. {{Unbekannt}}",
            AutomationTemplate.Render("Guten Tag {{vorname}}, danke für „{{ Betreff }}“. {{Unbekannt}}", values));
        // A null subject template gives the incoming subject a "Re: " prefix. An empty template
        // with a subject already starting "AW: " returns it unchanged.
        Assert.Equal("Re: Termin", AutomationRules.ReplySubject(null, "Termin", values));
        Assert.Equal("AW: Termin", AutomationRules.ReplySubject("", "AW: Termin", values));

        var weekly = new ScheduledMessage { Recurrence = ScheduleRecurrence.Weekly, NextRunAt = Now };
        // A weekly message due now next runs seven days later.
        Assert.Equal(Now.AddDays(7), AutomationRules.NextRun(weekly, Now));
        // With EndAt three days away, the next weekly run would fall after it, so there is none.
        weekly.EndAt = Now.AddDays(3);
        Assert.Null(AutomationRules.NextRun(weekly, Now));
        // A one-time message has no next run once it is due.
        Assert.Null(AutomationRules.NextRun(new ScheduledMessage { Recurrence = ScheduleRecurrence.Once, NextRunAt = Now }, Now));
    }

    [Fact]
    public void InvoiceFiling_CopiesIntoTheMonthFolder_WithoutOverwriting()
    {
        // The plain constructor is enough here because only the folder is used.
        using var store = new AreaStore();
        var source = Path.Combine(store.Folder, "a.pdf");
        File.WriteAllText(source, "pdf");
        // The month folder for 15 March 2030 ends with "2030-03".
        var folder = InvoiceFiling.MonthFolder(Path.Combine(store.Folder, "Rechnungen"), new DateTimeOffset(2030, 3, 15, 12, 0, 0, TimeSpan.Zero));

        // The entry with a null source path is skipped, so only the copied file is returned.
        var first = InvoiceFiling.CopyAttachments(folder, [("Rechnung.pdf", source), ("fehlt.pdf", null)]);
        var second = InvoiceFiling.CopyAttachments(folder, [("Rechnung.pdf", source)]);

        Assert.EndsWith("2030-03", folder);
        Assert.Equal([Path.Combine(folder, "Rechnung.pdf")], first);
        // Copying the same name again yields "Rechnung (2).pdf" instead of overwriting the first
        // copy.
        Assert.Equal([Path.Combine(folder, "Rechnung (2).pdf")], second);
    }

    [Fact]
    public void ConversationBrief_Parses_AndTheMailIsReadForTheAi()
    {
        // The code fence around the answer is ignored, summary lines are joined with "\n", and the
        // leading "- " of a question is removed.
        var brief = ConversationBriefRules.Parse("""
            ```
            ZUSAMMENFASSUNG:
            Anna fragt nach dem Angebot.
            Ben schickt es Freitag.
            FRISTEN:
            2030-03-08 | Angebot senden
            FRAGEN:
            - Gilt der Rabatt?
            ```
            """)!;
        Assert.Equal("Anna fragt nach dem Angebot.\nBen schickt es Freitag.", brief.Summary);
        // A deadline line "2030-03-08 | Angebot senden" gets 08:00 as its time.
        Assert.Equal(new BriefDeadline("Angebot senden", new DateTime(2030, 3, 8, 8, 0, 0)), Assert.Single(brief.Deadlines));
        Assert.Equal(["Gilt der Rabatt?"], brief.Questions);
        // Writing the deadlines to JSON and reading them back gives equal records.
        Assert.Equal(brief.Deadlines, ConversationBriefRules.DeadlinesFromJson(ConversationBriefRules.DeadlinesToJson(brief.Deadlines)));
        // Text without the section headings gives null.
        Assert.Null(ConversationBriefRules.Parse("Hallo, wie geht's?"));

        // Tags and style content are dropped, "&amp;" is decoded, and the end of the paragraph
        // becomes a line break.
        Assert.Equal("Hallo\nWelt & mehr", AiPromptBuilder.PlainBody("<p>Hallo</p><style>p{}</style>Welt &amp; mehr", null));
        Assert.Equal("en", MailLanguages.Detect("Hello, thanks for your mail, please send the file and the report")!.Code);
        // The two-word text gives no language.
        Assert.Null(MailLanguages.Detect("OK danke"));
    }
}
