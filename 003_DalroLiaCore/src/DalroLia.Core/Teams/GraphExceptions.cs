using System.Linq;

namespace DalroLia.Core.Teams;

/// <summary>Authentication / consent failure, carrying the scopes that were requested so a
/// user-facing message can say what is missing.</summary>
public sealed class GraphAuthException : Exception
{
    public GraphAuthException(GraphAuthFailure failure, IReadOnlyList<string> scopes, string message, Exception? inner = null)
        : base(message, inner)
    {
        Failure = failure;
        // Stored as short names, so ScopesLabel and messages show "Chat.ReadWrite" rather than the
        // full resource URL. A scope without a slash is kept as given.
        Scopes = scopes.Select(GraphScopes.ShortName).ToList();
    }

    public GraphAuthFailure Failure { get; }

    /// <summary>Scope names (without the resource prefix) the failing call needed.</summary>
    public IReadOnlyList<string> Scopes { get; }

    /// <summary>
    /// Comma-separated for display. It is an empty string when no scopes were passed.
    /// </summary>
    public string ScopesLabel => string.Join(", ", Scopes);
}

/// <summary>
/// A Microsoft Graph HTTP call failed with a status that is not an auth problem — used to tell
/// "permission missing" apart from a transient error, so a 403 surfaces as a readable diagnosis
/// and is not blindly retried.
/// </summary>
public sealed class GraphApiException : Exception
{
    public GraphApiException(int statusCode, string code, string message) : base(message)
    {
        StatusCode = statusCode;
        Code = code;
    }

    public int StatusCode { get; }

    /// <summary>Graph's error code (for instance <c>Forbidden</c>), may be empty.</summary>
    public string Code { get; }
}
