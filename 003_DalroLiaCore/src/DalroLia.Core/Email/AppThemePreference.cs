namespace DalroLia.Core.Email;

/// <summary>
/// Shared local UI theme setting (<c>ui.theme</c> in plain local settings).
/// The stored value is English; legacy German values normalize on read.
/// </summary>
public static class AppThemePreference
{
    public const string Key = "ui.theme";

    /// <summary>
    /// Stored values use these English constants. Normalize maps " Dunkel " to "dark", and maps
    /// null or any unknown word to "system".
    /// </summary>
    public const string Light = "light";
    public const string Dark = "dark";
    public const string System = "system";

    /// <summary>
    /// Normalizes a stored value: English wins, legacy German accepted, anything
    /// else (unset, weird) becomes the appearance-following default.
    /// </summary>
    public static string Normalize(string? stored) => stored?.Trim().ToLowerInvariant() switch
    {
        Light or "hell" => Light,
        Dark or "dunkel" => Dark,
        _ => System,
    };
}
