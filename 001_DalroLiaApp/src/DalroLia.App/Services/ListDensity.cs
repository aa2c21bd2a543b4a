using DalroLia.Core.Data;

namespace DalroLia.App.Services;

/// <summary>
/// User preference for mail/message list density (applied by each list page when
/// it is shown again). Stored via the settings table, same as other app settings.
/// </summary>
public static class ListDensity
{
    /// <summary>True for the compact (denser) list layout.</summary>
    public static bool Compact { get; private set; }

    /// <summary>Reads the preference; call once at startup.</summary>
    public static async Task LoadAsync(SettingsService settings)
        => Compact = await settings.GetPlainAsync("ui.compactList")
            .ConfigureAwait(false) == "1";

    /// <summary>Persists and publishes the preference.</summary>
    public static Task SaveAsync(SettingsService settings, bool compact)
    {
        // Published before the save finishes, so pages read it even if saving fails. LoadAsync
        // treats only "1" as compact.
        Compact = compact;
        return settings.SavePlainAsync("ui.compactList", compact ? "1" : "0");
    }
}
