namespace DalroLia.Core.Chat;

/// <summary>Ebene eines Knotens im Chat-Baum.</summary>
public enum ChatTreeNodeKind
{
    Account,
    MailFolder,
    Chat,
}
