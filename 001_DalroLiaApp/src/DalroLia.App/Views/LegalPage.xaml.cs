/*
 * Shows a page with two tabs, imprint and privacy, whose text comes from Strings lookups. The open
 * tab is stored in a field and can be set three ways: by the navigation parameter, by Show, or by
 * clicking a tab button. Each way calls Render. Render clears and rebuilds both the tab row and
 * the body, so the styles and content always match the current tab.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using DalroLia.App.Controls;
using DalroLia.App.Services;

namespace DalroLia.App.Views;

/// <summary>
/// The imprint and privacy notice, switched by two tabs.
/// </summary>
public sealed partial class LegalPage : Page
{
    /// <summary>
    /// Set only to "imprint" or "privacy". Render shows the privacy content for "privacy" and the
    /// imprint content for anything else.
    /// </summary>
    private string _tab = "imprint";

    public LegalPage()
    {
        InitializeComponent();
        // Applies the lift to the element around Body when there is one; otherwise it falls back
        // to Body itself.
        CardChrome.SetLift(Body.Parent as UIElement ?? Body, true);
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Only the exact string "privacy" opens the privacy tab. A null, non-string or other
        // parameter opens the imprint.
        _tab = e.Parameter as string == "privacy" ? "privacy" : "imprint";
        Render();
    }

    /// <summary>Opens directly on a tab.</summary>
    public void Show(string tab)
    {
        _tab = tab == "privacy" ? "privacy" : "imprint";
        Render();
    }

    private void Render()
    {
        TitleText.Text = Strings.Get(_tab == "privacy" ? "Legal_PrivacyTitle" : "Legal_ImprintTitle");

        // Both buttons are rebuilt on every render so their active or inactive style follows the
        // current tab. Clearing first stops buttons from piling up.
        Tabs.Children.Clear();
        Tabs.Children.Add(TabButton("imprint", "Legal_TabImprint"));
        Tabs.Children.Add(TabButton("privacy", "Legal_TabPrivacy"));

        Body.Children.Clear();
        if (_tab == "privacy")
        {
            AddParagraph("Legal_PrivacyLocal");
            AddParagraph("Legal_PrivacyConnections");
            AddParagraph("Legal_PrivacyAi");
            AddParagraph("Legal_PrivacyImages");
            AddParagraph("Legal_PrivacyContact");
            AddParagraph("Legal_PrivacyRights");
            // Zero padding keeps the link's text in line with the paragraphs above it.
            var link = new HyperlinkButton { Content = Strings.Get("Legal_PrivacyAuthority"), Padding = new Thickness(0) };
            link.Click += async (_, _) =>
                await Windows.System.Launcher.LaunchUriAsync(new Uri("https://www.dsb.gv.at"));
            Body.Children.Add(link);
            // Returning here keeps the imprint blocks out of the privacy view.
            return;
        }
        AddHeading("Legal_ImprintLead");
        AddLabeled("Legal_ImprintOwnerLabel", "Legal_ImprintOwner");
        AddLabeled("Legal_ImprintAddressLabel", "Legal_ImprintAddress");
        AddLabeled("Legal_ImprintEmailLabel", "Legal_ImprintEmail");
        AddLabeled("Legal_ImprintDirectionLabel", "Legal_ImprintDirection");
        AddHeading("Legal_ImprintLiability");
        AddParagraph("Legal_ImprintLiabilityBody");
        AddHeading("Legal_ImprintCopyright");
        AddParagraph("Legal_ImprintCopyrightBody");
    }

    private Button TabButton(string id, string key)
    {
        var active = id == _tab;
        var button = new Button
        {
            Background = Brush("CardBrush"),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            Content = new Border
            {
                Style = StyleOf(active ? "PillAccentStyle" : "PillStyle"),
                Child = new TextBlock
                {
                    Text = Strings.Get(key),
                    Style = StyleOf(active ? "PillAccentTextStyle" : "PillTextStyle"),
                },
            },
        };
        // The handler captures id. Render then clears Tabs, which replaces this button with a new
        // one styled for the new tab.
        button.Click += (_, _) =>
        {
            _tab = id;
            Render();
        };
        return button;
    }

    private void AddHeading(string key) =>
        Body.Children.Add(new TextBlock
            { Text = Strings.Get(key), FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Foreground = Brush("NavyBrush") });

    private void AddParagraph(string key) =>
        Body.Children.Add(new TextBlock { Text = Strings.Get(key), TextWrapping = TextWrapping.Wrap, Foreground = Brush("NavyBrush") });

    private void AddLabeled(string labelKey, string valueKey)
    {
        var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
        // The label and the value share one wrapping TextBlock. For example, label "Email" and
        // value "x" read "Email: x", with only the label in bold.
        text.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = Strings.Get(labelKey) + ": ", FontWeight = FontWeights.SemiBold });
        text.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = Strings.Get(valueKey) });
        Body.Children.Add(text);
    }

    /// <summary>
    /// The resource under key must be a Style, or the cast fails.
    /// </summary>
    private static Style StyleOf(string key) => (Style)Application.Current.Resources[key];

    private static Brush Brush(string key) => (Brush)Application.Current.Resources[key];
}
