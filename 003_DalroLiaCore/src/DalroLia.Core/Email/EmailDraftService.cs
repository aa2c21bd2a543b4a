/*
 * Stores message drafts in a local database and mirrors each one into a server drafts folder
 * through an optional transport. SaveAsync and DeleteAsync serialize work per draft id through a
 * semaphore and open a fresh context per call, always committing the local row before contacting
 * the server. Saving copies attachments into a per-draft folder and stores their list as JSON.
 * SyncServerCopyAsync then compares a SHA-256 content hash to decide on a new upload, records the
 * new server UID, and keeps superseded UIDs in StaleServerUids until their deletion succeeds.
 * GetAsync reads without the lock and omits attachments whose files are gone.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using DalroLia.Core.Data;
using DalroLia.Core.Diagnostics;
using DalroLia.Core.Entities;

namespace DalroLia.Core.Email;

/// <summary>
/// Persistenz der Nachrichten-Entwürfe: die lokale Datenbank bleibt die Quelle der Wahrheit
/// (funktioniert offline), eine best-effort synchronisierte Kopie steht zusätzlich im
/// Server-Ordner „Entwürfe“. Anhänge werden kopiert, damit sie den Neustart überleben.
/// </summary>
public sealed class EmailDraftService : IEmailDraftService
{
    private readonly Func<VelrorixDbContext> _dbFactory;
    private readonly IEmailCredentialStore _credentials;
    /// <summary>
    /// When null, drafts stay purely local: SyncServerCopyAsync reports LocalOnly and DeleteAsync
    /// skips server deletion.
    /// </summary>
    private readonly IEmailDraftTransport? _transport;
    private readonly string _attachmentRoot;

    /// <summary>Ein Lock je Entwurf: Speichern und Löschen dürfen einander nicht überholen.</summary>
    private readonly ConcurrentDictionary<Guid, SemaphoreSlim> _locks = new();

    public EmailDraftService(
        Func<VelrorixDbContext> dbFactory,
        IEmailCredentialStore credentials,
        IEmailDraftTransport? transport,
        string? attachmentRoot = null)
    {
        _dbFactory = dbFactory;
        _credentials = credentials;
        _transport = transport;
        // Without an explicit root, copies go to a "drafts" folder under the application data
        // root.
        _attachmentRoot = attachmentRoot ?? Path.Combine(AppDataPaths.GetRoot(), "drafts");
    }

    /// <summary>
    /// GetOrAdd may run the factory twice under a race, but only one semaphore is stored and handed
    /// to every caller for that id.
    /// </summary>
    private SemaphoreSlim Lock(Guid draftId) => _locks.GetOrAdd(draftId, _ => new SemaphoreSlim(1, 1));

    /// <summary>
    /// The "N" format yields 32 hex digits without hyphens, giving each draft its own subfolder.
    /// </summary>
    public string AttachmentFolder(Guid draftId) => Path.Combine(_attachmentRoot, draftId.ToString("N"));

    public async Task<DraftSaveResult> SaveAsync(DraftData draft, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(draft);
        // A draft without an id becomes a new row with a fresh Guid; a draft carrying an id whose
        // row is missing is treated as deleted below.
        var id = draft.Id ?? Guid.NewGuid();
        var gate = Lock(id);
        // If cancellation hits while waiting, WaitAsync throws before the try block, so no Release
        // happens for a gate that was never acquired.
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using var db = _dbFactory();
            var row = await db.Drafts.FirstOrDefaultAsync(d => d.Id == id, cancellationToken).ConfigureAwait(false);
            // Entwurf wurde inzwischen gelöscht: nicht wieder anlegen.
            if (row == null && draft.Id.HasValue)
                return new DraftSaveResult { DraftId = null, Server = DraftServerState.LocalOnly };

            if (row == null)
            {
                // CreatedAt is set only on insert; later saves touch just UpdatedAt.
                row = new DraftEntity { Id = id, AccountId = draft.AccountId, CreatedAt = DateTimeOffset.UtcNow };
                db.Drafts.Add(row);
            }
            ApplyFields(row, draft);
            // The previous JSON is passed in so existing copies can be reused and dropped
            // attachments cleaned up; the new list must be stored before the hash is computed
            // during sync.
            row.AttachmentsJson = JsonSerializer.Serialize(StoreAttachments(id, row.AttachmentsJson, draft.Attachments));
            row.UpdatedAt = DateTimeOffset.UtcNow;
            // The local version is committed before any server call, so a server failure cannot
            // lose the user's edits.
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

            // The sync still runs under the gate, so a concurrent DeleteAsync waits and then sees
            // the ServerUid this upload recorded.
            return await SyncServerCopyAsync(db, row, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Hält die Server-Kopie im Ordner „Entwürfe“ auf dem Stand des (gerade gesicherten)
    /// Datensatzes. Fehler beim Server werden zu einem <see cref="DraftSaveResult"/>-Hinweis, nicht zur
    /// Exception: die lokale Fassung ist gesichert, der Benutzer kann danach weiterarbeiten.
    /// </summary>
    private async Task<DraftSaveResult> SyncServerCopyAsync(VelrorixDbContext db, DraftEntity row, CancellationToken cancellationToken)
    {
        var account = await db.Accounts.AsNoTracking().FirstOrDefaultAsync(a => a.Id == row.AccountId, cancellationToken).ConfigureAwait(false);
        var creds = await _credentials.TryGetAsync(row.AccountId, cancellationToken).ConfigureAwait(false);
        // Any missing piece (transport, account, credentials, or demo credentials) keeps the draft
        // local, but DraftId is still returned.
        if (_transport == null || account == null || creds == null || UsesDemoData(creds))
            return new DraftSaveResult { DraftId = row.Id, Server = DraftServerState.LocalOnly };

        var source = AppLog.Sources.EmailAccount(account.AddressOrId);
        var stale = ParseUids(row.StaleServerUids);
        var hash = ContentHash(row);
        // Example: the first save has ServerUid null and uploads; a second save with identical
        // fields gives the same hash and, with no stale UIDs, returns Unchanged without contacting
        // the server.
        var needsUpload = row.ServerUid == null || !string.Equals(hash, row.ServerContentHash, StringComparison.Ordinal);
        if (!needsUpload && stale.Count == 0)
            return new DraftSaveResult { DraftId = row.Id, Server = DraftServerState.Unchanged };

        if (needsUpload)
        {
            string? newUid;
            try
            {
                // If this throws, ServerUid and ServerContentHash keep their old values, so the
                // next save sees the mismatch and tries the upload again.
                newUid = await _transport.AppendDraftAsync(creds, account.AddressOrId, account.DisplayName, ToRequest(row), cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                AppLog.Warning(source, "Entwurf konnte nicht im Server-Ordner „Entwürfe“ gespeichert werden: " + ex.Message);
                return new DraftSaveResult { DraftId = row.Id, Server = DraftServerState.Failed, Warning = ex.Message };
            }
            // The previous server copy is now superseded and joins the UIDs to delete.
            if (row.ServerUid != null) stale.Add(row.ServerUid);
            if (newUid == null)
                AppLog.Warning(source, "Server hat keine UID für den Entwurf gemeldet — ältere Kopie bleibt evtl. zusätzlich liegen.");
            // A null UID leaves ServerUid null, so needsUpload is true again on the next save even
            // if the hash matches.
            row.ServerUid = newUid;
            row.ServerContentHash = hash;
            row.StaleServerUids = FormatUids(stale);
            // Neue UID sichern, bevor die alten Kopien gelöscht werden.
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }

        string? warning = null;
        if (stale.Count > 0)
        {
            try
            {
                // The list also holds leftovers from earlier failed deletions, so every save
                // retries them.
                await _transport.DeleteDraftsAsync(creds, stale, cancellationToken).ConfigureAwait(false);
                stale.Clear();
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                warning = ex.Message;
                AppLog.Warning(source, "Alte Entwurfsversion konnte nicht gelöscht werden (nächster Versuch beim Speichern): " + ex.Message);
            }
            row.StaleServerUids = FormatUids(stale);
            // The remaining list is persisted either way: empty (stored as null) after success,
            // unchanged after failure.
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }

        // A save that only cleaned up stale copies reports Unchanged, possibly with a deletion
        // warning.
        return new DraftSaveResult
        {
            DraftId = row.Id,
            Server = needsUpload ? DraftServerState.Synced : DraftServerState.Unchanged,
            Warning = warning
        };
    }

    public async Task<DraftData?> GetAsync(Guid draftId, CancellationToken cancellationToken = default)
    {
        await using var db = _dbFactory();
        var row = await db.Drafts.AsNoTracking().FirstOrDefaultAsync(d => d.Id == draftId, cancellationToken).ConfigureAwait(false);
        // Attachments whose copy has vanished are left out of the result but stay in the stored
        // JSON until the next save rewrites it.
        return row == null ? null : new DraftData
        {
            Id = row.Id,
            AccountId = row.AccountId,
            To = row.ToAddresses,
            Cc = row.CcAddresses,
            Bcc = row.BccAddresses,
            Subject = row.Subject,
            BodyText = row.BodyText,
            BodyHtml = row.BodyHtml,
            ReplyToThreadId = row.ReplyToThreadId,
            ForwardOfMessageId = row.ForwardOfMessageId,
            ForwardThreadId = row.ForwardThreadId,
            Attachments = ReadAttachments(row.AttachmentsJson)
                .Where(a => File.Exists(a.LocalPath))
                .Select(ToComposeAttachment)
                .ToList(),
            UpdatedAt = row.UpdatedAt
        };
    }

    public async Task DeleteAsync(Guid draftId, CancellationToken cancellationToken = default)
    {
        // Sharing the gate with SaveAsync means a save that is waiting for this id afterwards
        // finds no row and returns a null DraftId instead of recreating the draft.
        var gate = Lock(draftId);
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using var db = _dbFactory();
            var row = await db.Drafts.FirstOrDefaultAsync(d => d.Id == draftId, cancellationToken).ConfigureAwait(false);
            if (row == null) return;
            // Alle bekannten Server-Kopien einsammeln, bevor die Zeile verschwindet.
            var serverUids = ParseUids(row.StaleServerUids);
            if (row.ServerUid != null) serverUids.Add(row.ServerUid);

            // The row is removed and committed first; the attachment folder and server copies are
            // cleaned up only after that.
            db.Drafts.Remove(row);
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            TryDeleteFolder(AttachmentFolder(draftId));

            if (serverUids.Count > 0 && _transport != null)
            {
                // The removed entity object is still in memory, so its AccountId stays readable
                // here.
                var creds = await _credentials.TryGetAsync(row.AccountId, cancellationToken).ConfigureAwait(false);
                if (creds != null && !UsesDemoData(creds))
                {
                    // A server failure is logged and not rethrown; the local deletion stands
                    // regardless.
                    try { await _transport.DeleteDraftsAsync(creds, serverUids, cancellationToken).ConfigureAwait(false); }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        AppLog.Warning("E-Mail", "Entwurf auf dem Server konnte nicht gelöscht werden: " + ex.Message);
                    }
                }
            }
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Normalization feeds the content hash: To and Subject are trimmed with null turned into
    /// empty, while blank Cc, Bcc and BodyHtml become null. For example, Cc "  " and Cc null store
    /// the same value and do not trigger a new upload. BodyText is kept untrimmed.
    /// </summary>
    private static void ApplyFields(DraftEntity row, DraftData draft)
    {
        row.AccountId = draft.AccountId;
        row.ToAddresses = draft.To?.Trim() ?? string.Empty;
        row.CcAddresses = string.IsNullOrWhiteSpace(draft.Cc) ? null : draft.Cc.Trim();
        row.BccAddresses = string.IsNullOrWhiteSpace(draft.Bcc) ? null : draft.Bcc.Trim();
        row.Subject = draft.Subject?.Trim() ?? string.Empty;
        row.BodyText = draft.BodyText ?? string.Empty;
        row.BodyHtml = string.IsNullOrWhiteSpace(draft.BodyHtml) ? null : draft.BodyHtml;
        row.ReplyToThreadId = draft.ReplyToThreadId;
        row.ForwardOfMessageId = draft.ForwardOfMessageId;
        row.ForwardThreadId = draft.ForwardThreadId;
    }

    /// <summary>
    /// Übernimmt die übergebenen Anhänge. Neue Dateien (außerhalb des Anhang-Ordners) werden
    /// kopiert; bereits kopierte Pfade bleiben unverändert; entfernte Anhänge fliegen samt
    /// Kopie aus dem Ordner.
    /// </summary>
    private List<StoredDraftAttachment> StoreAttachments(Guid draftId, string? existingJson, IReadOnlyList<ComposeAttachment> incoming)
    {
        var folder = AttachmentFolder(draftId);
        var existing = ReadAttachments(existingJson);
        var result = new List<StoredDraftAttachment>();

        foreach (var att in incoming)
        {
            // Attachments without a local path are dropped silently.
            if (string.IsNullOrWhiteSpace(att.LocalPath)) continue;
            var inFolder = IsInside(att.LocalPath, folder);
            // Bereits eine Kopie dieses Anhangs (gleicher Pfad oder gleiche Quelle)?
            var already = existing.FirstOrDefault(e => File.Exists(e.LocalPath) &&
                (string.Equals(e.LocalPath, att.LocalPath, StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(e.SourcePath, att.LocalPath, StringComparison.OrdinalIgnoreCase)));
            // A match counts only if the stored copy still exists. The match is on either the
            // copy's own path or the original source path, ignoring case. Only FileName, Mime and
            // ContentId are refreshed; Size and both paths are kept.
            if (already != null)
            {
                result.Add(already with { FileName = att.FileName, Mime = att.Mime, ContentId = att.ContentId });
                continue;
            }
            // A path already inside the draft folder but unknown to the stored list is adopted as
            // is, with itself as source. A missing file is skipped.
            if (inFolder || !File.Exists(att.LocalPath))
            {
                // Schon an seinem Ordner-Platz (oder nicht mehr vorhanden): übernehmen.
                if (File.Exists(att.LocalPath))
                    result.Add(new StoredDraftAttachment(att.FileName, att.Mime, att.Size, att.LocalPath, att.LocalPath, att.ContentId));
                continue;
            }
            Directory.CreateDirectory(folder);
            // Path.GetFileName strips any directory part from FileName, so the target cannot leave
            // the draft folder.
            var safeName = string.IsNullOrWhiteSpace(att.FileName) ? Path.GetFileName(att.LocalPath) : Path.GetFileName(att.FileName);
            // An eight-hex-digit prefix from a new Guid keeps two attachments with the same name
            // apart, e.g. "3f9a0c1b-report.pdf".
            var target = Path.Combine(folder, $"{Guid.NewGuid():N}"[..8] + "-" + safeName);
            SharedFile.Copy(att.LocalPath, target, overwrite: true);
            // The size is taken from the copy on disk rather than from att.Size.
            result.Add(new StoredDraftAttachment(att.FileName, att.Mime, new FileInfo(target).Length, target, att.LocalPath, att.ContentId));
        }

        // Entfernte Anhänge aus dem Ordner räumen (Originale außerhalb nie anfassen).
        foreach (var gone in existing.Where(e => result.All(r => !string.Equals(r.LocalPath, e.LocalPath, StringComparison.OrdinalIgnoreCase))))
        {
            // Only copies inside the draft folder are deleted; a stored entry pointing elsewhere
            // is left on disk.
            if (IsInside(gone.LocalPath, folder)) TryDeleteFile(gone.LocalPath);
        }
        return result;
    }

    /// <summary>
    /// Builds the upload from the stored row rather than the incoming draft, so attachments point
    /// at the copies in the draft folder.
    /// </summary>
    private static ComposeMessageRequest ToRequest(DraftEntity row) => new()
    {
        AccountId = row.AccountId,
        To = row.ToAddresses,
        Cc = row.CcAddresses,
        Bcc = row.BccAddresses,
        Subject = row.Subject,
        BodyText = row.BodyText,
        BodyHtml = row.BodyHtml,
        ReplyToThreadId = row.ReplyToThreadId,
        Attachments = ReadAttachments(row.AttachmentsJson).Select(ToComposeAttachment).ToList()
    };

    private static ComposeAttachment ToComposeAttachment(StoredDraftAttachment a)
        => new() { FileName = a.FileName, Mime = a.Mime, LocalPath = a.LocalPath, Size = a.Size, ContentId = a.ContentId };

    /// <summary>
    /// Prüfsumme über die Felder des Entwurfs und seiner Anhänge (Name, Größe, Quellpfad,
    /// Content-ID); ändert sie sich, wird die Server-Kopie neu abgelegt.
    /// </summary>
    public static string ContentHash(DraftEntity row)
    {
        // Fields are separated by newlines; a null field appends nothing, so null and empty
        // produce the same text. LocalPath and Mime are not hashed, so changing only these does
        // not trigger an upload.
        var sb = new StringBuilder()
            .Append(row.AccountId).Append('\n')
            .Append(row.ToAddresses).Append('\n')
            .Append(row.CcAddresses).Append('\n')
            .Append(row.BccAddresses).Append('\n')
            .Append(row.Subject).Append('\n')
            .Append(row.BodyText).Append('\n')
            .Append(row.BodyHtml).Append('\n');
        foreach (var a in ReadAttachments(row.AttachmentsJson))
            sb.Append(a.FileName).Append('|').Append(a.Size).Append('|').Append(a.SourcePath).Append('|').Append(a.ContentId).Append('\n');
        // Produces 64 uppercase hex characters, compared ordinally against ServerContentHash.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString())));
    }

    /// <summary>
    /// UIDs are stored space-separated; e.g. "12 7 12" parses to ["12", "7"], since duplicates are
    /// removed.
    /// </summary>
    public static List<string> ParseUids(string? raw)
        => string.IsNullOrWhiteSpace(raw)
            ? new List<string>()
            : raw.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct(StringComparer.Ordinal).ToList();

    /// <summary>
    /// An empty list is stored as null rather than an empty string.
    /// </summary>
    private static string? FormatUids(IReadOnlyCollection<string> uids) => uids.Count == 0 ? null : string.Join(' ', uids);

    /// <summary>
    /// Blank or malformed JSON yields an empty list instead of an exception, so such a row behaves
    /// as having no attachments.
    /// </summary>
    private static List<StoredDraftAttachment> ReadAttachments(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new List<StoredDraftAttachment>();
        try { return JsonSerializer.Deserialize<List<StoredDraftAttachment>>(json) ?? new List<StoredDraftAttachment>(); }
        catch (JsonException) { return new List<StoredDraftAttachment>(); }
    }

    private static bool UsesDemoData(EmailAccountCredentials creds)
        => creds.Kind == EmailCredentialKind.Demo ||
           // OAuth noch ausstehend und kein Microsoft-OAuth: weiterhin Demo-Daten.
           (creds.Kind == EmailCredentialKind.OAuthPending && !EmailAuthPolicy.UsesMicrosoftOAuth(creds));

    /// <summary>
    /// The trailing separator keeps a sibling such as "drafts/abcdef/x" from matching folder
    /// "drafts/abc". Paths that GetFullPath rejects count as outside.
    /// </summary>
    private static bool IsInside(string path, string folder)
    {
        try
        {
            var full = Path.GetFullPath(path);
            var root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>
    /// Failures are ignored; cleanup of copies must never abort a save or delete.
    /// </summary>
    private static void TryDeleteFile(string path) { try { File.Delete(path); } catch { } }
    private static void TryDeleteFolder(string folder) { try { if (Directory.Exists(folder)) Directory.Delete(folder, true); } catch { } }

    /// <summary>Persistierter Anhang eines Entwurfs (traegt manuelle Inline-Bilder mit, wenn vorhanden).</summary>
    private sealed record StoredDraftAttachment(string FileName, string Mime, long Size, string LocalPath, string SourcePath, string? ContentId = null);
}
