using DalroLia.Core.Email;
using DalroLia.Core.Teams;

namespace DalroLia.Stubs;

/// <summary>
/// Stands in for the MSAL sign-in (MsalEmailOAuthTokenProvider behind LazyGraphTokenProvider): the account's login
/// signs in at the Graph stand-in's token issue. A scope without consent fails silently as MSAL's
/// MsalUiRequiredException does, and is consented when the call may ask the user.
/// </summary>
public sealed class GraphSignIn(GraphStandIn graph) : IGraphTokenProvider
{
    public Task<string> GetGraphTokenAsync(EmailAccountCredentials credentials, IReadOnlyList<string> scopes,
        bool interactiveIfNeeded, CancellationToken cancellationToken = default)
    {
        var result = graph.SignIn(credentials.Login, scopes, interactiveIfNeeded);
        if (result.UnknownUser)
            throw new GraphAuthException(GraphAuthFailure.SignInRequired, scopes, $"Microsoft-Anmeldung erforderlich: {credentials.Login}.");
        if (result.Token is null)
            throw new GraphAuthException(GraphAuthFailure.ConsentRequired, result.MissingConsent, "Zustimmung erforderlich.");
        return Task.FromResult(result.Token);
    }
}
