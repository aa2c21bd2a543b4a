namespace DalroLia.Core.Email;

/// <summary>Warum eine interaktive Anmeldung nicht abgeschlossen wurde.</summary>
public enum SignInCancelReason
{
    UserCanceled,
    TimedOut,
    CallerCanceled,
}

/// <summary>Die Browser-Anmeldung wurde abgebrochen oder lief in die Zeitüberschreitung.</summary>
public sealed class EmailSignInCanceledException : OperationCanceledException
{
    public EmailSignInCanceledException(SignInCancelReason reason, string message, Exception? inner)
        : base(message, inner)
    {
        Reason = reason;
    }

    public SignInCancelReason Reason { get; }
}

/// <summary>Ergebnis einer interaktiven Anmeldung, als Text für die Oberfläche.</summary>
public sealed record SignInOutcome(bool Succeeded, string Message, SignInCancelReason? CancelReason = null);

/// <summary>
/// Führt einen interaktiven Anmeldeschritt (Systembrowser) mit Zeitlimit aus und übersetzt Abbruch,
/// Zeitüberschreitung und Fehler in eine Meldung.
/// </summary>
public static class InteractiveSignIn
{
    /// <summary>Zeitlimit für den Browser-Schritt.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromMinutes(5);

    /// <summary>Nachlauf über <see cref="Timeout"/> hinaus, bevor der Aufrufer selbst abbricht.</summary>
    public static readonly TimeSpan Grace = TimeSpan.FromSeconds(15);

    public static async Task<SignInOutcome> RunAsync(
        string login,
        Func<CancellationToken, Task> signIn,
        CancellationToken cancellationToken,
        string? doneText = null,
        string? label = null)
    {
        var prefix = string.IsNullOrWhiteSpace(label) ? "Anmeldung" : label + "-Anmeldung";
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        limit.CancelAfter(Timeout + Grace);
        try
        {
            await signIn(limit.Token).ConfigureAwait(false);
            return new SignInOutcome(true, doneText ?? $"Angemeldet als {login}.");
        }
        catch (Exception ex) when (FindCancel(ex) is { } canceled)
        {
            return new SignInOutcome(false, canceled.Message, canceled.Reason);
        }
        catch (OperationCanceledException)
        {
            var reason = cancellationToken.IsCancellationRequested
                ? SignInCancelReason.CallerCanceled
                : SignInCancelReason.TimedOut;
            var message = reason == SignInCancelReason.TimedOut
                ? $"{prefix} für {login}: Zeitüberschreitung — Browser geschlossen? Erneut anmelden."
                : $"{prefix} für {login} abgebrochen.";
            return new SignInOutcome(false, message, reason);
        }
    }

    private static EmailSignInCanceledException? FindCancel(Exception? ex)
    {
        for (; ex is not null; ex = ex.InnerException)
        {
            if (ex is EmailSignInCanceledException canceled)
            {
                return canceled;
            }
        }

        return null;
    }
}
