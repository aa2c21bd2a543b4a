/*
 * Converters for XAML bindings from a bool to a Visibility or a background brush. Only a boxed
 * true counts as true; null and any other value take the false branch.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;

namespace DalroLia.App.Services;

/// <summary>true → sichtbar, false → ausgeblendet.</summary>
public sealed class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language) =>
        value is true ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Only Visible converts back to true. Collapsed gives false.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, string language) =>
        value is Visibility.Visible;
}

/// <summary>true → ausgeblendet, false → sichtbar.</summary>
public sealed class InverseBoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language) =>
        value is true ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Mirror of the inverse mapping: Visible converts back to false, and anything else to true.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, string language) =>
        value is not Visibility.Visible;
}

/// <summary>Hebt Zeilen aus einer Spiel-Quelle in der Chat-Seitenleiste farbig hervor; alle anderen bleiben durchsichtig.</summary>
public sealed class GameSidebarRowBackgroundConverter : IValueConverter
{
    /// <summary>
    /// The app resource "LavenderBrush" is looked up on each call. Every false value gets a new
    /// transparent brush.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, string language) =>
        value is true
            ? (Brush)Application.Current.Resources["LavenderBrush"]
            : new SolidColorBrush(Microsoft.UI.Colors.Transparent);

    public object ConvertBack(object value, Type targetType, object parameter, string language) =>
        throw new NotSupportedException();
}
