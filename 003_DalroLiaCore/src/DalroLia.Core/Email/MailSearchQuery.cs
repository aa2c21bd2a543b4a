using System.Text;

namespace DalroLia.Core.Email;

/// <summary>
/// Ein Suchtext, zerlegt in Begriffe (Leerraum trennt, „in Anführungszeichen“ bleibt ein Begriff). Ein Treffer
/// enthält jeden Begriff, Groß-/Kleinschreibung egal.
/// </summary>
public sealed class MailSearchQuery
{
    private MailSearchQuery(IReadOnlyList<string> terms) => Terms = terms;

    public IReadOnlyList<string> Terms { get; }

    public bool IsEmpty => Terms.Count == 0;

    public static MailSearchQuery Parse(string? text)
    {
        var terms = new List<string>();
        var current = new StringBuilder();
        var quoted = false;
        void Flush()
        {
            var term = current.ToString().Trim();
            if (term.Length > 0 && !terms.Contains(term, StringComparer.OrdinalIgnoreCase))
            {
                terms.Add(term);
            }

            current.Clear();
        }

        foreach (var c in text ?? string.Empty)
        {
            if (c == '"')
            {
                Flush();
                quoted = !quoted;
            }
            else if (char.IsWhiteSpace(c) && !quoted)
            {
                Flush();
            }
            else
            {
                current.Append(c);
            }
        }

        Flush();
        return new MailSearchQuery(terms);
    }

    /// <summary>LIKE-Muster „%Begriff%“; %, _ und \ werden mit \ maskiert.</summary>
    public static string LikePattern(string term)
        => "%" + term.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%";

    /// <summary>Die Fundstellen aller Begriffe im Text, nach Position sortiert und ohne Überlappung.</summary>
    public IReadOnlyList<(int Start, int Length)> FindMatches(string? text)
    {
        var hits = new List<(int Start, int End)>();
        if (string.IsNullOrEmpty(text))
        {
            return Array.Empty<(int, int)>();
        }

        foreach (var term in Terms)
        {
            var at = text.IndexOf(term, StringComparison.OrdinalIgnoreCase);
            while (at >= 0)
            {
                hits.Add((at, at + term.Length));
                at = at + term.Length < text.Length
                    ? text.IndexOf(term, at + term.Length, StringComparison.OrdinalIgnoreCase)
                    : -1;
            }
        }

        var merged = new List<(int Start, int Length)>();
        var open = -1;
        var end = -1;
        foreach (var (start, stop) in hits.OrderBy(h => h.Start))
        {
            if (open >= 0 && start <= end)
            {
                end = Math.Max(end, stop);
                continue;
            }

            if (open >= 0)
            {
                merged.Add((open, end - open));
            }

            (open, end) = (start, stop);
        }

        if (open >= 0)
        {
            merged.Add((open, end - open));
        }

        return merged;
    }

    /// <summary>Die Begriffe als Suchtext; Begriffe mit Leerraum in Anführungszeichen.</summary>
    public override string ToString()
        => string.Join(" ", Terms.Select(t => t.Any(char.IsWhiteSpace) ? "\"" + t + "\"" : t));
}

/// <summary>Eine Suchanfrage aus dem Suchfeld.</summary>
public sealed class MailSearchRequest
{
    public string Text { get; init; } = string.Empty;
    public Guid? AccountId { get; init; }
    public string? FolderKey { get; init; }

    /// <summary>Über alle Konten und Ordner statt nur im gewählten Ordner.</summary>
    public bool AllFolders { get; init; }

    /// <summary>Konversationen, die eine Serversuche schon gefunden hat und die immer mitgelistet werden.</summary>
    public IReadOnlyCollection<Guid> IncludeThreadIds { get; init; } = Array.Empty<Guid>();

    public int MaxResults { get; init; } = 500;

    /// <summary>Serversuche ohne den Ergebnis-Cache.</summary>
    public bool BypassCache { get; init; }
}

/// <summary>Ergebnis einer Serversuche über Konten und Ordner.</summary>
public sealed class ServerSearchResult
{
    public IReadOnlyList<Guid> ThreadIds { get; init; } = Array.Empty<Guid>();
    public int MessagesFound { get; init; }
    public int MessagesAdded { get; init; }
    public IReadOnlyList<string> Errors { get; init; } = Array.Empty<string>();
}
