using DalroLia.Core.Data;
using DalroLia.Core.Entities;
using DalroLia.Core.Teams;

namespace DalroLia.Core.Email;

/// <summary>
/// Newsletter-Sammel-Schublade: rein UI-Aggregation, die einzelnen Mails bleiben unverändert.
/// Reine Newsletter werden kollabiert; Entwürfe werden nie eingefaltet.
/// </summary>
public static class NewsletterBundle
{
    /// <summary>Feste ID für den Sammel-Zeileneintrag — kein Mail-State wird geschrieben.</summary>
    public static readonly Guid RowId = Guid.Parse("b1e0a11e-0000-4000-8000-000000000156");

    /// <summary>
    /// Faltet reine Newsletter-Zeilen in genau einen Sammel-Zeileneintrag am neuesten Datum.
    /// </summary>
    public static IReadOnlyList<ThreadListItem> Collapse(IReadOnlyList<ThreadListItem> threads)
    {
        var news = threads.Where(t => t.IsNewsletter && !t.IsDraft && !t.IsNewsletterBundle).ToList();
        // Without newsletters, the input list itself comes back, unsorted.
        if (news.Count == 0)
            return threads;

        // Drafts marked as newsletters stay as their own rows.
        var others = threads.Where(t => !t.IsNewsletter || t.IsDraft).ToList();
        // A missing date sorts as oldest. Among equal dates, the earliest in the input wins.
        var newest = news.OrderByDescending(t => t.LastMessageAt ?? DateTimeOffset.MinValue).First();
        // Account and snippet come from the newest newsletter, even when newsletters from several
        // accounts are folded together.
        var sammel = new ThreadListItem
        {
            Id = RowId,
            AccountId = newest.AccountId,
            AccountLabel = newest.AccountLabel,
            Subject = $"{news.Count} Newsletter",
            ParticipantsPreview = "Newsletter",
            LastSender = "Newsletter",
            LastMessageAt = newest.LastMessageAt,
            UnreadCount = news.Sum(t => t.UnreadCount),
            MessageCount = news.Count,
            HasAttachments = news.Any(t => t.HasAttachments),
            IsNewsletter = false,
            IsNewsletterBundle = true,
            NewsletterCount = news.Count,
            Snippet = newest.Snippet,
            HasInbound = true,
            FolderKey = "inbox",
        };
        others.Add(sammel);
        // The bundle sits at its newest date. The stable sort keeps it after rows with the same
        // date.
        return others.OrderByDescending(t => t.LastMessageAt ?? DateTimeOffset.MinValue).ToList();
    }
}
