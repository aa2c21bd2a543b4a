using System;
using System.Linq;
using DalroLia.App.Services;
using DalroLia.Core.Diagnostics;
using DalroLia.Core.Modules;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace DalroLia.App.Views;

/// <summary>
/// Web-Modul aus einem Navigations-Tag.
/// Die Module kommen aus dem gespeicherten Layout (<see cref="ModuleLayoutStore"/>);
/// oeffnen geht ueber den gemeinsamen <see cref="DalroLia.App.Controls.WebModuleView"/>.
/// </summary>
public sealed partial class WebModulePage : Page
{
    public WebModulePage()
    {
        InitializeComponent();
    }

    /// <summary>Das Modul bleibt beim Verlassen offen („Seite im Hintergrund offen halten“).</summary>
    public bool KeepAlive => View.Module?.KeepAlive == true;

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // This method is async void, so an exception escaping it would not reach any caller; every
        // failure is logged here instead.
        try
        {
            var id = WebModules.IdFromTag(e.Parameter as string);
            var store = App.Services.GetRequiredService<SettingsService>();
            var layoutStore = new ModuleLayoutStore(
                key => store.GetPlainAsync(key),
                (key, value) => store.SavePlainAsync(key, value));
            var layout = await layoutStore.LoadAsync();
            var module = layout.WebModules.FirstOrDefault(m => m.Id == id);
            // An unknown id or a missing tag leaves the view empty, with no error logged.
            if (module is not null)
            {
                await View.ShowAsync(module);
            }
        }
        catch (Exception ex)
        {
            AppLog.Error("WebView", "Web-Modul konnte nicht geöffnet werden.", ex);
        }
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        // Beim Verlassen des Moduls wird die Webansicht freigegeben.
        if (!KeepAlive)
        {
            View.Close();
        }
        base.OnNavigatedFrom(e);
    }
}
