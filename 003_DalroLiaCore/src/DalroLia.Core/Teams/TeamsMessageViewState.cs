namespace DalroLia.Core.Teams
{
    using System;
    using System.Text;

    // Decides whether the open chat's message list must be rebuilt.
    //
    // The view cannot tell a background refresh from a user selection, so a periodic refresh of an
    // open chat would rebuild the whole list over and over. Rebuilding tears down every row and
    // resets the scroll position, which makes the chat flicker.
    //
    // Re-render only when something the user can see actually differs, and read the scroll position
    // before touching the ItemsSource.
    public readonly record struct TeamsMessageRenderPlan(bool Render, TeamsMessageScroll Scroll);

    public sealed class TeamsMessageViewState
    {
        private Guid? _chatId;
        private string _fingerprint;

        // Distance from the bottom still counted as "at the bottom", so scrolling back after a new
        // message arrives resumes following the conversation.
        public const double BottomTolerance = 48;

        public static bool IsAtBottom(double verticalOffset, double scrollableHeight)
            => (scrollableHeight - verticalOffset) <= BottomTolerance;

        public bool IsShowing(Guid chatId) => _chatId == chatId;

        /// <summary>
        /// After Reset the next Plan always takes the new-chat branch and renders.
        /// </summary>
        public void Reset()
        {
            _chatId = null;
            _fingerprint = null;
        }

        public TeamsMessageRenderPlan Plan(TeamsChatDetail detail, bool scrollToEnd, bool atBottom)
        {
            var fingerprint = Fingerprint(detail);

            // Switching chats always renders and jumps to the bottom, ignoring scrollToEnd and
            // atBottom.
            if (_chatId != detail.Id)
            {
                _chatId = detail.Id;
                _fingerprint = fingerprint;
                return new TeamsMessageRenderPlan(true, TeamsMessageScroll.Bottom);
            }

            // An unchanged fingerprint means no render and no scroll, even when scrollToEnd was
            // asked for.
            if (_fingerprint == fingerprint)
                return new TeamsMessageRenderPlan(false, TeamsMessageScroll.Keep);

            _fingerprint = fingerprint;
            return new TeamsMessageRenderPlan(true,
                scrollToEnd || atBottom ? TeamsMessageScroll.Bottom : TeamsMessageScroll.Keep);
        }

        public static string Fingerprint(TeamsChatDetail detail)
        {
            var builder = new StringBuilder();
            // Only what is appended here can trigger a re-render. A visible field left out would
            // not refresh when it changes.
            builder.Append(detail.Id).Append('|').Append(detail.Title).Append('|').Append(detail.ChatKindLabel);

            foreach (var message in detail.Messages)
            {
                builder.Append('\n').Append(message.Id).Append('|').Append(message.ExternalId).Append('|')
                    .Append((int)message.Direction).Append('|').Append(message.FromDisplay).Append('|')
                    .Append(message.SentAt.UtcTicks).Append('|').Append(message.BodyText);

                if (message.Reply is { } reply)
                    builder.Append("|r:").Append(reply.MessageExternalId).Append(reply.Sender).Append(reply.Preview);

                builder.Append("|t:").Append(message.ReplyTargetId);

                foreach (var reaction in message.Reactions)
                    builder.Append("|e:").Append(reaction.Emoji).Append(reaction.Count).Append(reaction.Mine);

                foreach (var attachment in message.Attachments)
                    builder.Append("|a:").Append(attachment.Id).Append(attachment.FileName)
                        .Append(attachment.Size).Append(attachment.LocalPath);
            }

            return builder.ToString();
        }
    }
}
