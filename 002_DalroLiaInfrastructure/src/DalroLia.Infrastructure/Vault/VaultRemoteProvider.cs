/*
 * Creates a remote sync endpoint for the vault folder from two stored values: a bearer token from
 * the secret vault and a base URL from the Settings table. GetAsync returns no remote when the
 * token is blank, throws when the base URL fails normalization, and otherwise builds a
 * SellenoVaultRemote rooted at the vault API path under that base. Every request goes through a
 * single SendAsync helper, which adds the token and turns any failed status into an
 * HttpRequestException. Items travel as JSON lists of id, millisecond timestamp, deleted flag and
 * data. Files are uploaded as base64 inside JSON but downloaded as raw bytes.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using DalroLia.Core.Data;
using DalroLia.Core.Selleno;
using DalroLia.Infrastructure.Secrets;

namespace DalroLia.Core.Vault;

/// <summary>
/// Die Mappe gleicht mit Selleno ab (<c>/app/api/v1/vault/…</c>): Basis-URL aus der Einstellung
/// <see cref="BaseUrlKey"/>, Bearer-Token aus dem Tresor (<see cref="TokenKey"/>). Ohne Token gibt es keinen Abgleich.
/// </summary>
public sealed class VaultRemoteProvider : IVaultRemoteProvider
{
    /// <summary>
    /// Settings key for the base URL. It is read only after a token has been found.
    /// </summary>
    public const string BaseUrlKey = "selleno.base_url";
    /// <summary>
    /// Vault key for the bearer token. Its presence alone decides both HasKeyAsync and whether
    /// GetAsync builds a remote.
    /// </summary>
    public const string TokenKey = "selleno.token";

    private readonly ISecretVault _vault;
    private readonly Func<VelrorixDbContext> _dbFactory;
    private readonly HttpClient _http;

    public VaultRemoteProvider(ISecretVault vault, Func<VelrorixDbContext> dbFactory, HttpClient? http = null)
    {
        _vault = vault;
        _dbFactory = dbFactory;
        // The 60-second timeout covers file uploads and downloads as well as item lists.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
    }

    /// <summary>Ob ein Selleno-Token hinterlegt ist.</summary>
    public async Task<bool> HasKeyAsync(CancellationToken cancellationToken = default)
        => !string.IsNullOrWhiteSpace(await _vault.TryGetAsync(TokenKey, cancellationToken).ConfigureAwait(false));

    public async Task<IVaultRemote> GetAsync(CancellationToken cancellationToken = default)
    {
        var token = await _vault.TryGetAsync(TokenKey, cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(token))
        {
            return null!; // kein Token: die Mappe bleibt lokal
        }

        await using var db = _dbFactory();
        var stored = await db.Settings.AsNoTracking().FirstOrDefaultAsync(s => s.Key == BaseUrlKey, cancellationToken)
            .ConfigureAwait(false);
        // Once a token exists, a missing or unusable base URL throws instead of falling back to
        // local-only.
        if (!SellenoLinks.TryNormalizeBase(stored?.ValueEncryptedOrPlain, out var baseUrl, out var error))
        {
            throw new InvalidOperationException($"Selleno-Adresse ungültig ({error}).");
        }

        // Drops any query string and trailing slashes before appending the API path, so the root
        // always ends with one slash. The token is trimmed here, while the presence check accepted
        // it untrimmed.
        return new SellenoVaultRemote(_http, baseUrl.Split('?')[0].TrimEnd('/') + "/app/api/v1/vault/", token.Trim());
    }

    /// <summary>
    /// Because root ends with a slash, relative paths such as items/ and files/&lt;id&gt;/ append
    /// directly.
    /// </summary>
    private sealed class SellenoVaultRemote(HttpClient http, string root, string token) : IVaultRemote
    {
        public async Task<IReadOnlyList<VaultRemoteItem>> PullAsync(CancellationToken cancellationToken = default)
        {
            // The response is disposed after reading. A failed status has already thrown in
            // SendAsync.
            using var response = await SendAsync(HttpMethod.Get, "items/", null, cancellationToken).ConfigureAwait(false);
            var json = JsonNode.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
            // A missing or null items array gives an empty list, and null entries are skipped.
            // Each entry needs a parseable id and an updated_at_ms number or the cast throws. The
            // deleted flag defaults to false, and data may be null.
            return (json?["items"]?.AsArray() ?? new JsonArray())
                .Where(i => i is not null)
                .Select(i => new VaultRemoteItem(
                    Guid.Parse((string)i!["id"]!), (long)i["updated_at_ms"]!, (bool?)i["deleted"] ?? false, (string?)i["data"]))
                .ToList();
        }

        public async Task PushAsync(IReadOnlyList<VaultRemoteItem> items, CancellationToken cancellationToken = default)
        {
            // Sends all items in one POST. The response body is ignored; only a success status
            // matters.
            var body = new JsonObject
            {
                ["items"] = new JsonArray(items.Select(i => (JsonNode)new JsonObject
                {
                    ["id"] = i.Id.ToString(), ["updated_at_ms"] = i.UpdatedAtMs, ["deleted"] = i.Deleted, ["data"] = i.Data,
                }).ToArray()),
            };
            using var _ = await SendAsync(HttpMethod.Post, "items/", body, cancellationToken).ConfigureAwait(false);
        }

        public async Task UploadFileAsync(Guid cardId, Guid fileId, string fileName, string mime, byte[] data,
            CancellationToken cancellationToken = default)
        {
            // File bytes travel base64 inside JSON, so the body is about a third larger; for
            // example, 3 MB of file becomes 4 MB of text.
            var body = new JsonObject
            {
                ["card_id"] = cardId.ToString(), ["name"] = fileName, ["mime"] = mime, ["data"] = Convert.ToBase64String(data),
            };
            using var _ = await SendAsync(HttpMethod.Put, $"files/{fileId}/", body, cancellationToken).ConfigureAwait(false);
        }

        public async Task<byte[]> DownloadFileAsync(Guid fileId, CancellationToken cancellationToken = default)
        {
            using var response = await SendAsync(HttpMethod.Get, $"files/{fileId}/", null, cancellationToken).ConfigureAwait(false);
            // Returns the raw response bytes, unlike the base64 form used for upload.
            return await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
        }

        public async Task DeleteFileAsync(Guid fileId, CancellationToken cancellationToken = default)
        {
            using var _ = await SendAsync(HttpMethod.Delete, $"files/{fileId}/", null, cancellationToken).ConfigureAwait(false);
        }

        private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, JsonNode? body,
            CancellationToken cancellationToken)
        {
            // The request is disposed when this method returns. The response goes to the caller,
            // who disposes it.
            using var request = new HttpRequestMessage(method, root + path);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            if (body is not null)
            {
                request.Content = JsonContent.Create(body);
            }

            var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // On failure, the full error body is read into the exception message without
            // shortening, and the status code is kept on the exception.
            if (!response.IsSuccessStatusCode)
            {
                var detail = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                response.Dispose();
                throw new HttpRequestException($"Selleno {(int)response.StatusCode}: {detail}", null, response.StatusCode);
            }

            return response;
        }
    }
}
