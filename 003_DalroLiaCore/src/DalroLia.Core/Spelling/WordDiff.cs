using System.Text;
using System.Text.RegularExpressions;

namespace DalroLia.Core.Spelling;

/// <summary>
/// Word-level LCS diff between the recognised text and the corrected text:
/// deletions and additions are reported as separate segments, so the changed
/// spots can be highlighted at a glance.
/// </summary>
public static partial class WordDiff
{
    /// <summary>
    /// At this cap the LCS table is at most 1501 × 1501 ints, about 9 MB.
    /// </summary>
    private const int MaxTokens = 1500;

    /// <summary>
    /// The segments in flowing order: unchanged ones plus <see cref="DiffKind.Removed"/> (from the original) and
    /// <see cref="DiffKind.Added"/> (from the correction); adjacent runs are merged.
    /// </summary>
    public static IReadOnlyList<DiffSegment> Compute(string original, string corrected)
    {
        original ??= string.Empty;
        corrected ??= string.Empty;
        // Identical texts skip the diff; two empty texts give no segments at all.
        if (string.Equals(original, corrected, StringComparison.Ordinal))
            return original.Length == 0 ? Array.Empty<DiffSegment>() : new[] { new DiffSegment(DiffKind.Same, original) };

        var oldTokens = Tokenize(original);
        var newTokens = Tokenize(corrected);

        // A very long text would take O(n·m) memory — instead the whole text
        // is marked as replaced.
        if (oldTokens.Count > MaxTokens || newTokens.Count > MaxTokens)
            return Merge(new List<DiffSegment>
            {
                new DiffSegment(DiffKind.Removed, original),
                new DiffSegment(DiffKind.Added, corrected)
            });

        // LCS table: lcs[i,j] = length of the common sequence of oldTokens[i..] and newTokens[j..].
        var lcs = new int[oldTokens.Count + 1, newTokens.Count + 1];
        // The table fills from the end, so lcs[i + 1, *] and lcs[i, j + 1] are ready; the extra
        // last row and column stay 0 as the base case.
        for (var i = oldTokens.Count - 1; i >= 0; i--)
            for (var j = newTokens.Count - 1; j >= 0; j--)
                lcs[i, j] = oldTokens[i] == newTokens[j] ? lcs[i + 1, j + 1] + 1 : Math.Max(lcs[i + 1, j], lcs[i, j + 1]);

        var segments = new List<DiffSegment>();
        var x = 0;
        var y = 0;
        while (x < oldTokens.Count && y < newTokens.Count)
        {
            if (oldTokens[x] == newTokens[y])
            {
                segments.Add(new DiffSegment(DiffKind.Same, oldTokens[x]));
                x++;
                y++;
            }
            else if (lcs[x + 1, y] >= lcs[x, y + 1])
            {
                segments.Add(new DiffSegment(DiffKind.Removed, oldTokens[x++]));
            }
            else
            {
                segments.Add(new DiffSegment(DiffKind.Added, newTokens[y++]));
            }
        }
        // Once one side is used up, the rest of the other side is entirely removed or entirely
        // added.
        while (x < oldTokens.Count)
            segments.Add(new DiffSegment(DiffKind.Removed, oldTokens[x++]));
        while (y < newTokens.Count)
            segments.Add(new DiffSegment(DiffKind.Added, newTokens[y++]));

        return Merge(segments);
    }

    /// <summary>
    /// An empty diff reports no changes.
    /// </summary>
    public static bool HasChanges(IReadOnlyList<DiffSegment> diff) => diff.Any(s => s.Kind != DiffKind.Same);

    // Words, whitespace and punctuation each form their own tokens.
    [GeneratedRegex(@"\s+|\w+|[^\w\s]")]
    private static partial Regex TokenRegex();

    /// <summary>
    /// Every character is whitespace, a word character or neither, so the tokens concatenate back
    /// to the input. Same plus Removed text rebuilds the original, and Same plus Added text
    /// rebuilds the correction.
    /// </summary>
    private static List<string> Tokenize(string text) =>
        TokenRegex().Matches(text).Select(m => m.Value).ToList();

    /// <summary>
    /// For example, Removed "a", Added "b", Removed " " merge into Removed "a " followed by Added
    /// "b".
    /// </summary>
    private static List<DiffSegment> Merge(List<DiffSegment> segments)
    {
        var merged = new List<DiffSegment>();
        var i = 0;
        while (i < segments.Count)
        {
            if (segments[i].Kind == DiffKind.Same)
            {
                var sb = new StringBuilder();
                while (i < segments.Count && segments[i].Kind == DiffKind.Same)
                    sb.Append(segments[i++].Text);
                merged.Add(new DiffSegment(DiffKind.Same, sb.ToString()));
                continue;
            }

            // A changed block is emitted as one removed run followed by one
            // added run, so removals and additions don't interleave.
            var removed = new StringBuilder();
            var added = new StringBuilder();
            while (i < segments.Count && segments[i].Kind != DiffKind.Same)
            {
                (segments[i].Kind == DiffKind.Removed ? removed : added).Append(segments[i].Text);
                i++;
            }
            // Empty runs are skipped, so no segment ever has empty text.
            if (removed.Length > 0)
                merged.Add(new DiffSegment(DiffKind.Removed, removed.ToString()));
            if (added.Length > 0)
                merged.Add(new DiffSegment(DiffKind.Added, added.ToString()));
        }
        return merged;
    }
}
