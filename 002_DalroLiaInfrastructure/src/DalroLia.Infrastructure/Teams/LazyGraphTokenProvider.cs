using DalroLia.Core.Email;
using DalroLia.Core.Teams;

namespace DalroLia.Infrastructure.Teams;

/// <summary>
/// Erzeugt den MSAL-Anmelder erst beim ersten Graph-Aufruf und nicht schon
/// beim Aufbau der Abhängigkeiten.
/// </summary>
public sealed class LazyGraphTokenProvider : IGraphTokenProvider
{
    private readonly Lazy<IGraphTokenProvider> _inner;

    public LazyGraphTokenProvider(Func<IGraphTokenProvider> factory)
    {
        ArgumentNullException.ThrowIfNull(factory);
        // ExecutionAndPublication runs the factory at most once, even under concurrent first
        // calls. Lazy caches a factory exception, so every later call throws the same wrapped
        // error without retrying.
        _inner = new Lazy<IGraphTokenProvider>(
            factory, LazyThreadSafetyMode.ExecutionAndPublication);
    }

    public Task<string?> GetGraphTokenAsync(
        EmailAccountCredentials credentials,
        IReadOnlyList<string> scopes,
        bool allowInteractive,
        CancellationToken cancellationToken = default)
    {
        IGraphTokenProvider inner;
        try
        {
            inner = _inner.Value;
        }
        catch (Exception ex)
        {
            // Ein fehlgeschlagener Aufbau des Anmelders wird zur GraphAuthException,
            // keine fremde Ausnahme im Aufrufer.
            throw new GraphAuthException(
                GraphAuthFailure.Unavailable,
                scopes,
                "Microsoft-Anmeldung nicht verfügbar: " + ex.Message,
                ex);
        }
        // Exceptions from the inner provider itself are not wrapped; only construction failures
        // are.
        return inner.GetGraphTokenAsync(
            credentials, scopes, allowInteractive, cancellationToken);
    }
}
