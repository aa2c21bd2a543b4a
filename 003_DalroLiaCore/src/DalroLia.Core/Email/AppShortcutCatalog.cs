/*
 * Holds a fixed, display-only list of email-app keyboard shortcuts for the help window. Each row
 * pairs a literal key label with text keys for its action and its scope.
 */
namespace DalroLia.Core.Email;

/// <summary>
/// Fixed E-Mail-App-Tastenkürzel-Katalog fürs Hilfe-Fenster.
/// Reine Anzeige; hier ist nur die E-Mail-App
/// abgedeckt.
/// </summary>
public static class AppShortcutCatalog
{
    /// <summary>
    /// Scope values are text keys, like the action keys. Every row in the catalog uses one of these
    /// four.
    /// </summary>
    public const string ScopeInbox = "Help_ScopeInbox";
    public const string ScopeSearch = "Help_ScopeSearch";
    public const string ScopeCompose = "Help_ScopeCompose";
    public const string ScopeApp = "Help_ScopeApp";

    /// <summary>
    /// This list is built once as a static collection. Nothing here is tied to the actual key
    /// handling, so the list must be edited by hand whenever a binding changes.
    /// </summary>
    public static IReadOnlyList<AppShortcut> All { get; } =
    [
        new("Entf", "Help_ScDelete", ScopeInbox),
        new("E", "Help_ScArchive", ScopeInbox),
        new("Strg+Q", "Help_ScRead", ScopeInbox),
        new("Strg+U", "Help_ScUnread", ScopeInbox),
        new("Strg+R", "Help_ScReply", ScopeInbox),
        new("Strg+Umschalt+R", "Help_ScReplyAll", ScopeInbox),
        new("Strg+L", "Help_ScForward", ScopeInbox),
        new("Strg+N", "Help_ScCompose", ScopeInbox),
        new("Strg+F", "Help_ScSearch", ScopeInbox),
        new("J", "Help_ScNext", ScopeInbox),
        new("K", "Help_ScPrevious", ScopeInbox),
        new("Strg+K", "Help_ScQuickSearch", ScopeApp),
        new("Esc", "Help_ScClearSearch", ScopeSearch),
        new("Strg+Enter", "Help_ScSend", ScopeCompose),
        new("Strg+Umschalt+Enter", "Help_ScSendLater", ScopeCompose),
    ];
}
