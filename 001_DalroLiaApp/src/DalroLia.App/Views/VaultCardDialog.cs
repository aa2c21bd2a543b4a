/*
 * Builds and shows a modal dialog that edits a vault card in place: fields are prefilled from the
 * card, checked when the primary button is pressed, and written back only if the dialog closes
 * with the primary result. Attached files live in one working list that mixes files already on the
 * card with new local paths. On save, the remaining existing files go back through VaultFiles.Set,
 * and the new paths are handed to the caller through the optional VaultFileEdit. Without a
 * VaultFileEdit the add button stays hidden, but existing files can still be removed.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using DalroLia.Core.Entities;
using DalroLia.Core.Vault;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace DalroLia.App.Views;

/// <summary>
/// The dialog for adding and editing a card in the travel vault.
/// </summary>
public static class VaultCardDialog
{
    /// <summary>
    /// Payment values as stored on the card, in the same order as the combo box items. The empty
    /// entry means no status: it is shown as "—" and saved as null through Clean.
    /// </summary>
    private static readonly string[] Payment = ["", "bezahlt", "offen"];

    /// <summary>
    /// Returns true only after the user confirms, and only then is the card changed; on cancel the
    /// card is left as it was. fileEdit.Added is read as the list of pending new paths and is
    /// replaced with the new paths still listed at save time.
    /// </summary>
    public static async Task<bool> ShowAsync(XamlRoot xamlRoot, VaultCardEntity card, string title, string primary,
        VaultFileEdit? fileEdit = null)
    {
        var category = new ComboBox { Header = "Art", HorizontalAlignment = HorizontalAlignment.Stretch };
        foreach (var (_, label) in VaultCategory.All) category.Items.Add(label);
        // FindIndex gives -1 when the normalized category is not in VaultCategory.All, and
        // Math.Max then falls back to the first category.
        category.SelectedIndex = Math.Max(0, VaultCategory.All.ToList()
            .FindIndex(c => c.Key == VaultCategory.Normalize(card.Category)));

        var name = new TextBox { Header = "Titel", Text = card.Title, PlaceholderText = "z. B. Flug Wien – Rom" };
        var provider = new TextBox { Header = "Anbieter", Text = card.Provider ?? "", PlaceholderText = "Firma, Airline, Veranstalter" };
        var when = new TextBox { Header = "Beginn", Text = card.WhenText ?? "", PlaceholderText = "JJJJ-MM-TT HH:MM" };
        var end = new TextBox { Header = "Ende / Rückgabe / Rückflug", Text = card.EndText ?? "", PlaceholderText = "JJJJ-MM-TT HH:MM" };
        var place = new TextBox { Header = "Ort oder Strecke", Text = card.Place ?? "" };
        var reference = new TextBox { Header = "Buchungs- oder Ticketnummer", Text = card.Reference ?? "" };
        var people = new TextBox { Header = "Personen", Text = card.People ?? "" };
        var price = new TextBox { Header = "Preis", Text = card.Price ?? "" };
        var payment = new ComboBox { Header = "Zahlung", HorizontalAlignment = HorizontalAlignment.Stretch };
        foreach (var p in Payment) payment.Items.Add(p.Length == 0 ? "—" : p);
        // The match ignores case, so a stored "Offen" selects index 2. Any value not in the array
        // gives -1, which falls back to the empty entry.
        payment.SelectedIndex = Math.Max(0, Array.FindIndex(Payment, p =>
            string.Equals(p, card.PaymentStatus, StringComparison.OrdinalIgnoreCase)));
        var contact = new TextBox { Header = "Kontakt des Anbieters", Text = card.Contact ?? "", PlaceholderText = "Telefon oder E-Mail" };
        var details = new TextBox
        {
            Header = "Weitere Angaben (eine pro Zeile)",
            Text = card.Details ?? "",
            PlaceholderText = "Fahrzeug: Toyota Yaris",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 84,
        };
        var notes = new TextBox
        {
            Header = "Hinweise (Kaution, Storno, mitbringen)",
            Text = card.Notes ?? "",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 64,
        };

        // What is currently on the card, then whatever the user adds or takes off
        // before saving.
        var entries = VaultFiles.List(card)
            .Select(f => ((VaultFileRef?)f, (string?)null, f.Name, f.Size))
            .ToList();
        // In each entry exactly one of Item1 (an existing file reference) and Item2 (a local path)
        // is set; Item3 is the display name and Item4 the size in bytes, read from disk for
        // pending paths.
        if (fileEdit != null)
            entries.AddRange(fileEdit.Added.Select(path => ((VaultFileRef?)null, (string?)path, Path.GetFileName(path), new FileInfo(path).Length)));

        var filesPanel = new StackPanel { Spacing = 6 };
        var addFile = new Button
        {
            Content = "＋  Datei hinzufügen (PDF oder Bild)",
            HorizontalAlignment = HorizontalAlignment.Left,
            Visibility = fileEdit == null ? Visibility.Collapsed : Visibility.Visible,
        };
        var error = new TextBlock
        {
            Foreground = (Brush)Application.Current.Resources["CoralBrush"],
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed,
        };

        // Rebuilds every row from entries after each change, so each row's captured index matches
        // its current list position.
        void RefreshFiles()
        {
            filesPanel.Children.Clear();
            for (var i = 0; i < entries.Count; i++)
            {
                // The for-loop variable is shared by all iterations, so each remove handler needs
                // its own copy of the index.
                var index = i;
                var row = new Grid { ColumnSpacing = 8 };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                // Sizes use integer KB with a floor of 1: 500 bytes shows "1 KB" and 5000 bytes
                // shows "4 KB". Entries that have a local path are marked "neu".
                var chip = new Border
                {
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(12, 8, 12, 8),
                    Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0x1F, 0x6B, 0x7A, 0x8A)),
                    Child = new TextBlock
                    {
                        Text = $"📎  {entries[i].Item3}  ·  {Math.Max(1, entries[i].Item4 / 1024)} KB" +
                               (entries[i].Item2 == null ? string.Empty : "  ·  neu"),
                        TextTrimming = TextTrimming.CharacterEllipsis,
                    },
                };
                row.Children.Add(chip);

                var remove = new Button { Content = "Entfernen", Padding = new Thickness(10, 6, 10, 6) };
                // Removing shifts later entries down, and the rebuild recreates every handler with
                // fresh indices, so no stale index is used.
                remove.Click += (_, _) => { entries.RemoveAt(index); RefreshFiles(); };
                Grid.SetColumn(remove, 1);
                row.Children.Add(remove);

                filesPanel.Children.Add(row);
            }
        }
        RefreshFiles();

        addFile.Click += async (_, _) =>
        {
            try
            {
                var picker = new FileOpenPicker();
                foreach (var ext in new[] { ".pdf", ".png", ".jpg", ".jpeg", ".txt" })
                    picker.FileTypeFilter.Add(ext);
                InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(App.MainWindowInstance));
                // A null result from the picker is treated as an empty selection.
                foreach (var file in await picker.PickMultipleFilesAsync() ?? Array.Empty<Windows.Storage.StorageFile>())
                {
                    // The limit of 10 counts existing and new files together. Files picked past
                    // the limit are dropped with an error, while earlier files from the same pick
                    // are kept.
                    if (entries.Count >= 10)
                    {
                        error.Text = $"Eine Karte kann höchstens {10} Dateien enthalten.";
                        error.Visibility = Visibility.Visible;
                        break;
                    }
                    entries.Add((null, file.Path, file.Name, new FileInfo(file.Path).Length));
                }
                RefreshFiles();
            }
            catch (Exception ex)
            {
                // Errors from the picker or from reading a file size are shown in the dialog
                // instead of escaping the async handler.
                error.Text = $"Die Datei konnte nicht hinzugefügt werden: {ex.Message}";
                error.Visibility = Visibility.Visible;
            }
        };

        var content = new StackPanel { Spacing = 14, MinWidth = 640 };
        content.Children.Add(Row((category, 1), (provider, 2)));
        content.Children.Add(name);
        content.Children.Add(Section("Wann und wo"));
        content.Children.Add(Row((when, 1), (end, 1)));
        content.Children.Add(place);
        content.Children.Add(Section("Buchung"));
        content.Children.Add(Row((reference, 2), (price, 1), (payment, 1)));
        content.Children.Add(Row((people, 1), (contact, 1)));
        content.Children.Add(Section("Details"));
        content.Children.Add(details);
        content.Children.Add(notes);
        // The file section appears only when there are files to show or new ones may be added.
        if (fileEdit != null || entries.Count > 0)
        {
            content.Children.Add(Section("Dateien"));
            content.Children.Add(filesPanel);
            content.Children.Add(addFile);
        }
        // The error text sits last, so messages from validation and from adding files appear below
        // the whole form.
        content.Children.Add(error);

        // The scroll viewer caps the form at 600 pixels of height, and the resource keys widen the
        // dialog's allowed width range for the 640-wide content.
        var dialog = new ContentDialog
        {
            XamlRoot = xamlRoot,
            Title = title,
            Content = new ScrollViewer
            {
                Content = content,
                MaxHeight = 600,
                Padding = new Thickness(0, 0, 14, 0),
            },
            PrimaryButtonText = primary,
            CloseButtonText = "Abbrechen",
            DefaultButton = ContentDialogButton.Primary,
            Resources = { ["ContentDialogMinWidth"] = 700.0, ["ContentDialogMaxWidth"] = 780.0 },
        };

        // Setting args.Cancel keeps the dialog open so the user can correct the input. Only the
        // title is required; dates are checked only when not blank, using the same NormalizeWhen
        // that is later used to save them.
        dialog.PrimaryButtonClick += (s, args) =>
        {
            if (string.IsNullOrWhiteSpace(name.Text))
            {
                error.Text = "Bitte einen Titel eingeben.";
                error.Visibility = Visibility.Visible;
                args.Cancel = true;
            }
            else if ((!string.IsNullOrWhiteSpace(when.Text) && VaultExtractor.NormalizeWhen(when.Text) == null) ||
                     (!string.IsNullOrWhiteSpace(end.Text) && VaultExtractor.NormalizeWhen(end.Text) == null))
            {
                error.Text = "Datum bitte als JJJJ-MM-TT oder JJJJ-MM-TT HH:MM.";
                error.Visibility = Visibility.Visible;
                args.Cancel = true;
            }
        };

        // Closing or cancelling returns before any field of the card is written.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return false;

        // Math.Max guards against a SelectedIndex of -1 when no category is selected.
        card.Category = VaultCategory.All[Math.Max(0, category.SelectedIndex)].Key;
        card.Title = name.Text.Trim();
        card.Provider = Clean(provider.Text);
        // Dates are stored in the form NormalizeWhen returns, not as typed.
        card.WhenText = VaultExtractor.NormalizeWhen(when.Text);
        card.EndText = VaultExtractor.NormalizeWhen(end.Text);
        card.Place = Clean(place.Text);
        card.Reference = Clean(reference.Text);
        card.People = Clean(people.Text);
        card.Price = Clean(price.Text);
        // The empty payment entry becomes null through Clean.
        card.PaymentStatus = Clean(Payment[Math.Max(0, payment.SelectedIndex)]);
        card.Contact = Clean(contact.Text);
        card.Details = Clean(details.Text);
        card.Notes = Clean(notes.Text);
        // Only existing files still in the list are kept on the card; files removed in the dialog
        // are dropped from it.
        VaultFiles.Set(card, entries.Where(e => e.Item1 != null).Select(e => e.Item1!));
        if (fileEdit != null)
        {
            // Added is cleared and refilled rather than appended to, so pending paths removed in
            // the dialog are gone and the order follows the list.
            fileEdit.Added.Clear();
            fileEdit.Added.AddRange(entries.Where(e => e.Item2 != null).Select(e => e.Item2!));
        }
        return true;
    }

    /// <summary>
    /// Small upper-case heading that separates groups of fields.
    /// </summary>
    private static TextBlock Section(string text) => new()
    {
        Text = text.ToUpperInvariant(),
        FontSize = 11,
        FontWeight = FontWeights.SemiBold,
        CharacterSpacing = 80,
        Margin = new Thickness(0, 8, 0, -4),
        Opacity = 0.7,
    };

    /// <summary>
    /// Lays out fields side by side, with column widths proportional to their weights: weights 2,
    /// 1, 1 give half, a quarter and a quarter of the width left after column spacing.
    /// </summary>
    private static Grid Row(params (FrameworkElement Field, int Weight)[] fields)
    {
        var grid = new Grid { ColumnSpacing = 12 };
        for (var i = 0; i < fields.Length; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(fields[i].Weight, GridUnitType.Star) });
            fields[i].Field.HorizontalAlignment = HorizontalAlignment.Stretch;
            Grid.SetColumn(fields[i].Field, i);
            grid.Children.Add(fields[i].Field);
        }
        return grid;
    }

    /// <summary>
    /// Turns null or whitespace-only text into null and trims everything else, so "  Rom " is saved
    /// as "Rom".
    /// </summary>
    private static string? Clean(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();
}
