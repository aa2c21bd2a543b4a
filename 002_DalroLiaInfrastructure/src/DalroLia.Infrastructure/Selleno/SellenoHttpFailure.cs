namespace DalroLia.Infrastructure.Selleno;

/// <summary>Warum ein Aufruf der Selleno-Schnittstelle nichts Brauchbares lieferte.</summary>
public enum SellenoHttpFailure
{
    None,
    NotHttps,
    TokenInUrl,
    MissingAuthorization,
    BadDate,
    Timeout,
    Network,
    Status,
    Empty,
}
