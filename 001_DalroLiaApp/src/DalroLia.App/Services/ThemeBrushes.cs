/*
 * Returns the brush for an element's current light or dark theme, falling back to the app's
 * top-level resources.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace DalroLia.App.Services;

/// <summary>Liest einen Pinsel aus den App-Ressourcen passend zum Design (hell/dunkel) des Elements.</summary>
public static class ThemeBrushes
{
    public static Brush Get(FrameworkElement element, string key)
    {
        var theme = element.ActualTheme == ElementTheme.Dark ? "Dark" : "Light";
        var resources = Application.Current.Resources;
        // Only the "Dark" or "Light" theme dictionary is searched. If the key is absent there, or
        // the entry is not a Brush, the top-level entry is used and cast.
        if (resources.ThemeDictionaries.TryGetValue(theme, out var themed)
            && themed is ResourceDictionary dictionary
            && dictionary.TryGetValue(key, out var brush)
            && brush is Brush found)
        {
            return found;
        }

        return (Brush)resources[key];
    }
}
