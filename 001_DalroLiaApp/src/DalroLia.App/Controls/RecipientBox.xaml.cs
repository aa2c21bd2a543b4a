/*
 * A WinUI control that turns typed recipient text into a list of address chips. Keystrokes go
 * through Input_TextChanged, which commits every expression ended by a separator, writes the
 * unfinished rest back into the box and looks up suggestions for it. Enter, leaving the field and
 * CommitPending commit whatever is left. Every path ends in AddUnique, which skips duplicates, and
 * RebuildChips, which redraws the chips and the invalid-address hint. _suppressTextChanged keeps
 * text set by the code from being parsed again, and _queryCts discards outdated suggestion
 * lookups.
 */
using DalroLia.Core.Diagnostics;
using DalroLia.Core.Email;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.System;
using DispatcherQueuePriority = Microsoft.UI.Dispatching.DispatcherQueuePriority;

namespace DalroLia.App.Controls;

/// <summary>
/// Empfängerfeld als Tag-Eingabe: Outlook trennt mit <c>;</c> und <c>,</c>, Adressen werden
/// per Komma/Semikolon-Sofortübernahme, Enter (inkl. Autovervollständigung) oder beim Verlassen
/// des Feldes zu Chips. Ungültige Adressen werden angezeigt, aber nie unbemerkt verworfen.
/// </summary>
public sealed partial class RecipientBox : UserControl
{
    /// <summary>
    /// Chip order follows this list, and Backspace removes its last entry. Invalid addresses stay
    /// in it so they remain visible. Entries added through AddUnique are unique by normalized
    /// address.
    /// </summary>
    private readonly List<MailAddress> _recipients = new();
    /// <summary>
    /// Belongs to the newest suggestion lookup only. Each new lookup cancels the previous source,
    /// so late results from an older query are dropped.
    /// </summary>
    private CancellationTokenSource? _queryCts;
    /// <summary>
    /// The list shown last; CommitTokens falls back to element 0 when an invalid token may be
    /// replaced by the top suggestion.
    /// </summary>
    private IReadOnlyList<RecipientSuggestion> _suggestions = Array.Empty<RecipientSuggestion>();
    /// <summary>
    /// True only inside SetInputText, so Input_TextChanged ignores text the control writes itself.
    /// </summary>
    private bool _suppressTextChanged;

    public RecipientBox()
    {
        InitializeComponent();
        // The preview event lets Backspace on an empty box be handled before the box processes the
        // key.
        Input.PreviewKeyDown += Input_PreviewKeyDown;
        // With no recipients this also collapses the invalid hint.
        RebuildChips();
    }

    public event EventHandler? RecipientsChanged;

    /// <summary>Kopfzeile (z. B. „An:").</summary>
    public string Header
    {
        get => HeaderText.Text;
        set => HeaderText.Text = value;
    }

    public string PlaceholderText
    {
        get => Input.PlaceholderText;
        set => Input.PlaceholderText = value;
    }

    /// <summary>Sucht Adressvorschläge; wird bei jedem Tastendruck aufgerufen.</summary>
    public Func<string, IReadOnlyList<string>, CancellationToken, Task<IReadOnlyList<ContactSuggestion>>>? SuggestionProvider { get; set; }

    /// <summary>Gesamteingabe (Chips plus Eingabetext).</summary>
    public string Text
    {
        // Uncommitted input counts as well, so an address typed without a separator is not lost.
        // Chips and input are not deduplicated against each other here.
        get => MailAddresses.Join(_recipients.Concat(MailAddresses.ParseList(Input.Text)));
        set
        {
            // The setter replaces everything and raises no RecipientsChanged.
            _recipients.Clear();
            AddUnique(MailAddresses.ParseList(value));
            SetInputText(string.Empty);
            RebuildChips();
        }
    }

    public IReadOnlyList<MailAddress> Recipients => _recipients;

    /// <summary>Ausdrücke im Feld, die keine gültige Adresse ergeben.</summary>
    public IReadOnlyList<string> InvalidEntries =>
        _recipients.Concat(MailAddresses.ParseList(Input.Text)).Where(a => !a.IsValid).Select(a => a.Address).ToList();

    /// <summary>Übernimmt den noch nicht per Trenner abgeschlossenen Eingabetext (beim Absenden).</summary>
    public void CommitPending()
    {
        if (string.IsNullOrWhiteSpace(Input.Text))
        {
            return;
        }
        // Ein nachgestellter Trenner schließt den letzten Ausdruck ab.
        CommitTokens(MailAddresses.SplitForInput(Input.Text + ",").Tokens, useTopSuggestion: false);
        SetInputText(string.Empty);
        ClearSuggestions();
    }

    public void FocusInput() => Input.Focus(FocusState.Programmatic);

