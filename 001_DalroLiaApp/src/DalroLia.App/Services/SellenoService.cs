namespace DalroLia.App.Services;

/// <summary>Einstellungen der Schul.hero-Anbindung.</summary>
public sealed record SellenoSettingsView(
    string? BaseUrl,
    bool HasToken,
    DateTimeOffset? LastSync);
