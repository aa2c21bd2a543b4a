/*
 * An immutable node used at every level of the chat tree, with Kind telling the levels apart and
 * child nodes held in Children, which defaults to an empty array rather than null.
 */
namespace DalroLia.Core.Chat;

/// <summary>Knoten im hierarchischen Chat-Baum (Konto → Ordner → Chat).</summary>
public sealed class ChatTreeNode
{
    public string Key { get; init; } = string.Empty;
    public ChatTreeNodeKind Kind { get; init; }
    public string Title { get; init; } = string.Empty;
    public string Subtitle { get; init; } = string.Empty;
    public Guid? AccountId { get; init; }
    public string? FolderKey { get; init; }
    public Guid? ChatId { get; init; }
    public int UnreadCount { get; init; }
    public IReadOnlyList<ChatTreeNode> Children { get; init; } = Array.Empty<ChatTreeNode>();

    /// <summary>
    /// Set separately from Children, so it need not equal Children.Count.
    /// </summary>
    public int ChildCount { get; init; }

    /// <summary>Zeitangabe für die Chat-Zeile.</summary>
    public string ChatTimeLabel { get; init; } = string.Empty;

    /// <summary>Vorschau der letzten Nachricht.</summary>
    public string ChatSnippet { get; init; } = string.Empty;

    /// <summary>Bezeichnung der Chat-Art.</summary>
    public string ChatKindLabel { get; init; } = string.Empty;

    /// <summary>
    /// Shows the title alone when the subtitle is blank, otherwise "Title · Subtitle".
    /// </summary>
    public override string ToString() =>
        string.IsNullOrWhiteSpace(Subtitle) ? Title : $"{Title} · {Subtitle}";
}
