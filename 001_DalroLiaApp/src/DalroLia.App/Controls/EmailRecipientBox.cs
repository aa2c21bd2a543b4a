/*
 * Wraps a contact suggestion for display, showing the display name as title with the address
 * below, or just the address as title when no name is set.
 */
using DalroLia.Core.Email;

namespace DalroLia.App.Controls;

public sealed class RecipientSuggestion
{
    public RecipientSuggestion(ContactSuggestion contact)
    {
        Contact = contact;
        Title = string.IsNullOrWhiteSpace(contact.DisplayName) ? contact.Address : contact.DisplayName;
        Subtitle = string.IsNullOrWhiteSpace(contact.DisplayName) ? string.Empty : contact.Address;
    }

    public ContactSuggestion Contact { get; }

    public string Title { get; }

    public string Subtitle { get; }

    public override string ToString() => Contact.ToString();
}
