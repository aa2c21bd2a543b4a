/*
 * Builds and shows a modal team dialog for one conversation, reading its collaboration record and
 * the team members from ITeamCollaborationService resolved from App.Services. Adding or removing a
 * member and adding or deleting a note are written to the service right away from their button
 * handlers. Status and assignee are written only after the primary button is pressed. Local
 * functions share the mutable members list and the assignee combo box, so every handler maps
 * selections against the latest list. The result reports whether that final save step wrote an
 * assignment or a status.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

using DalroLia.Core.Email;
using DalroLia.Core.Entities;

namespace DalroLia.App.Views;

/// <summary>Team dialog for one conversation (4.6): assignment with status + mention/notification (email), member management and internal notes.</summary>
public static class TeamDialog
{
    /// <summary>
    /// The order sets the status combo box indexes: item i of the box maps back to
    /// StatusLabels[i].Status when saving.
    /// </summary>
    private static readonly (TeamStatus Status, string Label)[] StatusLabels =
    {
        (TeamStatus.Open, "Offen"),
        (TeamStatus.InProgress, "In Arbeit"),
        (TeamStatus.Done, "Erledigt"),
    };

    /// <summary>Returns true when something changed (caller refreshes the conversation list).</summary>
    public static async Task<bool> ShowAsync(XamlRoot xamlRoot, Guid threadId, string subject)
    {
        var team = App.Services.GetRequiredService<ITeamCollaborationService>();
        var info = await team.GetAsync(threadId);
        var members = (await team.ListMembersAsync()).ToList();

        var status = new ComboBox { Header = "Status", HorizontalAlignment = HorizontalAlignment.Stretch };
        foreach (var (_, label) in StatusLabels)
        {
            status.Items.Add(label);
        }

        // FindIndex gives -1 when the stored status is not in the table, which leaves the box
        // without a selection; the save step then clamps -1 to 0 and writes Open.
        status.SelectedIndex = Array.FindIndex(StatusLabels, s => s.Status == info.Status);

        var assignee = new ComboBox { Header = "Zugewiesen an", HorizontalAlignment = HorizontalAlignment.Stretch };
        var memberStatus = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
        // Maps the combo index to a member id. Index 0 is the "Niemand" entry and yields null, and
        // index k yields members[k - 1]. The bounds check also returns null for -1, which the box
        // holds while it is cleared and refilled.
        Guid? InitialAssignee() => assignee.SelectedIndex > 0 && assignee.SelectedIndex <= members.Count
            ? members[assignee.SelectedIndex - 1].Id
            : null;

        void FillAssignees(Guid? select)
        {
            assignee.Items.Clear();
            assignee.Items.Add("Niemand");
            foreach (var m in members)
            {
                assignee.Items.Add($"{m.Name} ({m.Address})");
            }

            // An item's position is the member's position plus one because of the leading
            // "Niemand" entry. An id that is no longer in the list makes FindIndex return -1,
            // which gives index 0, so the box falls back to "Niemand".
            var index = select is { } id ? members.FindIndex(m => m.Id == id) + 1 : 0;
            assignee.SelectedIndex = Math.Max(index, 0);

            // E.2: stale assignment pointing at a deleted member name.
            if (select is null && !string.IsNullOrEmpty(info.AssignedToName) && info.AssignedTo is null)
            {
                memberStatus.Text = $"Bisher zugewiesen an {info.AssignedToName} (nicht mehr in der Liste).";
            }
        }

        // Preselects the stored assignee. This runs before the SelectionChanged handler is
        // attached, so the mail options are disabled explicitly below.
        FillAssignees(info.AssignedTo?.Id);
        // This baseline both enables the mail options and decides at save time whether AssignAsync
        // is called at all.
        var initialAssignee = info.AssignedTo?.Id;

        var notify = new CheckBox { Content = "Konversation per E-Mail an die Person weiterleiten" };
        var comment = new TextBox { PlaceholderText = "Hinweis an die Person (optional)" };

        assignee.SelectionChanged += (_, _) =>
        {
            // E.3: mention mail only for a FRESH assignment - never when re-saving the same person.
            var canNotify = InitialAssignee() is { } id && id != initialAssignee;
            // Example: the stored assignee is A and the user picks B, so both controls are
            // enabled; picking A again or "Niemand" disables them.
            notify.IsEnabled = canNotify;
            comment.IsEnabled = canNotify;
        };
        notify.IsEnabled = false;
        comment.IsEnabled = false;

        // Member management (4.6a/b).
        var memberName = new TextBox { Header = "Neues Mitglied", PlaceholderText = "Name" };
        var memberAddress = new TextBox { PlaceholderText = "E-Mail-Adresse" };
        var addMember = new Button { Content = "Mitglied hinzufügen", Padding = new Thickness(10, 4, 10, 4) };
        var removeMember = new Button { Content = "Ausgewähltes Mitglied entfernen", Padding = new Thickness(10, 4, 10, 4) };

        addMember.Click += async (_, _) =>
        {
            try
            {
                var saved = await team.SaveMemberAsync(new TeamMember { Name = memberName.Text, Address = memberAddress.Text });
                // Reassigning the captured local makes InitialAssignee and FillAssignees use the
                // reloaded list.
                members = (await team.ListMembersAsync()).ToList();
                // Selects the new member, which raises SelectionChanged and so may enable the mail
                // options for that member.
                FillAssignees(saved.Id);
                memberName.Text = string.Empty;
                memberAddress.Text = string.Empty;
                memberStatus.Text = $"{saved.Name} hinzugefügt.";
            }
            catch (Exception ex)
            {
                // A failure shows the service's exception message in the shared status line, and
                // the dialog stays open.
                memberStatus.Text = ex.Message;
            }
        };

        removeMember.Click += async (_, _) =>
        {
            // Removes whichever member is selected in the assignee box; with "Niemand" selected,
            // nothing happens.
            if (InitialAssignee() is not { } id)
            {
                return;
            }

            await team.DeleteMemberAsync(id);
            members = (await team.ListMembersAsync()).ToList();
            // Refilling with no preselection drops the box to "Niemand", so the removed member
            // cannot stay selected.
            FillAssignees(null);
            memberStatus.Text = "Mitglied entfernt.";
        };

        // Notes (4.6d).
        var notesPanel = new StackPanel { Spacing = 6 };

        // Reloads the record from the service and rebuilds every row, so the panel shows what is
        // stored rather than local edits.
        async Task RefreshNotesAsync()
        {
            var latest = await team.GetAsync(threadId);
            notesPanel.Children.Clear();
            if (latest.Notes.Count == 0)
            {
                notesPanel.Children.Add(new TextBlock { Text = "Noch keine Notizen.", FontSize = 12 });
            }

            foreach (var note in latest.Notes)
            {
                var row = new Grid { ColumnSpacing = 8 };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var text = new StackPanel { Spacing = 1 };
                text.Children.Add(new TextBlock { Text = $"{note.Author} · {note.CreatedAt.LocalDateTime:dd.MM. HH:mm}", FontSize = 11, Opacity = 0.7 });
                text.Children.Add(new TextBlock { Text = note.Text, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true });
                row.Children.Add(text);

                var delete = new Button { Content = "✕", Padding = new Thickness(6, 2, 6, 2), Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent) };
                // Each button captures its own note. After the note is deleted the whole list is
                // rebuilt, which also replaces this button.
                delete.Click += async (_, _) =>
                {
                    await team.DeleteNoteAsync(note.Id);
                    await RefreshNotesAsync();
                };
                Grid.SetColumn(delete, 1);
                row.Children.Add(delete);
                notesPanel.Children.Add(row);
            }
        }

        var noteBox = new TextBox { PlaceholderText = "Interne Notiz (nur für euch, wird nie gesendet)", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap };
        var addNote = new Button { Content = "Notiz hinzufügen", Padding = new Thickness(10, 4, 10, 4) };
        addNote.Click += async (_, _) =>
        {
            try
            {
                // No user system yet - the Windows name is displayed as author for now.
                await team.AddNoteAsync(threadId, Environment.UserName, noteBox.Text);
                noteBox.Text = string.Empty;
                await RefreshNotesAsync();
            }
            catch (Exception ex)
            {
                memberStatus.Text = ex.Message;
            }
        };

        // Fills the notes panel before the dialog opens.
        await RefreshNotesAsync();

        var panel = new StackPanel { Spacing = 10, Width = 460 };
        panel.Children.Add(new TextBlock { Text = subject, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(status);
        panel.Children.Add(assignee);
        panel.Children.Add(notify);
        panel.Children.Add(comment);
        panel.Children.Add(memberStatus);

        var membership = new Expander
        {
            Header = "Teammitglieder verwalten",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Content = new StackPanel { Spacing = 6, Children = { memberName, memberAddress, addMember, removeMember } },
        };
        panel.Children.Add(membership);

        panel.Children.Add(new TextBlock { Text = "Notizen", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        panel.Children.Add(new ScrollViewer { MaxHeight = 160, Content = notesPanel });
        panel.Children.Add(noteBox);
        panel.Children.Add(addNote);

        var dialog = new ContentDialog
        {
            Title = "Team",
            Content = new ScrollViewer { Content = panel, MaxHeight = 560 },
            PrimaryButtonText = "Speichern",
            CloseButtonText = "Schließen",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = xamlRoot,
        };

        // Closing without Speichern returns false. Members and notes added or removed in the
        // meantime are already stored, because their handlers wrote them directly.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return false;
        }

        // Math.Max turns a missing selection (-1) into index 0, which is Open.
        var chosenStatus = StatusLabels[Math.Max(status.SelectedIndex, 0)].Status;
        var chosenAssignee = InitialAssignee();
        var changed = false;

        if (chosenAssignee != initialAssignee)
        {
            // Mail is requested only if the box is checked, and the box can be enabled only for a
            // newly chosen member.
            await team.AssignAsync(threadId, chosenAssignee, notify.IsChecked == true, comment.Text);
            changed = true;
        }

        // Do not clobber a change made concurrently from the list flag context menu.
        var current = await team.GetAsync(threadId);
        // Example: the dialog loaded Open, the list has since set InProgress, and the user saves
        // with status Open and the same assignee. The chosen status differs from the current one
        // but equals the loaded value, and the assignee is unchanged, so InProgress stays. If the
        // user had picked Done, or changed the assignee, the chosen status would be written.
        if (chosenStatus != current.Status && (chosenStatus != info.Status || chosenAssignee != initialAssignee))
        {
            await team.SetStatusAsync(threadId, chosenStatus);
            changed = true;
        }

        // True if either the assignment or the status was written.
        return changed;
    }
}
