using System.Collections.Concurrent;
using MailKit;
using MailKit.Net.Imap;

namespace DalroLia.Infrastructure.Email;

/// <summary>
/// Löst Entwürfe/Gesendet-Ordner über die SPECIAL-USE-Attribute (RFC 6154) auf — nie per fest verdrahtetem
/// Namen „Drafts“ (Outlook.de/Exchange Online: „Entwürfe“). Bekannte Ordnernamen dienen als Rückfall; fehlt der
/// Ordner, wird er im persönlichen Namensraum angelegt. Das Ergebnis wird je Login zwischengespeichert.
/// </summary>
public sealed class MailKitSpecialFolders
{
    /// <summary>
    /// Maps "loginKey|kind" to the folder's FullName rather than the folder object, since
    /// IMailFolder instances belong to one ImapClient.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _cache = new(StringComparer.Ordinal);

    private static readonly string[] DraftNames =
    {
        "Drafts", "Draft", "Entwürfe", "Entwurf", "Brouillons", "Borradores", "Concepten",
    };

    private static readonly string[] SentNames =
    {
        "Sent", "Sent Items", "Sent Messages", "Sent Mail", "Gesendet", "Gesendete Elemente",
        "Gesendete Objekte", "Gesendete Nachrichten", "Envoyés", "Elementos enviados",
    };

    /// <summary>Ob <paramref name="folderName"/> ein bekannter Name des Spezialordners ist.</summary>
    public static bool MatchesName(string? folderName, SpecialFolder kind)
    {
        if (string.IsNullOrWhiteSpace(folderName))
        {
            return false;
        }

        var names = kind == SpecialFolder.Drafts ? (IEnumerable<string>)DraftNames : SentNames;
        // Trimmed and case-insensitive, so " sent items " matches "Sent Items".
        return names.Any(n => string.Equals(n, folderName.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>IMAP-Anlagename, wenn der Provider das Attribut noch nicht kennt.</summary>
    public static string DefaultName(SpecialFolder kind) => kind == SpecialFolder.Drafts ? "Drafts" : "Sent";

    /// <summary>Löst den Spezialordner auf oder legt ihn an und gibt ihn zurück.</summary>
    public async Task<IMailFolder> ResolveAsync(
        ImapClient client,
        string loginKey,
        SpecialFolder kind,
        CancellationToken cancellationToken)
    {
        // Key example: "<loginKey>|Sent". Drafts and Sent for one login are cached separately.
        var cacheKey = $"{loginKey}|{kind}";
        if (_cache.TryGetValue(cacheKey, out var cachedFullName))
        {
            try
            {
                return await client.GetFolderAsync(cachedFullName, cancellationToken).ConfigureAwait(false);
            }
            catch (FolderNotFoundException)
            {
                // The cached folder was renamed or deleted on the server. The entry is dropped and
                // the folder resolved again.
                _cache.TryRemove(cacheKey, out _);
            }
        }

        var folder = await FindAsync(client, kind, cancellationToken).ConfigureAwait(false)
                     ?? await CreateAsync(client, kind, cancellationToken).ConfigureAwait(false);
        // Concurrent resolves for the same key may both run. The last write wins.
        _cache[cacheKey] = folder.FullName;
        return folder;
    }

    /// <summary>Findet den kanonischen Spezialordner nach SPECIAL-USE-Attribut, Namensvermutung als Notanker.</summary>
    private static async Task<IMailFolder?> FindAsync(
        ImapClient client,
        SpecialFolder kind,
        CancellationToken cancellationToken)
    {
        // XLIST is the older extension that also reports special-use folders. Either one lets
        // GetFolder(kind) answer, and it returns null when no folder is marked.
        if ((client.Capabilities & (ImapCapabilities.SpecialUse | ImapCapabilities.XList)) != 0)
        {
            try
            {
                var special = client.GetFolder(kind);
                if (special is not null)
                {
                    return special;
                }
            }
            catch (NotSupportedException)
            {
                // Server claimed a capability but refused — fall through to the per-folder scan.
            }
        }

        var attribute = kind == SpecialFolder.Drafts ? FolderAttributes.Drafts : FolderAttributes.Sent;
        // Only the first personal namespace is scanned, and all folders are listed, not only
        // subscribed ones.
        var folders = await client.GetFoldersAsync(PersonalNamespace(client), StatusItems.None, false, cancellationToken)
            .ConfigureAwait(false);
        // An attribute match beats a name match, so a marked "Entwürfe" wins over an unmarked
        // "Drafts".
        return folders.FirstOrDefault(f => (f.Attributes & attribute) != 0)
               ?? folders.FirstOrDefault(f => MatchesName(f.Name, kind));
    }

    /// <summary>Legt den Spezialordner an und trägt, wo möglich, das SPECIAL-USE-Attribut ein.</summary>
    private static async Task<IMailFolder> CreateAsync(
        ImapClient client,
        SpecialFolder kind,
        CancellationToken cancellationToken)
    {
        var personal = client.GetFolder(PersonalNamespace(client));
        var name = DefaultName(kind);
        IMailFolder created;
        if ((client.Capabilities & ImapCapabilities.CreateSpecialUse) != 0)
        {
            // Created with the SPECIAL-USE attribute so that later lookups find it through
            // GetFolder(kind).
            created = await personal.CreateAsync(name, new[] { kind }, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            // Server ohne CREATE-SPECIAL-USE: gewöhnlich anlegen; der Vermutungsscan findet ihn künftig am Namen.
            created = await personal.CreateAsync(name, true, cancellationToken).ConfigureAwait(false);
        }

        // A null result from CreateAsync is turned into an exception, so callers never receive
        // null.
        return created ?? throw new InvalidOperationException("IMAP-Ordner „" + name + "“ konnte nicht angelegt werden.");
    }

    private static FolderNamespace PersonalNamespace(ImapClient client) =>
        client.PersonalNamespaces.Count > 0 ? client.PersonalNamespaces[0] : new FolderNamespace('/', string.Empty);
}
