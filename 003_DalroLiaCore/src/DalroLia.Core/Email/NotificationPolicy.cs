namespace DalroLia.Core.Email
{
    /// <summary>What to do with a notification that should otherwise be shown.</summary>
    public enum NotificationDecision { Show, Defer, Drop }

    /// <summary>
    /// Whether a mail notification may be shown, as a pure function over the settings and the
    /// message.
    ///
    /// Filters, in order: master switch, then sender, then quiet hours. VIP-only and quiet hours
    /// compose rather than fighting - a VIP message arriving at night is deferred instead of being
    /// dropped, so "VIP only" never means "missed".
    /// </summary>
    public static class NotificationPolicy
    {
        /// <param name="notificationsEnabled">The master switch.</param>
        /// <param name="vipOnly">When set, only VIP senders and own reminders may notify.</param>
        /// <param name="isVip">Whether the message's sender is a VIP.</param>
        /// <param name="isOwnReminder">Own reminders are never filtered out by VIP-only.</param>
        /// <param name="quiet">Whether quiet hours are in effect at the moment of delivery.</param>
        public static NotificationDecision Decide(
            bool notificationsEnabled,
            bool vipOnly,
            bool isVip,
            bool isOwnReminder,
            bool quiet)
        {
            // With the master switch off nothing is deferred for later, even when quiet hours are
            // also in effect.
            if (!notificationsEnabled) return NotificationDecision.Drop;
            // Own reminders get through VIP-only even from a non-VIP sender. Without VIP-only,
            // every sender gets through this check.
            if (vipOnly && !isVip && !isOwnReminder) return NotificationDecision.Drop;
            // Quiet hours come last, so anything that passed the filters is deferred here, never
            // dropped.
            return quiet ? NotificationDecision.Defer : NotificationDecision.Show;
        }
    }
}
