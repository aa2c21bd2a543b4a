using Microsoft.UI.Xaml;
using DalroLia.Core.Diagnostics;
using DalroLia.Core.Email;

namespace DalroLia.App.Services;

/// <summary>
/// Applies the stored theme preference to a window.
/// </summary>
public static class AppThemeApplier
{
    /// <summary>
    /// Does nothing until the window has FrameworkElement content. Any normalized value other than
    /// "light" or "dark" follows the system theme.
    /// </summary>
    public static void Apply(Window? window, string? stored)
    {
        if (window?.Content is not FrameworkElement root)
            return;

        try
        {
            // Normalize through Core first: stale, corrupted, or externally
            // edited values cannot collapse the window to the dual-theme
            // resource fallback or throw during early shell activation.
            root.RequestedTheme = AppThemePreference.Normalize(stored) switch
            {
                "light" => ElementTheme.Light,
                "dark" => ElementTheme.Dark,
                _ => ElementTheme.Default,
            };
        }
        catch (Exception exception)
        {
            AppLog.Warning("E-Mail", "Darstellung konnte nicht gesetzt werden: "
                + exception.Message);
        }
    }
}
