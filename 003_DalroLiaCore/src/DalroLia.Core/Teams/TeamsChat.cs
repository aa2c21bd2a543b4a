namespace DalroLia.Core.Teams
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.Json;

    // Microsoft Teams Graph chats — pure domain helpers, no I/O and no Graph.
    //
    // Chat type and whether a message needs a reply are kept here so both judgements have one definition.

    public static class TeamsChatKind
    {
        // The per-run persistence prefixes the chat type onto participants_json. Kept in the domain so
        // the marker's shape has exactly one definition.
        public const string MarkerPrefix = "#";

        public const string OneOnOne = "oneOnOne";
        public const string Group = "group";
        public const string Meeting = "meeting";

        // The chat type stored on an run, or null when the run predates the marker.
        public static string FromParticipantsJson(string json) => Read(json).Kind;

        // The participant count stored on an run, excluding the marker entry. 0 when unknown.
        public static int OtherCount(string json) => Read(json).Others;

        // Graph's own chatType strings pass through unchanged.
        private static (string Kind, int Others) Read(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return (null, 0);

            try
            {
                // A JSON null literal becomes an empty list. Malformed JSON or non-string entries
                // throw JsonException and yield (null, 0).
                var participants = JsonSerializer.Deserialize<List<string>>(json) ?? new List<string>();
                // The first marker entry wins. A bare "#" has no text after the prefix, so the
                // kind is null.
                var kind = participants.FirstOrDefault(p => p.StartsWith(MarkerPrefix, StringComparison.Ordinal));
                // Marker entries and blank names are not counted. ["#group","a","b"] gives
                // ("group", 2).
                return (kind != null && kind.Length > MarkerPrefix.Length ? kind.Substring(MarkerPrefix.Length) : null,
                    participants.Count(p => !p.StartsWith(MarkerPrefix, StringComparison.Ordinal) && !string.IsNullOrWhiteSpace(p)));
            }
            catch (JsonException)
            {
                return (null, 0);
            }
        }
    }

    public static class TeamsReplyNeed
    {
        // A message needs a reply when the latest message is incoming and one of:
        //  - the chat is 1:1 — every incoming message is addressed to us;
        //  - the chat type is unknown (stored before the marker) and the chat holds at most one other
        //    participant, so it reads as 1:1;
        //  - otherwise, the account was mentioned since its own last reply.
        public static bool NeedsReply(string chatType, bool lastMessageFromOther, bool mentionedSinceOwnReply,
            int otherParticipants = 0)
        {
            if (!lastMessageFromOther) return false;
            // The match ignores case, so "OneOnOne" also counts as 1:1.
            if (string.Equals(chatType, TeamsChatKind.OneOnOne, StringComparison.OrdinalIgnoreCase)) return true;
            // An empty string counts as unknown too. A count of 0 usually means "unknown", and
            // that case is also read as 1:1.
            if (string.IsNullOrEmpty(chatType) && otherParticipants <= 1) return true;
            return mentionedSinceOwnReply;
        }

        // Whether the text carries a mention: Graph's <at> markup or mention schema, else a plain-text
        // @name that does not sit inside a longer token.
        public static bool ContainsMention(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            if (text.Contains("<at", StringComparison.OrdinalIgnoreCase) ||
                text.Contains("schema.skype.com/Mention", StringComparison.OrdinalIgnoreCase)) return true;

            // The loop stops one short of the end so text[i + 1] stays in range. A trailing "@" is
            // never a mention.
            for (int i = 0; i < text.Length - 1; i++)
            {
                if (text[i] != '@') continue;
                if (i > 0 && IsTokenChar(text[i - 1])) continue;
                // Only a token char directly after the '@' makes a mention, so "@ " alone does
                // not.
                if (IsTokenChar(text[i + 1])) return true;
            }
            return false;
        }

        private static bool IsTokenChar(char value)
            => char.IsLetterOrDigit(value) || value == '.' || value == '_';
    }
}
