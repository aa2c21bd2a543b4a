using System.CodeDom.Compiler;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;

namespace DalroLia.Core.Email;

/// <summary>
/// Autovervollständigung für die Empfängerzeile: jede angeschriebene und empfangene Adresse wird
/// gemerkt und später wieder vorgeschlagen. Dieselbe Liste gilt für jedes Konto.
///
/// <para>Gemerkt wird aus den gespeicherten Nachrichten (<see cref="DalroLia.Core.Entities.MessageEntity"/>):
/// Absender, Adressat, Kopie.</para>
///
/// <para>Die Reihenfolge ergibt sich aus Rolle, Häufigkeit und Alter des letzten Kontakts.</para>
/// </summary>
public static partial class ContactIndex
{
    /// <summary>Einstellung, die den abgeschlossenen ersten Aufbau markiert.</summary>
    public const string IndexedSettingKey = "contacts.index.v1";

    /// <summary>Höchstzahl der Vorschläge.</summary>
    public const int MaxSuggestions = 8;

    // Wird nach jedem erfolgreichen Schreibvorgang erhöht.
    private static long _version;

    private const CompareOptions Loose = CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace;

    public static long Version => Interlocked.Read(ref _version);

    /// <summary>Serialisiert alle Schreibvorgänge auf den Index.</summary>
    private static readonly SemaphoreSlim WriteGate = new(1, 1);

    /// <summary>Liefert die Adressen einer Nachricht mit ihrer Rolle: bei eingehenden Nachrichten den
    /// Absender und die Mitadressaten, bei versendeten alle Empfänger.</summary>
    public static IEnumerable<ContactObservation> Observe(DalroLia.Core.Entities.MessageDirection direction,
        string? fromDisplay, string? fromAddress, string? to, string? cc, string? bcc, DateTimeOffset at)
    {
        if (direction == DalroLia.Core.Entities.MessageDirection.In)
        {
            // The address is trimmed before both validation and storage, so stray spaces do not
            // create a separate contact.
            if (MailAddresses.IsValidAddress(fromAddress?.Trim()))
                yield return new ContactObservation(fromAddress!.Trim(), fromDisplay, ContactRole.From, at);
            foreach (var a in MailAddresses.ParseList(to).Concat(MailAddresses.ParseList(cc)))
                yield return new ContactObservation(a.Address, a.DisplayName, ContactRole.CoRecipient, at);
        }
        else
        {
            // Eigene Adressen werden erst beim Einzählen herausgefiltert (siehe ApplyAsync).
            foreach (var a in MailAddresses.ParseList(to).Concat(MailAddresses.ParseList(cc))
                                           .Concat(MailAddresses.ParseList(bcc)))
                yield return new ContactObservation(a.Address, a.DisplayName, ContactRole.SentTo, at);
        }
    }

    /// <summary>Die Adressen einer gespeicherten Nachricht.</summary>
    public static IEnumerable<ContactObservation> Observe(DalroLia.Core.Entities.MessageEntity m)
        => Observe(m.Direction, m.FromDisplay, m.FromAddress, m.ToAddresses, m.CcAddresses,
                   // Blindkopien zählen nur bei versendeten Nachrichten.
                   m.Direction == DalroLia.Core.Entities.MessageDirection.Out ? m.BccAddresses : null,
                   m.SentAt);

    /// <summary>Automatisch geführte Postfächer (noreply, mailer-daemon, …) werden nicht vorgeschlagen.
    /// Geprüft wird der Teil vor dem @, nicht der angezeigte Name: viele solche Adressen tragen überhaupt
    /// keinen.</summary>
    public static bool IsAutomated(string address)
    {
        var at = address.IndexOf('@');
        // Without an @, the whole string is checked as the local part.
        var local = at < 0 ? address : address[..at];
        return AutomatedLocalPart().IsMatch(local);
    }

