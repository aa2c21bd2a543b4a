/*
 * Answers, for each optional module, whether it starts enabled and whether it counts as set up,
 * using stored settings, the Microsoft 365 account list and, for Google Calendar, the local
 * calendar table. Every module other than WhatsAppCloud is enabled by default, and modules not
 * named in the switch count as not configured.
 */
using Microsoft.EntityFrameworkCore;
using DalroLia.Core.Data;
using DalroLia.Core.Entities;
using DalroLia.Core.Modules;
using DalroLia.Core.Teams;

namespace DalroLia.App.Services;

/// <summary>
/// Prüft, ob optionale Module standardmäßig aktiv und eingerichtet sind.
/// </summary>
public sealed class ModuleConfigurationProbe : IModuleConfigurationProbe
{
    private readonly SettingsService _settings;
    private readonly Func<VelrorixDbContext> _dbFactory;
    private readonly IMicrosoft365AccountSource _microsoftAccounts;

    public ModuleConfigurationProbe(
        SettingsService settings,
        Func<VelrorixDbContext> dbFactory,
        IMicrosoft365AccountSource microsoftAccounts)
    {
        _settings = settings;
        _dbFactory = dbFactory;
        _microsoftAccounts = microsoftAccounts;
    }

    public async Task<bool> IsEnabledByDefaultAsync(
        OptionalModule module, CancellationToken cancellationToken = default)
    {
        if (module != OptionalModule.WhatsAppCloud)
            return true;

        // WhatsApp ist nur dann standardmäßig aktiv, wenn bereits eine
        // Telefonnummern-Kennung oder ein Zugangstoken hinterlegt ist.
        var hasPhone = !string.IsNullOrWhiteSpace(
            await _settings.GetPlainAsync("whatsapp.cloud.phone_number_id", cancellationToken).ConfigureAwait(false));
        // The access token check runs only when no phone number id is stored, and HasKeyAsync
        // tests whether the key is present, not what it contains.
        return hasPhone
               || await _settings.HasKeyAsync("whatsapp.cloud.access_token", cancellationToken).ConfigureAwait(false);
    }

    public async Task<bool> IsConfiguredAsync(
        OptionalModule module, CancellationToken cancellationToken = default)
    {
        switch (module)
        {
            case OptionalModule.MicrosoftTenant:
                // The tenant counts as configured as soon as the account source lists at least one
                // account.
                return (await _microsoftAccounts.ListAsync(cancellationToken).ConfigureAwait(false)).Count > 0;
            case OptionalModule.WhatsAppCloud:
                // WhatsApp kennt keine eigene Einrichtung.
                return true;
            case OptionalModule.GoogleCalendar:
            {
                var hasCreds =
                    !string.IsNullOrWhiteSpace(
                        await _settings.GetPlainAsync("calendar.google.client_id", cancellationToken).ConfigureAwait(false))
                    || await _settings.HasKeyAsync("calendar.google.refresh_token", cancellationToken).ConfigureAwait(false);
                // Either a client id or a stored refresh token is enough, and the database is
                // queried only when both are absent.
                if (hasCreds) return true;

                // Bereits abgerufene Termine, die keine Demo-Daten sind, zählen
                // als Einrichtung.
                await using var db = _dbFactory();
                // A fresh context from the factory is used for each call and disposed when the
                // block ends, and any event whose Source is not "Demo" counts, read without change
                // tracking.
                return await db.CalendarEvents.AsNoTracking()
                    .AnyAsync(e => e.Source != "Demo", cancellationToken).ConfigureAwait(false);
            }
            default:
                return false;
        }
    }
}
