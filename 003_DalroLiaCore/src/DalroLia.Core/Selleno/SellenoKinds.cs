namespace DalroLia.Core.Selleno;

/// <summary>Farbton eines Fälligkeitsdatums auf dem Board.</summary>
public enum SellenoDateTone
{
    Neutral,
    Upcoming,
    Overdue,
}

/// <summary>Zustand einer Tagesspalte der Woche: Unterricht, schulfrei oder unbekannt (nicht angezeigt).</summary>
public enum SellenoColumnState
{
    Unknown,
    Lessons,
    Free,
}

/// <summary>Art einer Selleno-Ressource, die geöffnet werden kann.</summary>
public enum SellenoResourceKind
{
    Task,
    Lesson,
    Page,
}

/// <summary>Warum eine Selleno-Basisadresse abgelehnt wurde.</summary>
public enum SellenoBaseError
{
    None,
    NotHttps,
    UserInfo,
}