    /// <summary>
    /// A suffix is allowed only after one of "+._-". "noreply+x" and "bounces-42" match;
    /// "noreplyteam" does not.
    /// </summary>
    [GeneratedRegex(@"^(no-?reply|do-?not-?reply|donotreply|mailer-daemon|postmaster|bounces?|notifications?)([+._-].*)?$",
        RegexOptions.IgnoreCase)]
    private static partial Regex AutomatedLocalPart();

    /// <summary>Merkt Adressen aus Nachrichten, die eben gespeichert oder versendet wurden, und speichert
    /// sie sofort. Fehler werden nur protokolliert.</summary>
    public static async Task RecordAsync(Func<DalroLia.Core.Data.VelrorixDbContext> dbFactory,
        IReadOnlyCollection<ContactObservation> observations, CancellationToken cancellationToken = default)
    {
        // An empty batch takes neither the gate nor a database context.
        if (observations.Count == 0) return;

        // This is the same gate EnsureBuiltAsync holds, so a record cannot slip in between the
        // rebuild's delete and its save.
        await WriteGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using var db = dbFactory();
            await ApplyAsync(db, observations, cancellationToken).ConfigureAwait(false);
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            // Incremented only after SaveChanges succeeds. A failed write leaves Version
            // unchanged.
            Interlocked.Increment(ref _version);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Die Nachricht selbst ist längst gespeichert; ein Fehler im Index wird nur protokolliert.
            DalroLia.Core.Diagnostics.AppLog.Warning("E-Mail",
                $"Kontaktindex konnte nicht aktualisiert werden: {ex.Message}");
        }
        finally { WriteGate.Release(); }
    }

    /// <summary>Baut den Index einmalig aus allen gespeicherten E-Mails auf. Liefert <c>false</c>, wenn
    /// er bereits aufgebaut war.</summary>
    public static async Task<bool> EnsureBuiltAsync(Func<DalroLia.Core.Data.VelrorixDbContext> dbFactory,
        CancellationToken cancellationToken = default)
    {
        await WriteGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using var db = dbFactory();

            // The marker setting alone decides whether to rebuild. Delete it to force a fresh
            // build.
            if (await db.Settings.AnyAsync(s => s.Key == IndexedSettingKey, cancellationToken).ConfigureAwait(false))
                return false;

            // ExecuteDeleteAsync runs at once and bypasses change tracking. Only this transaction
            // ties the delete, the new rows and the marker setting together. If the transaction is
            // disposed without commit, all three roll back.
            await using var tx = await db.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

            // Der Aufbau beginnt immer mit einer leeren Tabelle.
            await db.Contacts.ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);

            // Only messages on the email channel count. The projection loads just the fields
            // Observe needs.
            var all = await db.Messages.AsNoTracking()
                .Where(m => m.Channel == "email")
                .Select(m => new { m.Direction, m.FromDisplay, m.FromAddress, m.ToAddresses, m.CcAddresses, m.BccAddresses, m.SentAt })
                .ToListAsync(cancellationToken).ConfigureAwait(false);

            var observations = all.SelectMany(m => Observe(m.Direction, m.FromDisplay, m.FromAddress, m.ToAddresses, m.CcAddresses,
                m.Direction == DalroLia.Core.Entities.MessageDirection.Out ? m.BccAddresses : null, m.SentAt)).ToList();
            await ApplyAsync(db, observations, cancellationToken).ConfigureAwait(false);

            db.Settings.Add(new DalroLia.Core.Entities.Setting
            {
                Key = IndexedSettingKey,
                ValueEncryptedOrPlain = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                UpdatedAt = DateTimeOffset.UtcNow,
            });
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            await tx.CommitAsync(cancellationToken).ConfigureAwait(false);
            // Incremented only after commit, so readers never see a Version for a half-built
            // index.
            Interlocked.Increment(ref _version);
            DalroLia.Core.Diagnostics.AppLog.Info("E-Mail", $"Kontaktindex aus {all.Count} Nachrichten aufgebaut.");
            return true;
        }
        finally { WriteGate.Release(); }
    }

    /// <summary>Zählt Beobachtungen in die Kontakttabelle ein. Der Aufruf speichert nicht – das tut
    /// der Weg, der die Beobachtungen liefert.</summary>
    public static async Task ApplyAsync(DalroLia.Core.Data.VelrorixDbContext db,
        IEnumerable<ContactObservation> observations, CancellationToken cancellationToken = default)
    {
        // Own addresses include each account's AutoBcc recipients. They go through the same
        // Normalize as the observations, so the Ordinal lookup matches.
        var own = (await db.Accounts.AsNoTracking()
                              .Select(a => new { a.AddressOrId, a.AutoBcc })
                              .ToListAsync(cancellationToken).ConfigureAwait(false))
                          .SelectMany(a => new[] { a.AddressOrId }.Concat(MailAddresses.ParseList(a.AutoBcc).Select(x => x.Address)))
                          .Select(MailAddresses.Normalize)
                          .ToHashSet(StringComparer.Ordinal);

        // Ungültige, eigene und automatisch geführte Adressen gehören nicht in die Empfängerzeile.
        var list = observations.Select(o => o with { Address = MailAddresses.Normalize(o.Address) })
            .Where(o => MailAddresses.IsValidAddress(o.Address) && !own.Contains(o.Address) && !IsAutomated(o.Address))
            .ToList();
        if (list.Count == 0) return;

        var keys = list.Select(o => o.Address).Distinct(StringComparer.Ordinal).ToList();
        var rows = new Dictionary<string, DalroLia.Core.Entities.ContactEntity>(StringComparer.Ordinal);
        // Contacts added earlier in this context but not yet saved are found only in Local, not by
        // a database query. Checking Local first keeps the same address from being inserted twice.
        foreach (var c in db.Contacts.Local.Where(c => keys.Contains(c.Address)))
            rows[c.Address] = c;
        // Was noch nicht verfolgt wird, blockweise aus der Datenbank nachladen.
        foreach (var chunk in keys.Where(k => !rows.ContainsKey(k)).Chunk(400))
            foreach (var c in await db.Contacts.Where(c => chunk.Contains(c.Address)).ToListAsync(cancellationToken).ConfigureAwait(false))
                rows[c.Address] = c;

        // Going oldest first means that, at equal timestamps, the later observation's display name
        // wins.
        foreach (var o in list.OrderBy(o => o.At))
        {
            if (!rows.TryGetValue(o.Address, out var row))
            {
                // LastContactAt starts at the observation's time, so the first Merge passes the
                // ">=" check and takes the name.
                row = new DalroLia.Core.Entities.ContactEntity { Address = o.Address, LastContactAt = o.At };
                db.Contacts.Add(row);
                rows[o.Address] = row;
            }
            Merge(row, o);
        }
    }

    /// <summary>Zählt eine Beobachtung in eine Zeile ein und übernimmt den jüngsten Anzeigenamen.</summary>
    public static void Merge(DalroLia.Core.Entities.ContactEntity row, ContactObservation o)
    {
        switch (o.Role)
        {
            case ContactRole.From:       row.ReceivedCount++; break;
            case ContactRole.SentTo:     row.SentCount++; break;
            // CoRecipient and any other role land in the co-recipient count.
            default:                     row.CoRecipientCount++; break;
        }

        var name = CleanDisplayName(o.DisplayName, o.Address);
        // A name replaces the stored one only if it is at least as recent, or if none is stored
        // yet. An observation without a usable name keeps the old one.
        if (name is not null && (o.At >= row.LastContactAt || row.DisplayName is null))
            row.DisplayName = name;
        if (o.At > row.LastContactAt) row.LastContactAt = o.At;
    }

    // ==================== Auswahl: Ranking ====================

    /// <summary>Gewichtete Häufigkeit (Versand dreifach, Mitempfang 0,3-fach), logarithmisch gedämpft und
    /// mit einer Halbwertszeit von 90 Tagen abgeschwächt.</summary>
    public static double Score(DalroLia.Core.Entities.ContactEntity c, DateTimeOffset now)
    {
        // For example, 2 sent, 1 received and 0 co-recipient give raw 7 and log2(8) = 3. After 90
        // days recency is 0.25 + 0.375 = 0.625, so the score is 1.875. Recency never drops below
        // 0.25.
        var raw = 3 * c.SentCount + c.ReceivedCount + 0.3 * c.CoRecipientCount;
        var logged = Math.Log2(1 + raw);
        var days = Math.Max(0, (now - c.LastContactAt).TotalDays);
        var recency = 0.25 + 0.75 * Math.Pow(0.5, days / 90);
        return logged * recency;
    }

    /// <summary>
    /// Tier 0 means the whole address or name starts with the query. Tier 1 means a word of the
    /// name or a part of the address starts with it. Tier 2 is a substring match, allowed only from
    /// two characters on. Null means no match, and an empty query never matches.
    /// </summary>
    public static int? MatchTier(DalroLia.Core.Entities.ContactEntity c, string query)
    {
        var q = query.Trim();
        if (q.Length == 0) return null;
        var name = c.DisplayName ?? string.Empty;
        if (StartsWith(c.Address, q) || StartsWith(name, q)) return 0;
        if (Words(name).Concat(AddressParts(c.Address)).Any(w => StartsWith(w, q))) return 1;
        if (q.Length >= 2 && (Contains(c.Address, q) || Contains(name, q))) return 2;
        return null;
    }

    /// <summary>Sortiert nach Trefferstufe, dann nach Bewertung, dann nach Name.</summary>
    public static IReadOnlyList<ContactSuggestion> Rank(IEnumerable<DalroLia.Core.Entities.ContactEntity> contacts,
        string query, DateTimeOffset now, IEnumerable<string>? exclude = null, int limit = MaxSuggestions)
    {
        // Excluded entries are reduced to addresses first. Entries that yield no address are
        // dropped rather than matched.
        var skip = (exclude ?? Array.Empty<string>()).Select(MailAddresses.AddressOf).Where(a => a.Length > 0)
                   .ToHashSet(StringComparer.Ordinal);

        return contacts
            .Where(c => !skip.Contains(c.Address))
            .Select(c => (c, Tier: MatchTier(c, query)))
            .Where(x => x.Tier is not null)
            .Select(x => (x.c, Tier: x.Tier!.Value, Score: Score(x.c, now)))
            .OrderBy(x => x.Tier)
            .ThenByDescending(x => x.Score)
            .ThenBy(x => x.c.DisplayName ?? x.c.Address, StringComparer.CurrentCultureIgnoreCase)
            .Take(limit)
            .Select(x => new ContactSuggestion(x.c.Address, x.c.DisplayName, x.Score))
            .ToList();
    }

    private static string? CleanDisplayName(string? name, string address)
    {
        // Quotes are stripped between trims, so " \"Team\" " becomes Team.
        var n = name?.Trim().Trim('"', '\'').Trim();
        // A name that repeats the address or contains an @ is not a real display name and is
        // dropped.
        return string.IsNullOrEmpty(n) || string.Equals(n, address, StringComparison.OrdinalIgnoreCase) || n.Contains('@') ? null : n;
    }

    private static IEnumerable<string> Words(string name) =>
        name.Split([' ', ',', '.', '-', '(', ')', '"', '\''], StringSplitOptions.RemoveEmptyEntries);

    private static IEnumerable<string> AddressParts(string address) =>
        address.Split(['@', '.', '_', '-', '+'], StringSplitOptions.RemoveEmptyEntries);

    private static readonly CompareInfo Compare = CultureInfo.InvariantCulture.CompareInfo;

    private static bool StartsWith(string value, string query) =>
        Compare.IsPrefix(value, query, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace);

    private static bool Contains(string value, string query) =>
        Compare.IndexOf(value, query, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0;
}
