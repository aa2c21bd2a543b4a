/*
 * Builds the print HTML from a mail model. It checks that the subject, the sender and the plain
 * body are HTML-encoded, that the date is written with its weekday, that the attachments are
 * listed, and that a missing Cc leaves no row. A second build shows that an HTML body is embedded
 * in a div, with no pre block.
 */
using DalroLia.Core.Email;

namespace DalroLia.Tests.Jobs;

/// <summary>The print and PDF template the inbox page hands to MailPrintHost.</summary>
public sealed class PrintTests
{
    [Fact]
    public void PrintTemplate_HasTheHeaderRowsGiven_EncodesText_AndListsAttachments()
    {
        var model = new MailPrintModel
        {
            Subject = "Angebot <Schulung>", From = "Lisa Berger <lisa@example.org>", To = "ich@example.org",
            Date = new DateTimeOffset(2026, 3, 10, 9, 30, 0, TimeSpan.FromHours(1)),
            BodyText = "Preis: 5 < 7", Attachments = [("angebot.pdf", 2048)],
        };

        var html = MailPrintDocument.Build(model, new MailPrintLabels(), allowRemoteContent: false);

        Assert.Contains("<h1>Angebot &lt;Schulung&gt;</h1>", html);
        Assert.Contains("Lisa Berger &lt;lisa@example.org&gt;", html);
        Assert.Contains("Dienstag, 10.03.2026 09:30", html);
        Assert.Contains("<pre>Preis: 5 &lt; 7</pre>", html);
        Assert.Contains("angebot.pdf (", html);
        // The model has no Cc, so no Cc header row may appear.
        Assert.DoesNotContain(">Cc<", html);

        // With BodyHtml set, the markup goes in unencoded and the text body is not printed.
        var withHtml = MailPrintDocument.Build(new MailPrintModel { Subject = "x", BodyHtml = "<p>Hallo</p>", BodyText = "Hallo" }, new MailPrintLabels(), false);
        Assert.Contains("<div><p>Hallo</p></div>", withHtml);
        Assert.DoesNotContain("<pre>", withHtml);
    }
}
