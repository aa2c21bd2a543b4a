/*
 * Keeps reminder cards in a local database, copies their attachment files into a per-user folder,
 * and reconciles both with a remote store. Saving and deleting stamp each card with the injected
 * clock, write it locally, then start a background sync that is not awaited. That sync pulls the
 * server list and pushes cards that are newer locally. It then applies newer server versions,
 * uploads attachment bytes not yet sent, and finally deletes server copies of files the caller
 * dropped. A separate path sends text to the resolved AI provider and parses its JSON answer into
 * a card; the mail scan runs recent incoming messages through that path.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using DalroLia.Core.Ai;
using DalroLia.Core.Data;
using DalroLia.Core.Diagnostics;
using DalroLia.Core.Entities;

namespace DalroLia.Core.Vault;

/// <summary>
/// Merkkarten: von Hand anlegen, per KI aus einer Nachricht aufbauen und über den eigenen
/// Server synchronisieren.
/// </summary>
public sealed class VaultService : IVaultService
{
    /// <summary>
    /// Every operation asks the factory for a fresh context and disposes it with await using, so no
    /// tracked entity outlives a single call.
    /// </summary>
    private readonly Func<VelrorixDbContext> _dbFactory;
    private readonly IVaultRemoteProvider _remote;
    private readonly IAiProviderResolver _ai;
    /// <summary>
    /// Returns Unix milliseconds; sync compares these UpdatedAtMs values between device and server,
    /// and the larger one wins.
    /// </summary>
    private readonly Func<long> _clock;
    /// <summary>
    /// Attachments are stored here as "&lt;id&gt;.bin", so the original file name survives only in
    /// the card's file reference.
    /// </summary>
    private readonly string _filesDir;

    /// <summary>Größte Datei je Karte, 10 MB.</summary>
    public const long MaxFileBytes = 10 * 1024 * 1024;
    /// <summary>
    /// A count of one lets only one SyncCoreAsync run its pull, apply and push at a time;
    /// background syncs started by Save and Delete wait for each other here.
    /// </summary>
    private readonly SemaphoreSlim _syncGate = new(1, 1);

    public VaultService(Func<VelrorixDbContext> dbFactory, IVaultRemoteProvider remote, IAiProviderResolver ai,
        Func<long>? clock = null, string? filesDirectory = null)
    {
        _dbFactory = dbFactory;
        _remote = remote;
        _ai = ai;
        _clock = clock ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        _filesDir = filesDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalroLia", "vault");
    }

    public async Task<IReadOnlyList<VaultCardEntity>> ListAsync(CancellationToken cancellationToken = default)
    {
        await using var db = _dbFactory();
        // Deleted cards stay in the table as tombstones for sync, so they are filtered out here;
        // AsNoTracking hands back detached entities.
        return await db.VaultCards.AsNoTracking()
            .Where(c => !c.Deleted)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task SaveAsync(VaultCardEntity card, IEnumerable<string>? addFiles = null,
        CancellationToken cancellationToken = default)
    {
        // The passed instance itself is normalised, so the caller sees the trimmed title and the
        // normalised category afterwards.
        card.Category = VaultCategory.Normalize(card.Category);
        card.Title = card.Title.Trim();
        // Whitespace-only text becomes null; anything else is capped at 20000 characters.
        card.OriginalText = string.IsNullOrWhiteSpace(card.OriginalText)
            ? null
            : VaultExtractor.Cap(card.OriginalText, 20000);
        // Saving always clears the deleted flag, so saving a deleted card brings it back.
        card.Deleted = false;
        card.UpdatedAtMs = _clock();

        // Anhänge: übernehmen, was noch gültig ist, neue Dateien dazulegen, am Ende höchstens zehn.
        var files = VaultFiles.List(card).ToList();
        // Blank paths and paths that do not exist are dropped silently rather than rejected.
        var added = (addFiles ?? Array.Empty<string>()).Where(path => !string.IsNullOrWhiteSpace(path)
            && File.Exists(path)).ToList();
        // The limit is checked before anything is copied: 8 kept files plus 3 new ones make 11 and
        // throw, leaving the folder untouched.
        if (files.Count + added.Count > 10)
            throw new InvalidOperationException("Eine Karte kann höchstens 10 Dateien enthalten.");
        // Every size is checked before the copy loop, so one oversized file aborts the save before
        // any file is copied.
        foreach (var source in added)
        {
            if (new FileInfo(source).Length > MaxFileBytes)
                throw new InvalidOperationException($"„{Path.GetFileName(source)}“ ist größer als {MaxFileBytes / 1048576} MB.");
        }
        foreach (var source in added)
        {
            Directory.CreateDirectory(_filesDir);
            // The fresh Guid is both the local file name and the reference id; Synced false makes
            // the next sync upload the bytes.
            var id = Guid.NewGuid();
            File.Copy(source, LocalFile(id), overwrite: true);
            var original = Path.GetFileName(source);
            files.Add(new VaultFileRef(id, original, MimeFor(original), new FileInfo(source).Length, false));
        }

        await using var db = _dbFactory();
        // The row is loaded tracked; if it exists, the passed card's values are copied onto it
        // instead of attaching the passed instance.
        var existing = await db.VaultCards.FirstOrDefaultAsync(c => c.Id == card.Id, cancellationToken).ConfigureAwait(false);
        // Anhänge, die nicht mehr an der Karte hängen, löst der Abgleich auch dann noch auf,
        // wenn die Datei hier gleich von der Platte verschwindet.
        var removed = existing is null
            ? new List<VaultFileRef>()
            : VaultFiles.List(existing).Where(old => files.All(f => f.Id != old.Id)).ToList();
        // The merged list is written onto the passed card before Copy carries it, with every other
        // field, to the tracked row.
        VaultFiles.Set(card, files);

        if (existing is null)
            db.VaultCards.Add(card);
        else
            Copy(card, existing);
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        // Local files of dropped attachments are removed only after the commit succeeded, so a
        // failing save leaves them on disk.
        foreach (var file in removed)
            DeleteLocalFile(file.Id);
        // The task is discarded: Save returns before sync finishes, and the dropped ids go along
        // so that sync asks the server to delete those files.
        _ = SyncQuietlyAsync(removed.Select(r => r.Id).ToList());
    }

    public async Task<string?> GetFilePathAsync(Guid cardId, Guid fileId, CancellationToken cancellationToken = default)
    {
        await using var db = _dbFactory();
        var card = await db.VaultCards.AsNoTracking()
            .FirstOrDefaultAsync(c => c.Id == cardId && !c.Deleted, cancellationToken).ConfigureAwait(false);
        // Returns null for an unknown or deleted card and for a file id the card does not list, so
        // only attachments of a live card are served.
        if (card is null || VaultFiles.List(card).All(f => f.Id != fileId)) return null;

        var path = LocalFile(fileId);
        if (File.Exists(path)) return path;

        // Die Datei fehlt hier, auf diesem Gerät wurde der Anhang nie angesehen: holen.
        var remote = await _remote.GetAsync(cancellationToken).ConfigureAwait(false);
        // Null when no remote is configured or the download gave nothing; then nothing is written
        // to disk.
        var bytes = remote is null ? null : await remote.DownloadFileAsync(fileId, cancellationToken).ConfigureAwait(false);
        if (bytes is null) return null;
        Directory.CreateDirectory(_filesDir);
        await File.WriteAllBytesAsync(path, bytes, cancellationToken).ConfigureAwait(false);
        return path;
    }

    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens.
    /// </summary>
    private string LocalFile(Guid id) => Path.Combine(_filesDir, id.ToString("N") + ".bin");

    private void DeleteLocalFile(Guid id)
    {
        // An IOException is ignored, so a file that is locked or already gone does not stop the
        // caller; other exception types still propagate.
        try
        {
            File.Delete(LocalFile(id));
        }
        catch (IOException)
        {
        }
    }

    /// <summary>
    /// The extension is lowercased, so ".PDF" maps like ".pdf"; names without a known extension get
    /// the generic binary type.
    /// </summary>
    private static string MimeFor(string name) => (Path.GetExtension(name) ?? string.Empty).ToLowerInvariant() switch
    {
        ".pdf" => "application/pdf",
        ".txt" => "text/plain",
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        _ => "application/octet-stream",
    };

    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await using var db = _dbFactory();
        var card = await db.VaultCards.FirstOrDefaultAsync(c => c.Id == id, cancellationToken).ConfigureAwait(false);
        // An unknown id is a no-op and starts no sync.
        if (card is null) return;
        // A soft delete: the row stays as a tombstone with a new timestamp so sync pushes the
        // deletion, while its text and attachment list are cleared.
        card.Deleted = true;
        card.OriginalText = null;
        var attachments = VaultFiles.List(card);
        foreach (var file in attachments)
            DeleteLocalFile(file.Id);
        VaultFiles.Set(card, Array.Empty<VaultFileRef>());
        card.UpdatedAtMs = _clock();
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        // Sync starts here without removed file ids, so this path asks the server to delete no
        // attachment file.
        _ = SyncQuietlyAsync();
    }

    /// <summary>
    /// The public entry point passes no removed files.
    /// </summary>
    public Task<VaultSyncResult?> SyncAsync(CancellationToken cancellationToken = default) =>
        SyncCoreAsync(Array.Empty<Guid>(), cancellationToken);

    /// <summary>
    /// <paramref name="removedFiles"/> kennt nur der Aufrufer, der die Datei gerade aufgelöst hat:
    /// der Abgleich holt beim Server die ganze Liste und könnte die Datei sonst gar nicht
    /// unterscheiden von einer, die ein anderes Gerät noch geschickt hat.
    /// </summary>
    private async Task<VaultSyncResult?> SyncCoreAsync(IReadOnlyList<Guid> removedFiles, CancellationToken cancellationToken)
    {
        var remote = await _remote.GetAsync(cancellationToken).ConfigureAwait(false);
        // Returns null before touching the gate when no remote is available.
        if (remote is null) return null;

        // If cancellation fires while waiting, WaitAsync throws before the try block, so the
        // finally block does not release a slot it never took.
        await _syncGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // ToDictionary throws on duplicate ids from the server; the catch below turns that
            // into a logged null result.
            var theirs = (await remote.PullAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(i => i.Id);

            await using var db = _dbFactory();
            // All local cards are loaded tracked, tombstones included, so deletions are pushed and
            // pulled like any other change.
            var mine = await db.VaultCards.ToDictionaryAsync(c => c.Id, cancellationToken).ConfigureAwait(false);

            var push = new List<VaultRemoteItem>();
            var pulled = 0;
            foreach (var (id, card) in mine)
            {
                // Pushed when the server lacks the card or the local copy is newer: local 2000
                // against server 1500 is pushed, while equal stamps are neither pushed nor pulled.
                if (!theirs.TryGetValue(id, out var server) || card.UpdatedAtMs > server.UpdatedAtMs)
                    push.Add(ToRemote(card));
            }
            foreach (var (id, server) in theirs)
            {
                if (mine.TryGetValue(id, out var card))
                {
                    // Counted only when the server is strictly newer and the payload applied.
                    if (server.UpdatedAtMs > card.UpdatedAtMs && TryApply(server, card)) pulled++;
                }
                else
                {
                    // A card new to this device is added only if its payload applied.
                    var created = new VaultCardEntity { Id = id };
                    if (TryApply(server, created))
                    {
                        db.VaultCards.Add(created);
                        pulled++;
                    }
                }
            }
            // Pulled changes are stored before pushing; the push list was built from the state
            // before the pulls.
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

            if (push.Count > 0) await remote.PushAsync(push, cancellationToken).ConfigureAwait(false);

            // Dateien: die auf diesem Gerät neuen Anhänge dorthin schicken, die woanders ergänzten herholen.
            var withFiles = await db.VaultCards.Where(c => !c.Deleted && (c.FilesJson != null || c.FileName != null)).ToListAsync(cancellationToken).ConfigureAwait(false);
            foreach (var card in withFiles)
            {
                var files = VaultFiles.List(card).ToList();
                var uploaded = false;
                for (var i = 0; i < files.Count; i++)
                {
                    var file = files[i];
                    var path = LocalFile(file.Id);
                    // Skipped when already uploaded or when the bytes are not on this device, such
                    // as a reference pulled from elsewhere and never opened here.
                    if (file.Synced || !File.Exists(path)) continue;
                    var bytes = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
                    await remote.UploadFileAsync(card.Id, file.Id, file.Name, file.Mime, bytes, cancellationToken).ConfigureAwait(false);
                    // The with-expression makes a copy with Synced set; the list is written back
                    // to the card only when something was uploaded.
                    files[i] = file with { Synced = true };
                    uploaded = true;
                }
                if (uploaded) VaultFiles.Set(card, files);
            }
            // If an upload throws, this save is not reached, so files uploaded earlier in the same
            // run stay unmarked and are sent again next time.
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            // Zuletzt löschen: so kann Abgleich eines anderen Geräts die Datei nicht
            // mehr neu hochladen, während sie hier noch auf der Platte liegt.
            foreach (var fileId in removedFiles)
                await remote.DeleteFileAsync(fileId, cancellationToken).ConfigureAwait(false);

            // Pulled counts applied server items; the second number counts cards pushed.
            return new VaultSyncResult(pulled, push.Count);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any failure except cancellation is logged and reported as null; cancellation
            // propagates to the caller.
            AppLog.Warning("Selleno", "Mappe: Abgleich fehlgeschlagen: " + ex.Message);
            return null;
        }
        finally
        {
            // Released on every path after the wait succeeded, so a failed sync does not block the
            // next one.
            _syncGate.Release();
        }
    }

    public async Task<VaultCardEntity?> ExtractAsync(string text, CancellationToken cancellationToken = default)
    {
        // Only 12000 characters go into the prompt, while the stored original keeps up to 20000.
        var source = VaultExtractor.Cap(text, 12000);
        if (source.Length == 0) return null;
        var provider = await _ai.ResolveAsync(cancellationToken).ConfigureAwait(false);
        // A demo provider returns null without a request.
        if (provider.Kind == AiProviderKind.Demo) return null;

        try
        {
            // The instruction asks for a single JSON object with fixed field names;
            // VaultExtractor.Parse maps SuggestedText onto a card or returns null.
            var result = await provider.SuggestAsync(new AiSuggestRequest
            {
                Channel = "email",
                Subject = "Mappe",
                IncomingText = source,
                UserInstruction =
                    "Lies den folgenden Text (eine E-Mail oder ein Dokument, auch auf Englisch) " +
                    "und ziehe die wichtigen Angaben für eine Merkkarte heraus. Antworte ausschließlich " +
                    "mit einem JSON-Objekt, ohne weiteren Text, mit diesen Feldern (Texte auf Deutsch, " +
                    "Namen und Nummern unverändert): " +
                    "\"category\" (eines von: flight für Flug oder Bahn, event für Konzert, Theater, Kino " +
                    "oder Veranstaltung, car für Mietwagen, hotel für Unterkunft, school für Schularbeitsstoff " +
                    "oder Schulunterlagen, other für alles andere), " +
                    "\"title\" (kurz: Art und Ziel oder Veranstaltung, zum Beispiel \"Mietwagen Phuket\" " +
                    "oder \"Flug Wien – Rom\", ohne Web-Adresse), " +
                    "\"provider\" (Firma, Airline, Veranstalter oder Vermieter: aus Briefkopf, Signatur, " +
                    "Absender oder Text, sonst leer), " +
                    "\"when\" (Beginn als JJJJ-MM-TTTHH:MM, nur Datum JJJJ-MM-TT wenn die Uhrzeit fehlt, sonst leer), " +
                    "\"end\" (Ende, Rückgabe, Rückflug oder Check-out im selben Format, sonst leer), " +
                    "\"place\" (Ort, Adresse oder Strecke), " +
                    "\"reference\" (nur echte Buchungs-, Reservierungs- oder Ticketnummern, mehrere durch " +
                    "Komma; niemals Web-Adressen, Telefonnummern oder Preise), " +
                    "\"people\" (Namen der Personen), " +
                    "\"price\" (Gesamtpreis mit Währung), " +
                    "\"payment\" (\"bezahlt\" wenn schon bezahlt, \"offen\" wenn noch zu zahlen, sonst leer), " +
                    "\"contact\" (Telefonnummer oder E-Mail des Anbieters), " +
                    "\"details\" (Liste kurzer Angaben der Form \"Bezeichnung: Wert\", zum Beispiel " +
                    "Rückflug, Flugnummer, Fahrzeug, Sitzplatz, Abholort, Stoffgebiet), " +
                    "\"notes\" (kurze Hinweise: Kaution, Stornobedingungen, was mitzubringen ist). " +
                    "Erfinde nichts. Was nicht im Text steht, bleibt leer.",
            }, cancellationToken).ConfigureAwait(false);
            if (result.IsDemo) return null;
            var card = VaultExtractor.Parse(result.SuggestedText);
            // The original text is taken from the uncapped input, not from the shorter prompt
            // text.
            if (card is not null) card.OriginalText = VaultExtractor.Cap(text, 20000);
            return card;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Failures are logged and give null; cancellation propagates.
            AppLog.Warning("E-Mail", "Mappe: Auslesen fehlgeschlagen: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Liest die jüngsten Nachrichten durch, die nach einer Buchung aussehen, und schlägt daraus
    /// Karten vor, die in der Zukunft liegen und noch nicht in der Mappe stehen.
    /// </summary>
    public async Task<IReadOnlyList<VaultCardEntity>> ScanMailsAsync(DateTime today, int maxMails,
        IProgress<(int Done, int Total)>? progress = null, CancellationToken cancellationToken = default)
    {
        List<MessageEntity> mails;
        await using (var db = _dbFactory())
        {
            // Neueste zuerst, und begrenzt auf die letzten 1500.
            var order = (await db.Messages.AsNoTracking()
                .Where(m => m.Direction == MessageDirection.In && m.BodyLoaded)
                .Select(m => new { m.Id, m.SentAt })
                .ToListAsync(cancellationToken).ConfigureAwait(false))
                .OrderByDescending(m => m.SentAt).Take(1500).Select(m => m.Id).ToList();
            // The chunked queries below return rows in no fixed order, so each id's rank is kept
            // to restore newest-first afterwards.
            var byId = new Dictionary<Guid, int>();
            for (var i = 0; i < order.Count; i++) byId[order[i]] = i;
            mails = new List<MessageEntity>();
            // Loading full rows in batches of 500 ids keeps each Contains query bounded while only
            // the 1500 newest are fetched.
            foreach (var chunk in order.Chunk(500))
            {
                mails.AddRange(await db.Messages.AsNoTracking()
                    .Where(m => chunk.Contains(m.Id))
                    .ToListAsync(cancellationToken).ConfigureAwait(false));
            }
            mails = mails.OrderBy(m => byId[m.Id]).ToList();
        }

        // One candidate per thread, the first after sorting and thus the newest; Math.Max means a
        // maxMails of 0 or less still scans one mail.
        var candidates = mails
            .Where(m => VaultMailFilter.LooksLikeBooking(m.Subject, m.BodyText))
            .GroupBy(m => m.ThreadId)
            .Select(g => g.First())
            .Take(Math.Max(1, maxMails))
            .ToList();

        // Cards already in the vault, used to drop suggestions that duplicate them.
        var existing = await ListAsync(cancellationToken).ConfigureAwait(false);
        var results = new List<VaultCardEntity>();
        for (var i = 0; i < candidates.Count; i++)
        {
            // Checked between mails, so a cancel stops the scan before the next AI call.
            cancellationToken.ThrowIfCancellationRequested();
            // Done counts mails finished before this one; the final report after the loop sets
            // Done equal to Total.
            progress?.Report((i, candidates.Count));
            var mail = candidates[i];
            var card = await ExtractAsync(mail.Subject + Environment.NewLine + Environment.NewLine + mail.BodyText, cancellationToken).ConfigureAwait(false);
            if (card is null) continue;
            var when = VaultExtractor.WhenAsDate(card.WhenText);
            // Cards without a readable date, or dated today or earlier, are dropped: a card for
            // today is skipped, one for tomorrow is kept.
            if (when is null || when.Value.Date <= today.Date) continue;
            // A card matching one already suggested in this scan, or one already stored, is not
            // suggested again.
            if (results.Any(c => VaultMailFilter.SameCard(c, card))) continue;
            if (existing.Any(c => VaultMailFilter.SameCard(c, card))) continue;
            results.Add(card);
        }
        progress?.Report((candidates.Count, candidates.Count));
        // Sorted by parsed date; every remaining card has one, since undated cards were dropped
        // above.
        return results.OrderBy(c => VaultExtractor.WhenAsDate(c.WhenText)).ToList();
    }

    /// <summary>
    /// Runs the sync for callers that discard the task: no token, and every exception, cancellation
    /// included, is logged so the task never faults.
    /// </summary>
    private async Task SyncQuietlyAsync(IReadOnlyList<Guid>? removedFiles = null)
    {
        try
        {
            await SyncCoreAsync(removedFiles ?? Array.Empty<Guid>(), CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            AppLog.Warning("Selleno", "Mappe: Abgleich fehlgeschlagen: " + ex.Message);
        }
    }

    /// <summary>
    /// Carries every field, including the deleted flag, timestamp and single-file fields, onto the
    /// tracked row; the id is not copied.
    /// </summary>
    private static void Copy(VaultCardEntity from, VaultCardEntity to)
    {
        to.Category = from.Category;
        to.Title = from.Title;
        to.Provider = from.Provider;
        to.WhenText = from.WhenText;
        to.EndText = from.EndText;
        to.Place = from.Place;
        to.Reference = from.Reference;
        to.People = from.People;
        to.Price = from.Price;
        to.PaymentStatus = from.PaymentStatus;
        to.Contact = from.Contact;
        to.Notes = from.Notes;
        to.Details = from.Details;
        to.OriginalText = from.OriginalText;
        to.Deleted = from.Deleted;
        to.UpdatedAtMs = from.UpdatedAtMs;
        to.FilesJson = from.FilesJson;
        to.FileName = from.FileName;
        to.FileMime = from.FileMime;
        to.FileSize = from.FileSize;
        to.FileSynced = from.FileSynced;
    }

    /// <summary>
    /// Baut den Eintrag für den Server; gelöschte Karten gehen ohne Nutzdaten hinaus.
    /// </summary>
    public static VaultRemoteItem ToRemote(VaultCardEntity card)
    {
        // Deleted cards go out with null data; live cards send their file list without the Synced
        // flag and leave the single-file payload fields at their defaults.
        var data = card.Deleted
            ? null
            : JsonSerializer.Serialize(new Payload(
                card.Category, card.Title, card.WhenText, card.Place, card.Reference, card.People,
                card.Price, card.Details, card.OriginalText,
                card.Provider,
                card.EndText,
                card.PaymentStatus,
                card.Contact,
                card.Notes,
                Files: VaultFiles.List(card).Select(f => new PayloadFile(f.Id, f.Name, f.Mime, f.Size)).ToList()));
        return new VaultRemoteItem(card.Id, card.UpdatedAtMs, card.Deleted, data);
    }

    private static bool TryApply(VaultRemoteItem server, VaultCardEntity target)
    {
        // Timestamp and deleted flag are set before the payload is read; a deleted item keeps its
        // other fields and gets a placeholder title only if it had none.
        target.UpdatedAtMs = server.UpdatedAtMs;
        target.Deleted = server.Deleted;
        if (server.Deleted)
        {
            target.Title = string.IsNullOrEmpty(target.Title) ? "(gelöscht)" : target.Title;
            return true;
        }
        try
        {
            // Null data becomes an empty string, which the serializer rejects with a
            // JsonException, so the method returns false.
            var payload = JsonSerializer.Deserialize<Payload>(server.Data ?? string.Empty);
            // A payload without a title is refused rather than creating an untitled card.
            if (payload is null || string.IsNullOrWhiteSpace(payload.Title)) return false;
            target.Category = VaultCategory.Normalize(payload.Category);
            target.Title = payload.Title;
            target.WhenText = payload.When;
            target.Place = payload.Place;
            target.Reference = payload.Reference;
            target.People = payload.People;
            target.Price = payload.Price;
            target.Details = payload.Details;
            target.OriginalText = payload.Original;
            target.Provider = payload.Provider;
            target.EndText = payload.End;
            target.PaymentStatus = payload.Payment;
            target.Contact = payload.Contact;
            target.Notes = payload.Notes;
            // The file list wins; otherwise a single-file payload becomes one reference whose id
            // is the card id; references from the server are marked Synced so this device does not
            // upload them again.
            if (payload.Files is not null)
                VaultFiles.Set(target, payload.Files.Select(f => new VaultFileRef(f.Id, f.Name ?? "Datei", f.Mime ?? "application/octet-stream", f.Size, true)));
            else if (!string.IsNullOrEmpty(payload.FileName))
                VaultFiles.Set(target, new[] { new VaultFileRef(target.Id, payload.FileName, payload.FileMime ?? "application/octet-stream", payload.FileSize, true) });
            else VaultFiles.Set(target, Array.Empty<VaultFileRef>());
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>Die Nutzdaten, die wir herausgeben und annehmen.</summary>
    private sealed record Payload(string? Category, string? Title, string? When, string? Place, string? Reference,
        string? People, string? Price, string? Details, string? Original, string? Provider = null,
        string? End = null, string? Payment = null, string? Contact = null, string? Notes = null,
        string? FileName = null, string? FileMime = null, long FileSize = 0,
        List<PayloadFile>? Files = null);

    /// <summary>Der Verweis auf einen Anhang, wie er in der Nutzdatenhülle steht.</summary>
    private sealed record PayloadFile(Guid Id, string? Name, string? Mime, long Size);
}
