namespace DalroLia.App.Services;

/// <summary>
/// Gespeicherte Reihenfolge, in der ein Gespräch für die Darstellung sortiert
/// wird: neueste Nachricht zuerst oder zuletzt.
/// </summary>
public static class ReadingOrder
{
    public const string Key = "ui.reading.newestFirst";

    public static bool NewestFirst { get; private set; }

    public static async Task LoadAsync(SettingsService settings)
    {
        // Any value other than "1", including a missing one, means oldest first.
        NewestFirst = await settings.GetPlainAsync(Key).ConfigureAwait(false) == "1";
    }

    public static Task SaveAsync(SettingsService settings, bool newestFirst)
    {
        // The in-memory value changes before the save completes, so readers see it even if saving
        // fails.
        NewestFirst = newestFirst;
        return settings.SavePlainAsync(Key, newestFirst ? "1" : "0");
    }
}