    private async void Input_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
    {
        // Only UserInput is processed, so text changed by choosing a suggestion or by the code is
        // not split again.
        if (_suppressTextChanged || args.Reason != AutoSuggestionBoxTextChangeReason.UserInput)
        {
            return; // Änderungen aus der Vorschlagsliste (Darstellungstext) nicht erneut verarbeiten.
        }

        var (tokens, tail) = MailAddresses.SplitForInput(sender.Text);
        if (tokens.Count > 0)
        {
            // The top suggestion applies only when exactly one expression was just completed, e.g.
            // "anna" followed by ",". Pasting several expressions keeps each one as typed.
            CommitTokens(tokens, useTopSuggestion: tokens.Count == 1);
            SetInputText(tail);
        }

        // Raised on every keystroke, because Text includes the uncommitted input.
        RecipientsChanged?.Invoke(this, EventArgs.Empty);
        // ConfigureAwait(true) keeps the continuation on the UI thread, which Input requires.
        await QuerySuggestionsAsync(tail.Trim()).ConfigureAwait(true);
    }

    private async Task QuerySuggestionsAsync(string query)
    {
        // Cancelled before the early return, so clearing the query also invalidates a lookup still
        // running.
        _queryCts?.Cancel();
        if (query.Length == 0 || SuggestionProvider is null)
        {
            ClearSuggestions();
            return;
        }

        var cts = new CancellationTokenSource();
        _queryCts = cts;
        try
        {
            // Snapshot taken before the await; chip edits during the lookup do not change what was
            // passed.
            var existing = _recipients.Select(r => r.Address).ToList();
            var results = await SuggestionProvider(query, existing, cts.Token).ConfigureAwait(true);
            // The provider may finish without honoring the token, so a result for a superseded
            // query is checked for here, not only through the exception.
            if (cts.IsCancellationRequested)
            {
                return; // veraltetes Ergebnis verwerfen
            }

            _suggestions = results.Select(r => new RecipientSuggestion(r)).ToList();
            Input.ItemsSource = _suggestions;
            Input.IsSuggestionListOpen = _suggestions.Count > 0;
        }
        catch (OperationCanceledException)
        {
            // überholt
        }
        catch (Exception ex)
        {
            // Lookup failures are logged and swallowed, since the caller is an async void handler.
            AppLog.Warning("E-Mail", "Adressvorschläge nicht verfügbar: " + ex.Message);
            ClearSuggestions();
        }
    }

    private void Input_QuerySubmitted(AutoSuggestBox sender, AutoSuggestBoxQuerySubmittedEventArgs args)
    {
        if (args.ChosenSuggestion is RecipientSuggestion chosen)
        {
            // A chosen suggestion is added as the contact's address without parsing the text.
            AddUnique(new[] { chosen.Contact.ToMailAddress() });
        }
        else if (!string.IsNullOrWhiteSpace(args.QueryText))
        {
            // Enter mit getippter Adresse: ist sie ungültig, gewinnt der oberste Vorschlag;
            // sonst wird die Eingabe so übernommen.
            CommitTokens(MailAddresses.SplitForInput(args.QueryText + ",").Tokens, useTopSuggestion: true);
        }

        // Input and suggestions are cleared even when nothing was added.
        SetInputText(string.Empty);
        ClearSuggestions();
        RebuildChips();
        RecipientsChanged?.Invoke(this, EventArgs.Empty);
    }

