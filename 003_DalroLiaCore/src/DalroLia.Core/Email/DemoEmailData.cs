/*
 * Builds a fixed sample inbox of eight messages for the given account address, with every
 * timestamp counted back from the moment of the call. The address is placed in the To field of
 * received messages and in the From field of the two written by the account itself, so the same
 * list fits whichever account asks. Three messages form one reply chain, one starts a second
 * thread, and two carry unsubscribe headers. HTML bodies, one attachment and an empty plain-text
 * body are also included.
 */
namespace DalroLia.Core.Email;

/// <summary>
/// Beispieldaten für den ersten Start ohne Cloud-App.
/// </summary>
public static class DemoEmailData
{
    /// <summary>
    /// Synthetische Inbox-Daten für Demo/Präsentation — nur zum Anzeigen vorgesehen, keine echten
    /// Privatdaten.
    /// </summary>
    public static IReadOnlyList<FetchedEmailMessage> BuildSampleInbox(string accountAddress)
    {
        // The current time is read once and shared by every message, so the gaps between messages
        // stay exact within one list. For example, at 12:00 UTC the first message is dated 10:00
        // the day before (minus 26 hours), its reply 14:00 the day before (minus 22 hours) and the
        // third 07:00 today (minus 5 hours). A second call yields the same messages dated later.
        var now = DateTimeOffset.UtcNow;
        // Both thread roots are written without angle brackets and gain them only inside the
        // References values. No message in the list has either root as its ExternalId, so a thread
        // is linked by a shared ancestor that is never itself part of the list.
        var rootA = "demo-root-angebot@velrorix";
        // The second root appears only in the fourth message's References header, so that message
        // begins its own thread and does not join the reply chain of the first root.
        var rootB = "demo-root-termin@velrorix";

        // The list is not sorted by date: the oldest message (minus two days) is fifth and the
        // newest (minus 40 minutes) is last. Any caller that needs chronological order has to sort
        // it. Only the newsletter and the last message set List-Unsubscribe together with the
        // One-Click post header. The last message also has an empty plain-text body and carries
        // its content only as HTML.
        return
        [
            new FetchedEmailMessage
            {
                // ExternalIds are constant strings in angle brackets, so every call returns the
                // same ids and only the timestamps differ. The second and third messages point at
                // their parents through InReplyTo. Each References value lists the root first and
                // then every earlier message in the chain, oldest first. The third message
                // therefore carries three entries. It sets HasAttachments and lists one PDF whose
                // LocalPathOrBlobRef is null, giving it a size and type but no stored content.
                ExternalId = "<demo-msg-1@velrorix>",
                Subject = "Angebot Schulung Rechtschreib-Training",
                FromDisplay = "Lisa Berger",
                FromAddress = "lisa.berger@beispielschule.example",
                ToAddresses = accountAddress,
                ReferencesHeader = $"<{rootA}>",
                BodyText = "Hallo Ralvodex,\n\nvielen Dank für das Gespräch. Könnt ihr uns bitte ein Angebot für 12 Schüler:innen schicken?\n\nLiebe Grüße\nLisa",
                SentAt = now.AddHours(-26),
                HasAttachments = false
            },
            new FetchedEmailMessage
            {
                ExternalId = "<demo-msg-2@velrorix>",
                Subject = "Re: Angebot Schulung Rechtschreib-Training",
                FromDisplay = "Ömers Team",
                FromAddress = accountAddress,
                ToAddresses = "lisa.berger@beispielschule.example",
                InReplyTo = "<demo-msg-1@velrorix>",
                ReferencesHeader = $"<{rootA}> <demo-msg-1@velrorix>",
                BodyText = "Hallo Lisa,\n\nklar — ich schicke dir heute Nachmittag die Varianten (einzeln / Gruppen).\n\nBeste Grüße\nRalvodex",
                SentAt = now.AddHours(-22),
                HasAttachments = false
            },
            new FetchedEmailMessage
            {
                ExternalId = "<demo-msg-3@velrorix>",
                Subject = "Re: Angebot Schulung Rechtschreib-Training",
                FromDisplay = "Lisa Berger",
                FromAddress = "lisa.berger@beispielschule.example",
                ToAddresses = accountAddress,
                InReplyTo = "<demo-msg-2@velrorix>",
                ReferencesHeader = $"<{rootA}> <demo-msg-1@velrorix> <demo-msg-2@velrorix>",
                BodyText = "Super, danke! Bitte auch die Variante mit Nachmittagstermin erwähnen.",
                SentAt = now.AddHours(-5),
                HasAttachments = true,
                Attachments = [new FetchedAttachment { FileName = "raumplan.pdf", Mime = "application/pdf", Size = 48_200, LocalPathOrBlobRef = null }]
            },
            new FetchedEmailMessage
            {
                ExternalId = "<demo-msg-4@velrorix>",
                Subject = "Termin Koordination nächste Woche",
                FromDisplay = "Markus Hofer",
                FromAddress = "markus@partner.example",
                ToAddresses = accountAddress,
                CcAddresses = "office@telvavel.com",
                BodyText = "Servus,\n\nhättet ihr Dienstag 14:00 für einen kurzen Call?\n\nLG Markus",
                SentAt = now.AddHours(-3),
                HasAttachments = false,
                InReplyTo = null,
                ReferencesHeader = $"<{rootB}>"
            },
            new FetchedEmailMessage
            {
                ExternalId = "<demo-msg-5@velrorix>",
                Subject = "Willkommen bei Ralvodex",
                FromDisplay = "Ömers Team",
                FromAddress = "noreply@telvavel.com",
                ToAddresses = accountAddress,
                BodyText = "Das ist dein Demo-Postfach.\n\nOhne Azure-/Google-App-Registrierung siehst du hier Beispieldaten. Mit IMAP-Zugangsdaten oder OAuth synchronisiert die App echte Mails.",
                SentAt = now.AddDays(-2),
                HasAttachments = false
            },
            new FetchedEmailMessage
            {
                ExternalId = "<demo-msg-sent@velrorix>",
                Subject = "Unterlagen Rechtschreib-Training",
                FromDisplay = "Ömers Team",
                FromAddress = accountAddress,
                ToAddresses = "office@beispielschule.example",
                BodyText = "Hallo,\n\nanbei die Unterlagen für das Rechtschreib-Training.\n\nBeste Grüße\nÖmers Team",
                SentAt = now.AddHours(-12),
                HasAttachments = false
            },
            new FetchedEmailMessage
            {
                ExternalId = "<demo-msg-newsletter@velrorix>",
                Subject = "Ömers Team Newsletter — Tipps für diese Woche",
                FromDisplay = "Ömers Newsletter",
                FromAddress = "newsletter@telvavel.com",
                ToAddresses = accountAddress,
                BodyText = "Hallo!\n\nHier sind drei kurze Tipps für dein Rechtschreib-Training diese Woche.\n\nDu kannst diesen Newsletter jederzeit abbestellen — nutze in der App die Schaltfläche „Abbestellen“.\n\nLiebe Grüße\nÖmers Team",
                BodyHtml = "<!DOCTYPE html><html><head><style>body{font-family:Arial,sans-serif;color:#17293A}.hero{background:#F26B3A;color:#fff;padding:16px}.tip{padding:8px 0;border-bottom:1px solid #C9D8E6}</style></head><body>"
                    + "<div class=\"hero\"><h1>Ömers Team Newsletter</h1><p>Tipps für diese Woche</p></div>"
                    + "<div class=\"tip\">1. Kurze Übungseinheiten schlagen lange Marathons.</div>"
                    + "<div class=\"tip\">2. Fehler als Lernchance markieren.</div>"
                    + "<div class=\"tip\">3. Fördern mit Coral-CTA und Navy-Struktur.</div>"
                    + "<p>Abbestellen über die App-Schaltfläche „Abbestellen“.</p>"
                    + "</body></html>",
                SentAt = now.AddHours(-1),
                HasAttachments = false,
                ListUnsubscribeHeader = "<mailto:unsubscribe@telvavel.com?subject=unsubscribe-newsletter>, <https://demo.telvavel.local/unsubscribe/newsletter>",
                ListUnsubscribePostHeader = "List-Unsubscribe=One-Click"
            },
            new FetchedEmailMessage
            {
                ExternalId = "<demo-msg-nike-html@velrorix>",
                Subject = "Nike — Member Exclusive: Fresh Drops",
                FromDisplay = "Nike",
                FromAddress = "nike@official.nike.com",
                ToAddresses = accountAddress,
                BodyText = string.Empty,
                BodyHtml = "<html><head><style type=\"text/css\">\n"
                    + "@font-face{font-family:Nike;src:url(https://www.nike.com/fonts/nike.woff2) format(\"woff2\")}\n"
                    + "body{margin:0;padding:0;background:#111;color:#fff;font-family:Nike,Helvetica,Arial,sans-serif}\n"
                    + ".wrap{max-width:600px;margin:0 auto;padding:24px}\n"
                    + ".logo{font-size:28px;font-weight:bold;letter-spacing:4px;font-family:Nike,Helvetica,sans-serif}\n"
                    + ".cta{display:inline-block;margin-top:20px;padding:12px 28px;background:#f5f5f5;color:#111;text-decoration:none;font-weight:bold}\n"
                    + "</style></head><body><div class=\"wrap\"><div class=\"logo\">NIKE</div>\n"
                    + "<h1>Fresh Drops for Members</h1>\n"
                    + "<p>Just in — member exclusives this week. Shop the latest before they're gone.</p>\n"
                    + "<a class=\"cta\" href=\"https://www.nike.com\">Shop Now</a>\n"
                    + "<p style=\"font-size:12px;opacity:.7;margin-top:32px\">You are receiving this because you opted in to Nike emails.</p>\n"
                    + "</div></body></html>",
                SentAt = now.AddMinutes(-40),
                HasAttachments = false,
                ListUnsubscribeHeader = "<https://www.nike.com/unsubscribe>, <mailto:unsubscribe@official.nike.com?subject=unsubscribe>",
                ListUnsubscribePostHeader = "List-Unsubscribe=One-Click"
            }
        ];
    }
}
