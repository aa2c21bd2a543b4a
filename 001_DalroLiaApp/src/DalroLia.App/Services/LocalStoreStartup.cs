using Microsoft.Extensions.DependencyInjection;
using DalroLia.Core.Data;
using DalroLia.Core.Email;

namespace DalroLia.App.Services;

/// <summary>
/// Composition-root startup that validates the local store once before the UI
/// can serve requests. Constructing the EF context alone opens no connection, so
/// schema bootstrap must be an explicit startup operation.
/// </summary>
public static class LocalStoreStartup
{
    /// <summary>
    /// Legt den lokalen Speicher robust an (oder stellt ihn wieder her) und prüft
    /// danach einmal die gespeicherten E-Mail-Konten. Eine Wiederherstellung wird
    /// im Startprotokoll vermerkt.
    /// </summary>
    public static async Task PrepareAsync(
        IServiceProvider services,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(services);
        // Bootstrap failures are not caught here and abort startup. The account probes below only
        // log.
        var result = await DatabaseBootstrap.EnsureCreatedResilientAsync(cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        // A non-Ok result means the store was recovered. It is recorded, and startup continues
        // with the recovered store.
        if (result != LocalStoreBootstrapResult.Ok)
            StartupLog.Info($"Local store DB recovery: {result}");

        // Konten und ihre Zugangsdaten werden beim Start einmal geprüft.
        await ProbeEmailAccountsAsync(services, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>Liest die E-Mail-Konten und lädt je Konto die Zugangsdaten.
    /// Fehler werden nur protokolliert; der Start läuft weiter.</summary>
    private static async Task ProbeEmailAccountsAsync(
        IServiceProvider services,
        CancellationToken cancellationToken)
    {
        try
        {
            // Resolved inside the try, so a missing registration is only logged.
            var accounts = services.GetRequiredService<IEmailAccountService>();
            var credentials = services.GetRequiredService<IEmailCredentialStore>();
            foreach (var account in await accounts.ListEmailAccountsAsync(cancellationToken).ConfigureAwait(false))
            {
                // Ein Fehler beim Lesen der Zugangsdaten wird je Konto protokolliert.
                try { await credentials.TryGetAsync(account.Id, cancellationToken).ConfigureAwait(false); }
                catch (Exception ex) { StartupLog.Error($"Account credential probe ({account.Id:N})", ex); }
            }
        }
        catch (Exception ex)
        {
            // Nur protokollieren; der Start läuft weiter.
            StartupLog.Error("Account list probe", ex);
        }
    }
}
