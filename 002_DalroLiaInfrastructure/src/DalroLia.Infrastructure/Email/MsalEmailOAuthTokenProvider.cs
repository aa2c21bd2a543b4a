/*
 * Supplies Microsoft access tokens for IMAP/SMTP (XOAUTH2) and Graph through MSAL public clients.
 * Each request first tries a silent token across an ordered tenant list. If that fails and
 * interaction is allowed, it takes a semaphore shared by both token methods, tries silently once
 * more, and then opens a browser sign-in with a timeout. On one specific service error it retries
 * against the domain tenant. MSAL failures become MailServerException, and cancellations are
 * tagged with a reason. Client apps are built once per client id and tenant, and each app's token
 * cache is loaded from and saved to the secret vault under TokenCacheKey.
 */
using System.Collections.Concurrent;
using Microsoft.Identity.Client;
using DalroLia.Core.Email;
using DalroLia.Core.Teams;
using DalroLia.Infrastructure.Secrets;

namespace DalroLia.Infrastructure.Email;

/// <summary>
/// Interaktive Microsoft-Anmeldung für IMAP/SMTP (XOAUTH2) und Graph: öffentlicher Client ohne Secret,
/// Systembrowser. Der MSAL-Token-Cache liegt im Tresor.
/// </summary>
public sealed class MsalEmailOAuthTokenProvider : IEmailOAuthTokenProvider, IGraphTokenProvider
{
    private readonly ISecretVault _vault;
    /// <summary>
    /// Keyed by "clientId|tenant" and compared case-insensitively, so each app, with its
    /// vault-backed cache attached, is built only once per pair.
    /// </summary>
    private readonly ConcurrentDictionary<string, IPublicClientApplication> _apps = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One permit shared by both token methods, so only one interactive browser sign-in can run at
    /// a time.
    /// </summary>
    private readonly SemaphoreSlim _interactiveGate = new(1, 1);

    public MsalEmailOAuthTokenProvider(ISecretVault vault)
    {
        _vault = vault;
    }

    /// <summary>Tresor-Schlüssel des MSAL-Token-Caches für ein öffentliches Client-Profil.</summary>
    public static string TokenCacheKey(string clientId, string tenant)
        => "email.msal." + clientId.Trim().ToLowerInvariant() + "." + tenant.Trim().ToLowerInvariant();

