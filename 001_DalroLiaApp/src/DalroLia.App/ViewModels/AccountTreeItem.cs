namespace DalroLia.App.ViewModels;

/// <summary>
/// Eine Zeile des Konto-Baums im Teams-Chat (Vorlage <c>AccountTreeRowTemplate</c>): Kontokopf oder Chat/Ordner darunter.
/// Die Liste hält <see cref="DalroLia.App.Views.ChatSidebarItem"/>-Zeilen, die diese Sicht umsetzen.
/// </summary>
public interface AccountTreeItem
{
    /// <summary>
    /// Separates the account head row from the chat and folder rows below it.
    /// </summary>
    bool IsAccountHeader { get; }
    string AccountLabel { get; }
    string Title { get; }
    string Subtitle { get; }
}
