namespace DalroLia.Core.Email;

/// <summary>Warum Fremdinhalte geladen werden dürfen oder nicht.</summary>
public enum RemoteContentReason
{
    Blocked,
    GlobalSetting,
    ThisMail,
    SenderAddress,
    Domain,
}

/// <summary>Welche Art Ressource der angezeigte Mailtext anfordert.</summary>
public enum RemoteRequestKind
{
    Other,
    Image,
    Stylesheet,
    Font,
    Document,
}

/// <summary>Urteil über eine Anfrage des angezeigten Mailtexts.</summary>
public enum RemoteRequestVerdict
{
    Allow,

    /// <summary>Ein Fremdinhalt, den das Erlauben von Fremdinhalten laden würde.</summary>
    BlockRemote,

    /// <summary>Gesperrt unabhängig von der Fremdinhalt-Freigabe (Schema, Art, ungültige Adresse).</summary>
    BlockOther,
}