    /// <summary>Liefert ein Zugriffstoken für IMAP/SMTP (XOAUTH2).</summary>
    public async Task<string> GetAccessTokenAsync(
        EmailAccountCredentials credentials,
        bool allowInteractive,
        CancellationToken cancellationToken = default)
    {
        // Expects the credentials to carry a client id.
        var clientId = credentials.OAuthClientId!;
        // One tenant when a tenant is configured; otherwise the resolved tenant followed by the
        // domain tenant if the two differ.
        var silentTenants = SilentTenants(credentials.OAuthTenant, credentials.Login);
        var silentToken = await TryAcquireSilentAsync(clientId, silentTenants, credentials.Login, cancellationToken)
            .ConfigureAwait(false);
        if (silentToken is not null)
        {
            return silentToken;
        }

        // Non-interactive callers never open a browser and get a re-sign-in message instead.
        if (!allowInteractive)
        {
            throw new MailServerException(
                $"Microsoft-Anmeldung erforderlich: {credentials.Login} im Profil „Mailkonto anbinden“ erneut anmelden.");
        }

        var tenant = EmailAuthPolicy.ResolveTenant(credentials.OAuthTenant, credentials.Login);
        await _interactiveGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var app = GetApp(clientId, tenant);
            // Checked again inside the gate, because another caller may have finished an
            // interactive sign-in while this one waited, leaving the account in the shared cache.
            silentToken = await TryAcquireSilentAsync(app, credentials.Login, cancellationToken).ConfigureAwait(false);
            if (silentToken is not null)
            {
                return silentToken;
            }

            using var browser = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The browser step ends on caller cancellation or after InteractiveTimeout, whichever
            // comes first.
            browser.CancelAfter(InteractiveTimeout);
            try
            {
                var result = await InteractiveAsync(app, credentials.Login, browser.Token).ConfigureAwait(false);
                return result.AccessToken;
            }
            catch (MsalServiceException ex) when (NeedsDomainTenant(ex, credentials.OAuthTenant, credentials.Login))
            {
                // The retry reuses the same browser token, so both attempts together stay within
                // one timeout.
                var domainApp = GetApp(clientId, EmailAuthPolicy.DomainTenant(credentials.Login));
                try
                {
                    var result = await InteractiveAsync(domainApp, credentials.Login, browser.Token).ConfigureAwait(false);
                    return result.AccessToken;
                }
                catch (MsalException retryEx) when (CancelReason(retryEx, cancellationToken.IsCancellationRequested) is { } retryReason)
                {
                    throw Canceled(retryReason, credentials.Login, retryEx);
                }
                catch (MsalException retryEx)
                {
                    throw new MailServerException(Describe(retryEx, credentials.Login, EmailAuthPolicy.DomainTenant(credentials.Login)), retryEx);
                }
            }
            catch (MsalException ex) when (CancelReason(ex, cancellationToken.IsCancellationRequested) is { } reason)
            {
                throw Canceled(reason, credentials.Login, ex);
            }
            catch (MsalException ex)
            {
                // The message names the tenant that was actually tried, which is the resolved
                // tenant rather than the domain tenant used in the retry.
                throw new MailServerException(Describe(ex, credentials.Login, tenant), ex);
            }
        }
        finally
        {
            _interactiveGate.Release();
        }
    }

    public async Task<string> GetGraphTokenAsync(
        EmailAccountCredentials credentials,
        IReadOnlyList<string> scopes,
        bool allowInteractive,
        CancellationToken cancellationToken = default)
    {
        // Gleiches Client-Profil und gleicher Token-Cache wie IMAP/SMTP, aber mit den angefragten Scopes.
        var clientId = credentials.OAuthClientId!;
        var silentTenants = SilentTenants(credentials.OAuthTenant, credentials.Login);
        // Same tenant order and cache as the mail path, but with the caller's scopes in place of
        // the mail scopes.
        var silentToken = await TryAcquireSilentAsync(clientId, silentTenants, credentials.Login, cancellationToken, scopes)
            .ConfigureAwait(false);
        if (silentToken is not null)
        {
            return silentToken;
        }

        if (!allowInteractive)
        {
            throw new MailServerException(
                $"Microsoft-Anmeldung erforderlich: {credentials.Login} im Profil „Mailkonto anbinden“ erneut anmelden.");
        }

        var tenant = EmailAuthPolicy.ResolveTenant(credentials.OAuthTenant, credentials.Login);
        await _interactiveGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Gate geteilt mit IMAP/SMTP: niemals zwei Browser-Anmeldungen gleichzeitig.
            var app = GetApp(clientId, tenant);
            silentToken = await TryAcquireSilentAsync(app, credentials.Login, cancellationToken, scopes).ConfigureAwait(false);
            if (silentToken is not null)
            {
                return silentToken;
            }

            using var browser = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            browser.CancelAfter(InteractiveTimeout);
            try
            {
                // Scopes flow through every step, so consent is requested for exactly what Graph
                // needs.
                var result = await InteractiveAsync(app, credentials.Login, browser.Token, scopes).ConfigureAwait(false);
                return result.AccessToken;
            }
            catch (MsalServiceException ex) when (NeedsDomainTenant(ex, credentials.OAuthTenant, credentials.Login))
            {
                var domainApp = GetApp(clientId, EmailAuthPolicy.DomainTenant(credentials.Login));
                try
                {
                    var result = await InteractiveAsync(domainApp, credentials.Login, browser.Token, scopes).ConfigureAwait(false);
                    return result.AccessToken;
                }
                catch (MsalException retryEx) when (CancelReason(retryEx, cancellationToken.IsCancellationRequested) is { } retryReason)
                {
                    throw Canceled(retryReason, credentials.Login, retryEx);
                }
                catch (MsalException retryEx)
                {
                    throw new MailServerException(Describe(retryEx, credentials.Login, EmailAuthPolicy.DomainTenant(credentials.Login)), retryEx);
                }
            }
            catch (MsalException ex) when (CancelReason(ex, cancellationToken.IsCancellationRequested) is { } reason)
            {
                throw Canceled(reason, credentials.Login, ex);
            }
            catch (MsalException ex)
            {
                throw new MailServerException(Describe(ex, credentials.Login, tenant), ex);
            }
        }
        finally
        {
            _interactiveGate.Release();
        }
    }

    /// <summary>Ob der MSAL-Fehler eine fehlende Zustimmung (Admin-Consent) für die Scopes meldet.</summary>
    public static bool IsConsentError(MsalServiceException ex)
        => ex.ErrorCode is "consent_required" or "invalid_scope"
           || ex.Message?.Contains("AADSTS65001", StringComparison.OrdinalIgnoreCase) == true
           || ex.Message?.Contains("AADSTS90094", StringComparison.OrdinalIgnoreCase) == true
           || ex.Message?.Contains("AADSTS65005", StringComparison.OrdinalIgnoreCase) == true
           || ex.Message?.Contains("AADSTS700051", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// Ordnet einen MSAL-Fehler einem Abbruchgrund zu; null, wenn es kein Abbruch war.
    /// </summary>
    public static SignInCancelReason? CancelReason(MsalException ex, bool callerCanceled)
    {
        // Caller cancellation wins over any error code MSAL reports, because the browser token is
        // linked to the caller's token.
        if (callerCanceled)
        {
            return SignInCancelReason.CallerCanceled;
        }

        switch (ex.ErrorCode)
        {
            case "authentication_canceled":
            case "user_canceled":
                return SignInCancelReason.UserCanceled;
            case "timeout":
                return SignInCancelReason.TimedOut;
        }

        // Once caller cancellation has been ruled out above, a remaining
        // OperationCanceledException can only come from browser.CancelAfter, so it counts as a
        // timeout; anything else is not a cancellation and yields null.
        return ex.InnerException is OperationCanceledException ? SignInCancelReason.TimedOut : null;
    }

    private static MailServerException Canceled(SignInCancelReason reason, string login, Exception? inner)
    {
        var message = reason == SignInCancelReason.TimedOut
            ? "Microsoft-Anmeldung für " + login + ": Zeitüberschreitung — Browser geschlossen? Erneut anmelden."
            : "Microsoft-Anmeldung für " + login + " im Browser abgebrochen — erneut anmelden.";
        // The reason is kept in an inner EmailSignInCanceledException, so callers can tell an
        // abort from a real failure.
        return new MailServerException(message, new EmailSignInCanceledException(reason, message, inner));
    }

    /// <summary>Beschreibt einen MSAL-Anmeldefehler mit handlungsleitender Haltung.</summary>
    public static string Describe(MsalException ex, string login, string tenant)
    {
        var prefix = $"Microsoft-Anmeldung ({login}, Tenant {tenant}) fehlgeschlagen";
        // Only the client-configuration codes get setup advice; every other code falls back to
        // MSAL's own message.
        return ex.ErrorCode switch
        {
            "authentication_canceled" => prefix + " — im Browser abgebrochen.",
            "invalid_client" or "unauthorized_client" =>
                prefix + " — Azure-App prüfen: Redirect-URI http://localhost (Mobile & Desktop), „Öffentliche Clientflows zulassen“. " + ex.Message,
            _ => prefix + " — " + ex.Message,
        };
    }

    /// <summary>
    /// Testbare Tenant-Reihenfolge; ohne konfigurierten Tenant folgt nach dem aufgelösten der Domain-Tenant.
    /// </summary>
    public static IReadOnlyList<string> SilentTenants(string? configuredTenant, string login)
    {
        // With a tenant configured, the list is just that one resolved tenant.
        var tenant = EmailAuthPolicy.ResolveTenant(configuredTenant, login);
        if (!string.IsNullOrWhiteSpace(configuredTenant))
        {
            return [tenant];
        }

        var domain = EmailAuthPolicy.DomainTenant(login);
        // For example, if the resolved tenant and the domain tenant differ, both are tried in that
        // order; if they are equal, only one is tried.
        return string.Equals(tenant, domain, StringComparison.OrdinalIgnoreCase) ? [tenant] : [tenant, domain];
    }

    /// <summary>
    /// A domain retry is only attempted when no tenant was configured, the message contains that
    /// code, and the domain tenant isn't "organizations".
    /// </summary>
    public static bool NeedsDomainTenant(MsalServiceException ex, string? configuredTenant, string login)
        => string.IsNullOrWhiteSpace(configuredTenant)
           && ex.Message?.Contains("AADSTS50194", StringComparison.OrdinalIgnoreCase) == true
           && !string.Equals(EmailAuthPolicy.DomainTenant(login), "organizations", StringComparison.OrdinalIgnoreCase);

    /// <summary>Zeitlimit für den interaktiven Browser-Schritt (siehe <see cref="InteractiveSignIn.Timeout"/>).</summary>
    private static readonly TimeSpan InteractiveTimeout = InteractiveSignIn.Timeout;

    /// <summary>
    /// Interaktiver Browser-Schritt ohne eigenes Timeout; der Abbruch hängt am übergebenen Token.
    /// </summary>
    private static Task<AuthenticationResult> InteractiveAsync(
        IPublicClientApplication app, string login, CancellationToken cancellationToken, IReadOnlyList<string>? scopes = null)
    {
        // Mail scopes are the default. SelectAccount shows the account picker, and the login hint
        // pre-fills it when present.
        var builder = app.AcquireTokenInteractive(scopes ?? EmailAuthPolicy.MicrosoftMailScopes)
            .WithPrompt(Prompt.SelectAccount);
        if (!string.IsNullOrWhiteSpace(login))
        {
            builder = builder.WithLoginHint(login);
        }

        return builder.ExecuteAsync(cancellationToken);
    }

    private async Task<string?> TryAcquireSilentAsync(
        string clientId, IReadOnlyList<string> tenants, string login, CancellationToken cancellationToken,
        IReadOnlyList<string>? scopes = null)
    {
        foreach (var tenant in tenants)
        {
            // Tenants are tried in order, and the first token found wins.
            if (await TryAcquireSilentAsync(GetApp(clientId, tenant), login, cancellationToken, scopes).ConfigureAwait(false)
                is { } token)
            {
                return token;
            }
        }

        return null;
    }

    private static async Task<string?> TryAcquireSilentAsync(
        IPublicClientApplication app, string login, CancellationToken cancellationToken,
        IReadOnlyList<string>? scopes = null)
    {
        // Accounts in the cache are matched by username, ignoring case. With no match there is
        // nothing to refresh silently, so the method returns null and the caller may fall back to
        // interactive sign-in.
        var account = (await app.GetAccountsAsync().ConfigureAwait(false))
            .FirstOrDefault(a => string.Equals(a.Username, login, StringComparison.OrdinalIgnoreCase));
        if (account is null)
        {
            return null;
        }

        try
        {
            var result = await app.AcquireTokenSilent(scopes ?? EmailAuthPolicy.MicrosoftMailScopes, account)
                .ExecuteAsync(cancellationToken).ConfigureAwait(false);
            return result.AccessToken;
        }
        catch (MsalUiRequiredException)
        {
            return null;
        }
    }

    private IPublicClientApplication GetApp(string clientId, string tenant)
        => _apps.GetOrAdd(clientId + "|" + tenant, _ =>
        {
            // The authority is built from the tenant with validation turned on, and the redirect
            // URI must match the app registration named in Describe.
            var app = PublicClientApplicationBuilder.Create(clientId)
                .WithAuthority(AzureCloudInstance.AzurePublic, tenant, true)
                .WithRedirectUri("http://localhost")
                .Build();
            AttachCache(app.UserTokenCache, TokenCacheKey(clientId, tenant));
            return app;
        });

    private void AttachCache(ITokenCache cache, string key)
    {
        // Before each cache access, the serialized cache is read from the vault; a missing or
        // blank entry leaves the cache empty.
        cache.SetBeforeAccessAsync(async args =>
        {
            // ConfigureAwait(false) vermeidet den Rücksprung in den Synchronisierungskontext.
            var serialized = await _vault.TryGetAsync(key).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(serialized))
            {
                return;
            }

            try
            {
                // An unreadable blob is deleted from the vault, so the next sign-in writes a fresh
                // one instead of failing on every access.
                args.TokenCache.DeserializeMsalV3(Convert.FromBase64String(serialized));
            }
            catch (Exception ex) when (ex is FormatException or MsalException)
            {
                // Unlesbarer Token-Cache — verwerfen, die nächste Anmeldung legt ihn neu an.
                await _vault.DeleteAsync(key).ConfigureAwait(false);
            }
        });
        cache.SetAfterAccessAsync(async args =>
        {
            // The cache is written back only when MSAL changed it, which avoids a vault write on
            // every silent lookup.
            if (args.HasStateChanged)
            {
                await _vault.SaveAsync(key, Convert.ToBase64String(args.TokenCache.SerializeMsalV3())).ConfigureAwait(false);
            }
        });
    }
}
