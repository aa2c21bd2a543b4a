/*
 * Wraps EmailAccountService so that adding, updating or deleting an account also re-evaluates
 * module activation, while lookups and credential preview are forwarded unchanged. The refresh
 * runs only after the inner call has returned. If that call throws, no refresh happens and the
 * exception reaches the caller. A failed refresh is logged and does not undo the saved change.
 */
using DalroLia.Core.Diagnostics;
using DalroLia.Core.Entities;
using DalroLia.Core.Modules;

namespace DalroLia.Core.Email;

/// <summary>
/// <see cref="EmailAccountService"/> mit Nachlauf: nach Anlegen, Ändern oder Löschen eines Kontos wird die
/// Modul-Aktivierung neu bewertet (etwa Teams, sobald ein Microsoft-Konto da ist).
/// </summary>
public sealed class ModuleRefreshingEmailAccountService : IEmailAccountService
{
    private readonly EmailAccountService _inner;
    /// <summary>
    /// The factory is called on every refresh, so the activation service is obtained when the
    /// refresh runs, not when this wrapper is constructed.
    /// </summary>
    private readonly Func<IModuleActivationService> _modules;

    public ModuleRefreshingEmailAccountService(EmailAccountService inner, Func<IModuleActivationService> modules)
    {
        _inner = inner;
        _modules = modules;
    }

    public Task<IReadOnlyList<Account>> ListEmailAccountsAsync(CancellationToken cancellationToken = default)
        => _inner.ListEmailAccountsAsync(cancellationToken);

    public Task<Account?> FindByAddressAsync(string emailAddress, CancellationToken cancellationToken = default)
        => _inner.FindByAddressAsync(emailAddress, cancellationToken);

    public Task<Account?> GetAsync(Guid id, CancellationToken cancellationToken = default)
        => _inner.GetAsync(id, cancellationToken);

    public async Task<Account> AddAsync(EmailAccountDraft draft, CancellationToken cancellationToken = default)
    {
        var account = await _inner.AddAsync(draft, cancellationToken).ConfigureAwait(false);
        // Runs only after the inner add succeeded. Cancellation during the refresh reaches the
        // caller as OperationCanceledException even though the account is already stored.
        await RefreshModulesAsync(cancellationToken).ConfigureAwait(false);
        return account;
    }

    public async Task<Account> UpdateAsync(Guid accountId, EmailAccountDraft draft, CancellationToken cancellationToken = default)
    {
        var account = await _inner.UpdateAsync(accountId, draft, cancellationToken).ConfigureAwait(false);
        // Same order as in AddAsync: the update is saved first, then modules are re-evaluated.
        await RefreshModulesAsync(cancellationToken).ConfigureAwait(false);
        return account;
    }

    public async Task DeleteAsync(Guid accountId, CancellationToken cancellationToken = default)
    {
        await _inner.DeleteAsync(accountId, cancellationToken).ConfigureAwait(false);
        // Also runs after a deletion, for example so that modules which depended on the removed
        // account can be switched off.
        await RefreshModulesAsync(cancellationToken).ConfigureAwait(false);
    }

    public Task<EmailAccountCredentials> PreviewCredentialsAsync(
        Guid? accountId, EmailAccountDraft draft, CancellationToken cancellationToken = default)
        => _inner.PreviewCredentialsAsync(accountId, draft, cancellationToken);

    /// <summary>Die Kontoänderung ist gespeichert; scheitert nur die Neubewertung, wird das protokolliert.</summary>
    private async Task RefreshModulesAsync(CancellationToken cancellationToken)
    {
        try
        {
            await _modules().RefreshAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Only the exception message is logged. The caller still receives the account as if
            // the refresh had succeeded.
            AppLog.Warning("E-Mail", "Module nach Kontoänderung nicht neu bewertet: " + ex.Message);
        }
    }
}