    private void Input_PreviewKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Backspace im leeren Eingabefeld entfernt den letzten Empfänger-Chip (wie in Outlook).
        if (e.Key == VirtualKey.Back && string.IsNullOrEmpty(Input.Text) && _recipients.Count > 0)
        {
            _recipients.RemoveAt(_recipients.Count - 1);
            RebuildChips();
            RecipientsChanged?.Invoke(this, EventArgs.Empty);
            e.Handled = true;
        }
    }

    private void Input_GotFocus(object sender, RoutedEventArgs e)
    {
        InputFrame.BorderBrush = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["NavyMidBrush"];
    }

    private void Input_LostFocus(object sender, RoutedEventArgs e)
    {
        InputFrame.BorderBrush = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["IceBrush"];

        // Outlook trennt beim Verlassen des Feldes: ein frei getippter Eintrag wird ohne
        // nachgestellten Trenner zum Empfänger-Chip. Wurde eine Autovervollständigung gewählt,
        // steht bei der Rückkehr der Ausdruck noch im Text – deshalb mit etwas Verzögerung prüfen.
        DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
        {
            // Stops if focus came back, a suggestion list is open, or nothing is pending.
            if (Input.FocusState != FocusState.Unfocused || Input.IsSuggestionListOpen
                || string.IsNullOrWhiteSpace(Input.Text))
            {
                return;
            }

            CommitPending();
            // CommitPending raises no event itself.
            RecipientsChanged?.Invoke(this, EventArgs.Empty);
        });
    }

    /// <summary>
    /// Each token is parsed; a failed parse becomes MailAddress(null, token), an invalid chip.
    /// Example: "anna" with the top suggestion "Anna Berg" becomes that contact when
    /// useTopSuggestion is set.
    /// </summary>
    private void CommitTokens(IReadOnlyList<string> tokens, bool useTopSuggestion)
    {
        var addresses = new List<MailAddress>();
        foreach (var token in tokens)
        {
            // „Name <a@b.de>" ist bereits eine formatierte Adresse; „Name a@b.de" wird
            // zur formatierten Adresse zusammengezogen. Alles andere bleibt als (ungültiger)
            // Chip sichtbar.
            var address = MailAddresses.TryParse(token, out var parsed) ? parsed : new MailAddress(null, token);
            if (!address.IsValid && useTopSuggestion && _suggestions.Count > 0)
            {
                address = _suggestions[0].Contact.ToMailAddress();
            }

            addresses.Add(address);
        }

        AddUnique(addresses);
        RebuildChips();
    }

    private void AddUnique(IEnumerable<MailAddress> addresses)
    {
        foreach (var address in addresses)
        {
            var key = MailAddresses.Normalize(address.Address);
            // Empty keys are skipped. For duplicates the existing entry wins, including within the
            // same batch.
            if (key.Length == 0 || _recipients.Any(r => MailAddresses.Normalize(r.Address) == key))
            {
                continue;
            }

            _recipients.Add(address);
        }
    }

    private void SetInputText(string text)
    {
        // try/finally resets the flag even if setting the text throws, so later input is still
        // processed.
        _suppressTextChanged = true;
        try
        {
            Input.Text = text;
        }
        finally
        {
            _suppressTextChanged = false;
        }
    }

    private void ClearSuggestions()
    {
        _suggestions = Array.Empty<RecipientSuggestion>();
        Input.ItemsSource = null;
        Input.IsSuggestionListOpen = false;
    }

    private void RebuildChips()
    {
        // Das Eingabefeld (letztes Kind, nimmt bei Bedarf eine neue Zeile) bleibt erhalten.
        while (ChipPanel.Children.Count > 1)
        {
            ChipPanel.Children.RemoveAt(0);
        }

        for (var i = 0; i < _recipients.Count; i++)
        {
            // Inserting at i keeps the chips in list order ahead of the input box.
            ChipPanel.Children.Insert(i, BuildChip(_recipients[i]));
        }

        var invalid = _recipients.Where(r => !r.IsValid).Select(r => r.Address).ToList();
        // The hint lists the raw text of every invalid chip.
        InvalidHint.Text = invalid.Count == 0
            ? string.Empty
            : Services.Strings.Format("Compose_InvalidRecipients", string.Join(", ", invalid));
        InvalidHint.Visibility = invalid.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private Border BuildChip(MailAddress address)
    {
        var valid = address.IsValid;
        var resources = Application.Current.Resources;
        var display = new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(address.DisplayName) ? address.Address : address.DisplayName,
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 260,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = (Microsoft.UI.Xaml.Media.Brush)resources[valid ? "NavyBrush" : "CoralBrush"],
        };

        var remove = new Button
        {
            Content = new FontIcon { Glyph = "\uE711", FontSize = 10 },
            Padding = new Thickness(5),
            MinWidth = 0,
            MinHeight = 0,
            VerticalAlignment = VerticalAlignment.Center,
            Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(0, 0, 0, 0)),
            BorderThickness = new Thickness(0),
        };
        Services.Loc.Apply(remove, "Compose_RemoveRecipient");

        remove.Click += (_, _) =>
        {
            // The captured instance is removed, then focus returns to the input.
            _recipients.Remove(address);
            RebuildChips();
            RecipientsChanged?.Invoke(this, EventArgs.Empty);
            FocusInput();
        };

        var inner = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        inner.Children.Add(display);
        inner.Children.Add(remove);

        var chip = new Border
        {
            Child = inner,
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(10, 1, 2, 1),
            BorderThickness = new Thickness(1),
            Background = (Microsoft.UI.Xaml.Media.Brush)resources[valid ? "MistBrush" : "PeachBrush"],
            BorderBrush = (Microsoft.UI.Xaml.Media.Brush)resources[valid ? "IceBrush" : "CoralBrush"],
            VerticalAlignment = VerticalAlignment.Center,
        };
        ToolTipService.SetToolTip(chip, valid
            ? MailAddresses.Format(address) + "\n" + Services.Strings.Get("Compose_EditRecipientHint")
            : Services.Strings.Format("Compose_InvalidRecipient", address.Address));
        // Double-tapping turns the chip back into editable text; SetInputText keeps it from being
        // split again right away.
        chip.DoubleTapped += (_, _) =>
        {
            _recipients.Remove(address);
            RebuildChips();
            SetInputText(MailAddresses.Format(address));
            FocusInput();
            RecipientsChanged?.Invoke(this, EventArgs.Empty);
        };
        return chip;
    }
}
