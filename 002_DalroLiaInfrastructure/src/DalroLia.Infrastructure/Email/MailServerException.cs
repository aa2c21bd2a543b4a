namespace DalroLia.Infrastructure.Email;

/// <summary>Ein Mailserver (IMAP/SMTP) oder die Anmeldung daran ist gescheitert; die Meldung ist für Menschen.</summary>
public sealed class MailServerException : Exception
{
    public MailServerException(string message)
        : base(message)
    {
    }

    public MailServerException(string message, Exception? innerException)
        : base(message, innerException)
    {
    }
}
