/*
 * Exposes an introductory panel's text and buttons as string and bool properties that read and
 * write the named XAML elements directly, so the control keeps no copies of its own. Configure
 * sets every property in one call. The two button handlers re-raise their clicks as PrimaryClick
 * and SecondaryClick with the panel as sender.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace DalroLia.App.Controls;

/// <summary>Einheitlicher Einführungsbereich außerhalb produktiver Listen.</summary>
public sealed partial class ModuleSetupPanel : UserControl
{
    public ModuleSetupPanel()
    {
        InitializeComponent();
    }

    public string Headline
    {
        get => HeadlineText.Text;
        set => HeadlineText.Text = value;
    }

    public string Body
    {
        get => BodyText.Text;
        set => BodyText.Text = value;
    }

    public string Checklist
    {
        get => ChecklistText.Text;
        set
        {
            ChecklistText.Text = value;
            // An empty or whitespace checklist collapses the whole ChecklistBox instead of leaving
            // a blank area, so setting "" hides it.
            ChecklistBox.Visibility = string.IsNullOrWhiteSpace(value) ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    public string PrimaryLabel
    {
        // Content may be null or a non-string object, so the getter returns its ToString text, or
        // an empty string when it is null.
        get => PrimaryButton.Content?.ToString() ?? string.Empty;
        set => PrimaryButton.Content = value;
    }

    public string SecondaryLabel
    {
        get => SecondaryButton.Content?.ToString() ?? string.Empty;
        set => SecondaryButton.Content = value;
    }

    public bool ShowSecondary
    {
        get => SecondaryButton.Visibility == Visibility.Visible;
        set => SecondaryButton.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }

    public event RoutedEventHandler? PrimaryClick;

    public event RoutedEventHandler? SecondaryClick;

    /// <summary>
    /// secondaryLabel is applied even when showSecondary is false, so a later ShowSecondary = true
    /// shows this label.
    /// </summary>
    public void Configure(string headline, string body, string checklist, string primaryLabel,
        bool showSecondary = false, string secondaryLabel = "Demo laden")
    {
        Headline = headline;
        Body = body;
        Checklist = checklist;
        PrimaryLabel = primaryLabel;
        ShowSecondary = showSecondary;
        SecondaryLabel = secondaryLabel;
    }

    /// <summary>
    /// The sender is replaced by the panel, so subscribers see the panel rather than the inner
    /// button.
    /// </summary>
    private void PrimaryButton_Click(object sender, RoutedEventArgs e) => PrimaryClick?.Invoke(this, e);

    private void SecondaryButton_Click(object sender, RoutedEventArgs e) => SecondaryClick?.Invoke(this, e);
}
