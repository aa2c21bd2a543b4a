using Microsoft.EntityFrameworkCore;
using DalroLia.Core.Data;
using DalroLia.Core.Diagnostics;

namespace DalroLia.Core.Email;

/// <summary>
/// Kontaktvorschläge aus dem Postfach.
///
/// Die Abfrage läuft über den gespeicherten Kontaktbestand. Das Ergebnis wird
/// zwischengespeichert, bis sich der Kontaktindex ändert oder der Cache zu alt ist.
/// </summary>
public sealed class ContactService : IContactService
{
    private static readonly TimeSpan MaxCacheAge = TimeSpan.FromMinutes(2);

    private readonly Func<VelrorixDbContext> _dbFactory;
    private readonly Func<DateTimeOffset> _clock;
    /// <summary>
    /// Serializes loads so that concurrent keystrokes never read the database twice at once or
    /// write the cache fields simultaneously.
    /// </summary>
    private readonly SemaphoreSlim _loadGate = new(1, 1);
    private IReadOnlyList<Entities.ContactEntity> _cache = [];
    /// <summary>
    /// A value of -1 means nothing has been loaded yet. The index is built only while this is
    /// negative.
    /// </summary>
    private long _cacheVersion = -1;
    private DateTimeOffset _cacheTime;

    public ContactService(Func<VelrorixDbContext> dbFactory, Func<DateTimeOffset>? clock = null)
    {
        _dbFactory = dbFactory;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<ContactSuggestion>> SuggestAsync(
        string? query,
        IEnumerable<string>? exclude = null,
        int limit = 8,
        CancellationToken cancellationToken = default)
    {
        // An empty or whitespace query returns nothing without loading the cache or touching the
        // database.
        if (string.IsNullOrWhiteSpace(query))
            return [];

        var contacts = await LoadAsync(cancellationToken).ConfigureAwait(false);
        return ContactIndex.Rank(contacts, query, _clock(), exclude, limit);
    }

    private async Task<IReadOnlyList<Entities.ContactEntity>> LoadAsync(CancellationToken cancellationToken)
    {
        await _loadGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The build is started with CancellationToken.None, so cancelling a keystroke query
            // cannot abort it halfway.
            if (_cacheVersion < 0)
            {
                // Vor dem ersten Lesen den Kontaktindex aufbauen; schlägt das fehl,
                // wird nur gewarnt und mit dem vorhandenen Bestand weitergemacht.
                try { await ContactIndex.EnsureBuiltAsync(_dbFactory, CancellationToken.None).ConfigureAwait(false); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                { AppLog.Warning("E-Mail", $"Kontaktindex konnte nicht aufgebaut werden: {ex.Message}"); }
            }

            // Ohne neuen Empfang und bei frischem Cache nichts anfassen: abgefragt
            // wird bei jedem Tastenanschlag.
            var version = ContactIndex.Version;
            // The cache is reused only if the index version is unchanged and the cache is younger
            // than two minutes. Otherwise everything is reloaded.
            if (version == _cacheVersion && _clock() - _cacheTime < MaxCacheAge)
                return _cache;

            await using var db = _dbFactory();
            // Own addresses are normalized and compared ordinally against c.Address as stored. A
            // contact is removed only if its stored address matches the normalized form exactly.
            var own = (await db.Accounts.AsNoTracking()
                .Select(a => a.AddressOrId).ToListAsync(cancellationToken).ConfigureAwait(false))
                .Select(MailAddresses.Normalize)
                .ToHashSet(StringComparer.Ordinal);
            var contacts = await db.Contacts.AsNoTracking().ToListAsync(cancellationToken).ConfigureAwait(false);

            // Man schreibt nicht an sich selbst: die eigenen Konten fliegen raus.
            _cache = [.. contacts.Where(c => !own.Contains(c.Address))];
            _cacheVersion = version;
            _cacheTime = _clock();
            return _cache;
        }
        finally
        {
            _loadGate.Release();
        }
    }
}
