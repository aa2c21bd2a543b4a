/*
 * Shows the Teams and mail timeline and the notes for one address, which arrives as the navigation
 * parameter, and lets the user add or delete notes. OnNavigatedTo stores the address in _address
 * and starts LoadAsync without awaiting it. LoadAsync fetches the timeline from the person service
 * and rebuilds the Events and Notes panels from scratch. Adding or deleting a note calls the
 * service and then reloads. Clicking an event moves to the Teams page or a mailbox, and errors are
 * written to StatusText and logged.
 */
using DalroLia.App;
using DalroLia.App.Navigation;
using DalroLia.App.Services;
using DalroLia.Core;
using DalroLia.Core.Diagnostics;
using DalroLia.Core.Email;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace DalroLia.App.Views;

public sealed partial class PersonPage : Page
{
    /// <summary>
    /// Resolved from the app container when the page is constructed; GetRequiredService throws if
    /// the service is not registered.
    /// </summary>
    private readonly IPersonTimelineService _people = App.Services.GetRequiredService<IPersonTimelineService>();
    /// <summary>
    /// Stays empty until navigation; while it is blank, LoadAsync and AddNote_Click return without
    /// doing anything.
    /// </summary>
    private string _address = string.Empty;

    public PersonPage()
    {
        this.InitializeComponent();
        // Fixed labels come from the string resources; LoadAsync may later replace TitleText with
        // the person's display name.
        TitleText.Text = Strings.Get("Reading_PersonTitle");
        WhatsAppNoteText.Text = Strings.Get("Reading_PersonWhatsAppNote");
        TimelineHeader.Text = Strings.Get("Reading_PersonTimeline");
        NotesHeader.Text = Strings.Get("Reading_PersonNotes");
        EmptyText.Text = Strings.Get("Reading_PersonEmpty");
        NoteBox.Header = Strings.Get("Reading_PersonNotes");
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // A null or non-string parameter becomes an empty address, so no timeline is loaded.
        _address = e.Parameter as string ?? string.Empty;
        AddressText.Text = _address;
        // Fire-and-forget is acceptable here because LoadAsync catches its own exceptions and
        // reports them in StatusText.
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        if (string.IsNullOrWhiteSpace(_address))
            return;
        try
        {
            // ConfigureAwait(true) keeps the continuation on the UI thread, which the control
            // updates below require.
            var timeline = await _people.LoadAsync(_address).ConfigureAwait(true);
            TitleText.Text = string.IsNullOrWhiteSpace(timeline.DisplayName) ? Strings.Get("Reading_PersonTitle") : timeline.DisplayName;
            AddressText.Text = timeline.Address;
            // Clearing first keeps repeated loads, such as those after adding or deleting a note,
            // from duplicating rows.
            Events.Children.Clear();
            EmptyText.Visibility = timeline.Events.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            foreach (var item in timeline.Events)
            {
                var captured = item;
                var button = new Button
                {
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Padding = new Thickness(12, 8, 12, 8),
                    Content = new StackPanel
                    {
                        Spacing = 2,
                        Children =
                        {
                            new TextBlock
                            {
                                // Only Kind "teams" is labelled Teams; every other kind, including
                                // unexpected values, is shown as Mail.
                                Text = $"{(item.Kind == "teams" ? "Teams" : "Mail")} · {item.Title}",
                                TextWrapping = TextWrapping.Wrap,
                                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold
                            },
                            new TextBlock
                            {
                                Text = $"{item.At.ToLocalTime():g} · {item.Detail}",
                                FontSize = 12,
                                TextWrapping = TextWrapping.Wrap,
                                Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["NavyMidBrush"]
                            }
                        }
                    }
                };
                button.Click += (_, _) => OpenEvent(captured);
                Events.Children.Add(button);
            }
            Notes.Children.Clear();
            foreach (var note in timeline.Notes)
            {
                // The text sits in a star column and the delete button in an auto column, so long
                // notes wrap beside the button.
                var row = new Grid { ColumnSpacing = 8 };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.Children.Add(new TextBlock
                {
                    Text = $"{note.CreatedAt.ToLocalTime():g}\n{note.Text}",
                    TextWrapping = TextWrapping.Wrap
                });
                var delete = new Button
                {
                    Padding = new Thickness(8),
                    MinWidth = 36,
                    Content = new FontIcon
                    {
                        Glyph = "\uE74D",
                        FontSize = 14,
                        FontFamily = (Microsoft.UI.Xaml.Media.FontFamily)Application.Current.Resources["SymbolThemeFontFamily"]
                    }
                };
                var deleteName = Strings.Get("Reading_PersonDeleteNote");
                ToolTipService.SetToolTip(delete, deleteName);
                AutomationProperties.SetName(delete, deleteName);
                // The handler captures this note's id, so it deletes only the note on its own row.
                var noteId = note.Id;
                // This async lambda is a void event handler, so it catches its own exceptions
                // because no caller awaits it.
                delete.Click += async (_, _) =>
                {
                    try
                    {
                        await _people.DeleteNoteAsync(noteId).ConfigureAwait(true);
                        // The reload rebuilds both panels, so the deleted row disappears.
                        await LoadAsync().ConfigureAwait(true);
                    }
                    catch (Exception ex)
                    {
                        StatusText.Text = ex.Message;
                        AppLog.Warning("E-Mail", "Notiz nicht gelöscht: " + ex.Message);
                    }
                };
                Grid.SetColumn(delete, 1);
                row.Children.Add(delete);
                Notes.Children.Add(row);
            }
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
            AppLog.Error("E-Mail", "Person nicht geladen", ex);
        }
    }

    private void OpenEvent(PersonEvent item)
    {
        // A Teams event needs a ThreadId, which is handed over through
        // TeamsChatNavigation.RequestedChatId before navigating.
        if (item.Kind == "teams" && item.ThreadId is { } chatId)
        {
            TeamsChatNavigation.RequestedChatId = chatId;
            AppNavigation.GoTo("teams");
            return;
        }
        // A mail event opens only when it has both an account id and a thread id and the main
        // window is available; otherwise the click does nothing.
        if (item.Kind == "mail" && item.AccountId is { } accountId && item.ThreadId is { } threadId &&
            App.MainWindowInstance is MainWindow window)
        {
            window.OpenMailbox(accountId, "inbox", threadId);
        }
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        // The page returns through the frame history and falls back to the inbox when there is
        // none.
        if (Frame.CanGoBack)
            Frame.GoBack();
        else
            AppNavigation.GoToInbox();
    }

    private void OpenWhatsApp_Click(object sender, RoutedEventArgs e)
        => AppNavigation.GoTo("whatsapp");

    private async void AddNote_Click(object sender, RoutedEventArgs e)
    {
        // Null text counts as empty, and whitespace-only text trims to length 0 and is ignored.
        var text = NoteBox.Text?.Trim() ?? string.Empty;
        if (text.Length == 0 || string.IsNullOrWhiteSpace(_address))
            return;
        try
        {
            await _people.AddNoteAsync(_address, text).ConfigureAwait(true);
            // The box is cleared only after the save succeeds, so the typed text survives a
            // failure.
            NoteBox.Text = string.Empty;
            await LoadAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
            AppLog.Warning("E-Mail", "Notiz nicht gespeichert: " + ex.Message);
        }
    }
}
