using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace DalroLia.App.Services;

/// <summary>Beschriftet ein Bedienelement ohne sichtbaren Text (Symbolknopf): Tooltip und Sprachausgabe-Name.</summary>
public static class Loc
{
    public static void Apply(DependencyObject element, string key)
    {
        var text = Strings.Get(key);
        ToolTipService.SetToolTip(element, text);
        AutomationProperties.SetName(element, text);
    }
}
