using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using DalroLia.Core.Diagnostics;

namespace DalroLia.App.Services;

/// <summary>
/// Steuert den Statusstreifen einer Seite: zeigt einen Text, schreibt ihn (auf Wunsch) ins App-Protokoll
/// und blendet Hinweise nach einigen Sekunden wieder aus; Warnungen und Fehler bleiben stehen, bis man sie schließt.
/// </summary>
public sealed class StatusBannerController
{
    private static readonly TimeSpan AutoHideAfter = TimeSpan.FromSeconds(6);

    private readonly FrameworkElement _panel;
    private readonly TextBlock _text;
    private readonly string _source;
    private readonly DispatcherTimer _hideTimer = new() { Interval = AutoHideAfter };

    public StatusBannerController(FrameworkElement panel, TextBlock text, Button closeButton, string source)
    {
        _panel = panel;
        _text = text;
        _source = source;
        _hideTimer.Tick += (_, _) => Hide();
        closeButton.Click += (_, _) => Hide();
    }

    public void Show(string text, AppLogLevel level, bool log = true)
    {
        _text.Text = text;
        if (log)
        {
            switch (level)
            {
                case AppLogLevel.Error: AppLog.Error(_source, text); break;
                case AppLogLevel.Warning: AppLog.Warning(_source, text); break;
                case AppLogLevel.Success: AppLog.Success(_source, text); break;
                case AppLogLevel.Info: AppLog.Info(_source, text); break;
            }
        }
        _panel.Visibility = Visibility.Visible;
        _hideTimer.Stop();
        if (level < AppLogLevel.Warning) _hideTimer.Start();
    }

    /// <summary>Zeigt den Streifen, ohne dass er von selbst verschwindet (etwa während eines Fortschritts).</summary>
    public void KeepVisible()
    {
        _hideTimer.Stop();
        _panel.Visibility = Visibility.Visible;
    }

    public void Hide()
    {
        _hideTimer.Stop();
        _panel.Visibility = Visibility.Collapsed;
    }
}
