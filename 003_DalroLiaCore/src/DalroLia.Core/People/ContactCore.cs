/*
 * Immutable records: a contact observed with its role and time, and a contact suggestion carrying
 * a score.
 */
namespace DalroLia.Core.Email;

public sealed record ContactObservation(string Address, string DisplayName, ContactRole Role, DateTimeOffset At);

public sealed record ContactSuggestion(string Address, string DisplayName, double Score)
{
    public MailAddress ToMailAddress() => new(DisplayName, Address);
    /// <summary>
    /// The text form comes from MailAddresses.Format applied to the converted address.
    /// </summary>
    public override string ToString() => MailAddresses.Format(ToMailAddress());
}
