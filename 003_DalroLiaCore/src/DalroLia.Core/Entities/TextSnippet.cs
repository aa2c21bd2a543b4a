using System;

namespace DalroLia.Core.Entities;

/// <summary>
/// A local text snippet: a short trigger
/// token (<c>/lg</c>, <c>/bh</c>) that expands into full text while typing in the
/// message editor, and a row in the settings page to fill and edit. Lives ONLY
/// in local storage — no syncing, roaming, backup/restore, import/export, and
/// not in the quick-action bundle.
/// </summary>
public sealed class TextSnippet
{
    /// <summary>
    /// Rows are told apart by this id alone. Note that the expander lower-cases typed tokens before
    /// looking them up.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// Trigger token, written by the user with its leading <c>/</c>, e.g.
    /// <c>/lg</c>. The UI keeps tokens free of whitespace and unique,
    /// case-sensitive — but the data layer does not enforce that, so the exact
    /// expansion lookup tolerates more than one row holding the same token.
    /// </summary>
    public string Token { get; set; } = string.Empty;

    /// <summary>Full text the token expands to when typed and confirmed.</summary>
    public string Body { get; set; } = string.Empty;

    /// <summary>
    /// Starts at the construction time. Edits have to set it again.
    /// </summary>
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
}
