/*
 * Sends the one-click unsubscribe POST to a List-Unsubscribe URL and reports whether the server
 * accepted it, with the status line as detail.
 */
using System.Net.Http;

namespace DalroLia.Core.Email;

/// <summary>Sendet den One-Click-POST (RFC 8058) an die Abbestell-Adresse aus List-Unsubscribe.</summary>
public sealed class UnsubscribeHttpClient : IUnsubscribeHttpClient
{
    private readonly HttpClient _http;

    public UnsubscribeHttpClient(HttpClient? http = null)
    {
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    }

    public async Task<(bool Accepted, string Detail)> PostOneClickAsync(
        string url, CancellationToken cancellationToken = default)
    {
        using var content = new FormUrlEncodedContent(new[]
        {
            new KeyValuePair<string, string>("List-Unsubscribe", "One-Click"),
        });
        using var response = await _http.PostAsync(url, content, cancellationToken).ConfigureAwait(false);
        // TrimEnd drops the trailing space when there is no reason phrase.
        var detail = $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}".TrimEnd();
        // Non-success statuses come back as not accepted instead of throwing, but network errors
        // and timeouts from PostAsync still propagate.
        return (response.IsSuccessStatusCode, detail);
    }
}
