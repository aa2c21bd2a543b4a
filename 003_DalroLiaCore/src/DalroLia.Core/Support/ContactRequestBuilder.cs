/*
 * Turns contact-form input into an email draft and a mailto URI. Build checks the message and
 * reply address, flattens topic and subject into one line, and writes name, reply address, message
 * and, when requested, the diagnosis after FilterDiagnosis has dropped marked lines. Mailto
 * escapes the draft into a URI and shortens the body until the URI fits MailtoLimit.
 */
namespace DalroLia.Core.Support
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using DalroLia.Core.Email;

    public sealed record ContactInput(
        string Name, string ReplyTo, string Topic, string Subject,
        string Message, bool IncludeDiagnosis, string Diagnosis);

    public sealed record ContactDraft(bool IsValid, string Recipient, string Subject, string Body);

    public static class ContactRequestBuilder
    {
        // Superadmin self-test account.
        public const string Recipient = "contact@helpdesk.example";

        // Windows admits roughly 2048 chars in a URI; keep the body short of that so the mail app opens.
        public const int MailtoLimit = 1800;

        /// <summary>
        /// Matched as case-insensitive substrings, so any line merely containing "Token" anywhere
        /// is dropped as well.
        /// </summary>
        private static readonly string[] SecretMarkers = ["token", "bearer", "password", "api_key",
            "authorization", "shp_live_"];

        // Builds the outgoing request from the form. Invalid until the user typed a message and a
        // usable reply-to address — the submit button keys off this.
        public static ContactDraft Build(ContactInput input)
        {
            var message = (input.Message ?? string.Empty).Trim();
            var replyTo = (input.ReplyTo ?? string.Empty).Trim();
            // Both values are trimmed first, so a whitespace-only message counts as empty; an
            // invalid draft keeps the recipient but has an empty subject and body.
            if (message.Length == 0 || !MailAddresses.IsValidAddress(replyTo))
                return new ContactDraft(false, Recipient, string.Empty, string.Empty);

            // OneLine turns null into empty, so empty topic and subject give "[Messageboard] : ".
            var subject = "[Messageboard] " + OneLine(input.Topic) + ": " + OneLine(input.Subject);

            var body = new StringBuilder();
            var name = OneLine(input.Name);
            // The name line is left out entirely when the flattened name is empty.
            if (name.Length > 0) body.Append("Name: ").AppendLine(name);
            body.Append("Antwort an: ").AppendLine(replyTo);
            body.AppendLine();
            body.AppendLine(message);

            if (input.IncludeDiagnosis && !string.IsNullOrWhiteSpace(input.Diagnosis))
            {
                body.AppendLine();
                body.AppendLine("---");
                body.Append(FilterDiagnosis(input.Diagnosis));
            }

            return new ContactDraft(true, Recipient, subject, body.ToString());
        }

        public static string OneLine(string value)
            => (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();

        // Drops any line that could carry a secret; the rest of the diagnosis is sent verbatim.
        public static string FilterDiagnosis(string diagnosis)
        {
            var kept = new List<string>();
            // CRLF becomes LF before splitting and kept lines are rejoined with LF, so the result
            // never contains CRLF.
            foreach (var line in (diagnosis ?? string.Empty).Replace("\r\n", "\n").Split('\n'))
            {
                if (SecretMarkers.Any(marker => line.Contains(marker, StringComparison.OrdinalIgnoreCase))) continue;
                kept.Add(line);
            }

            return string.Join("\n", kept);
        }

        public static Uri Mailto(ContactDraft draft)
        {
            var body = draft.Body;
            var uri = Format(draft.Subject, body);

            // The length checked is the escaped URI, so characters that escape to several bytes
            // count more than once; with plain ASCII, a 1900-character URI needs two 80-character
            // cuts to reach 1740.
            while (uri.Length > MailtoLimit && body.Length > 0)
            {
                // Math.Max keeps the length from going negative when fewer than 80 characters
                // remain; the body then becomes empty and the loop ends even if the URI is still
                // too long.
                body = body.Substring(0, Math.Max(0, body.Length - 80));
                uri = Format(draft.Subject, body);
            }

            return new Uri(uri);
        }

        private static string Format(string subject, string body)
            => "mailto:" + Recipient + "?subject=" + Uri.EscapeDataString(subject) + "&body=" + Uri.EscapeDataString(body);
    }
}
