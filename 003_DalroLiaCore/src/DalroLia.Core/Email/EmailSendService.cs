/*
 * Sends a composed email through the transport and then stores it as an outgoing message in the
 * local database. SendAsync appends the resolved signature, drops inline images the HTML does not
 * reference, builds the forward block when one is requested and merges the account's auto-Bcc.
 * Nothing is written locally until the transport call returns an external id. After that it picks
 * or creates the thread, copies the regular attachments under the attachment root, embeds inline
 * images into the stored HTML and saves everything in one SaveChanges. Contacts are then recorded
 * through a separate context from the same factory.
 */
using Microsoft.EntityFrameworkCore;
using DalroLia.Core.Data;
using DalroLia.Core.Entities;
using System.Text.Json;

namespace DalroLia.Core.Email;

/// <summary>
/// Versendet Nachrichten über den Transport und legt die gesendete Kopie samt Anhängen
/// im lokalen Speicher ab.
/// </summary>
public sealed class EmailSendService : IEmailSendService
{
	private readonly Func<VelrorixDbContext> _dbFactory;
	private readonly IEmailCredentialStore _credentials;
	private readonly IEmailTransport _transport;
	private readonly IEmailSignatureService? _signatures;
	/// <summary>
	/// Root folder for stored copies of sent attachments; PersistAttachmentAsync adds one subfolder
	/// per account, named by the account id in "N" format.
	/// </summary>
	private readonly string _attachmentRoot;

	public EmailSendService(
		Func<VelrorixDbContext> dbFactory,
		IEmailCredentialStore credentials,
		IEmailTransport transport,
		string? attachmentRoot = null,
		IEmailSignatureService? signatures = null)
	{
		_dbFactory = dbFactory;
		_credentials = credentials;
		_transport = transport;
		_signatures = signatures;
		var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
		// If no local application data folder is reported, the temp folder is used instead.
		if (string.IsNullOrWhiteSpace(appData)) appData = Path.GetTempPath();
		_attachmentRoot = attachmentRoot ?? Path.Combine(appData, "DalroLia", "attachments");
		// The folder is created at construction; CreateDirectory does nothing if it already
		// exists.
		Directory.CreateDirectory(_attachmentRoot);
	}

	public async Task<MessageEntity> SendAsync(ComposeMessageRequest request, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(request);
		// Only To is required; Cc, Bcc, subject and body may all be empty.
		if (string.IsNullOrWhiteSpace(request.To))
			throw new ArgumentException("Empfänger (An) ist erforderlich.", nameof(request));

		await using var db = _dbFactory();
		var account = await db.Accounts.FirstOrDefaultAsync(a => a.Id == request.AccountId, cancellationToken).ConfigureAwait(false)
			?? throw new InvalidOperationException("Konto nicht gefunden.");
		// If the account has no stored credentials, demo-kind credentials are used and the send
		// goes ahead.
		var creds = await _credentials.TryGetAsync(account.Id, cancellationToken).ConfigureAwait(false)
			?? new EmailAccountCredentials { Kind = EmailCredentialKind.Demo };

		// Signatur anhängen: im Rich-Modus ans HTML, daraus entsteht die Reintext-Fassung;
		// sonst direkt an den Reintext.
		var global = _signatures == null ? null : await _signatures.ResolveForAccountAsync(account.Id, cancellationToken).ConfigureAwait(false);
		// Rich mode depends only on BodyHtml being non-blank; in that mode request.BodyText is
		// ignored and the plain text is derived from the HTML.
		var rich = !string.IsNullOrWhiteSpace(request.BodyHtml);
		var htmlWithSignature = rich ? ComposeHtml.AppendSignature(request.BodyHtml!, global) : null;
		var bodyWithSignature = rich
			? ComposeHtml.ToPlainText(htmlWithSignature!)
			: EmailSignatureService.AppendSignature(request.BodyText, ComposeHtml.SignaturePlainText(global));

		// Nur die im HTML referenzierten Inline-Bilder gehen mit; Inline-Bilder ohne Verweis
		// werden nicht versandt.
		var referenced = rich ? InlineImages.ReferencedContentIds(htmlWithSignature!) : Array.Empty<string>();
		// Non-inline attachments are always kept. Inline ones are kept only if their normalized
		// content id matches a reference, ignoring case. In plain mode `referenced` is empty, so
		// every inline attachment is dropped.
		var attachments = request.Attachments
			.Where(a => !a.IsInline || referenced.Contains(InlineImages.NormalizeContentId(a.ContentId), StringComparer.OrdinalIgnoreCase))
			.ToList();

		// The outbound copy leaves the caller's request unchanged; the forward branch below
		// overwrites the bodies on this copy only.
		var outbound = new ComposeMessageRequest
		{
			AccountId = request.AccountId,
			To = request.To,
			Cc = request.Cc,
			Bcc = request.Bcc,
			Subject = request.Subject,
			BodyText = bodyWithSignature,
			BodyHtml = htmlWithSignature,
			ReplyToThreadId = request.ReplyToThreadId,
			ForwardOfMessageId = request.ForwardOfMessageId,
			AutoSubmitted = request.AutoSubmitted,
			Attachments = attachments,
		};

		// Weiterleiten: Original als Block unter dem eigenen Text, im Rich-Modus aus dem
		// HTML des Editors.
		if (request.ForwardOfMessageId is { } fwdId)
		{
			// A missing forward source throws before anything is sent or saved.
			var source = await LoadForwardSourceAsync(db, fwdId, cancellationToken).ConfigureAwait(false)
				?? throw new InvalidOperationException("Weiterzuleitende Nachricht nicht gefunden.");
			// The text part is always built from bodyWithSignature; in rich mode this is the plain
			// text derived from the HTML.
			outbound.BodyText = EmailForward.BuildText(bodyWithSignature, source);
			outbound.BodyHtml = rich
				? EmailForward.BuildHtmlFromEditor(htmlWithSignature!, source)
				: EmailForward.BuildHtml(bodyWithSignature, source);
		}

		// Duplicates are compared ignoring case, and request addresses keep their order ahead of
		// the auto-Bcc. For example, if Split yields a, b from the request and B, c from the
		// account, the result is "a, b, c". The merged value is both sent and stored.
		var effectiveBcc = MergeBcc(outbound.Bcc, account.AutoBcc);

		var externalId = await _transport.SendAsync(
				creds, account.AddressOrId, account.DisplayName, outbound, effectiveBcc, cancellationToken)
			.ConfigureAwait(false);

		// A reply must name a thread of the same account, otherwise this throws; a new mail reuses
		// or creates a subject-keyed thread.
		var thread = await ResolveThreadAsync(db, account, outbound, cancellationToken).ConfigureAwait(false);
		var sentAt = DateTimeOffset.UtcNow;

		// The stored copy keeps the merged Bcc. HasAttachments counts only non-inline files,
		// because inline images end up embedded in BodyHtml.
		var message = new MessageEntity
		{
			ThreadId = thread.Id,
			Channel = "email",
			Direction = MessageDirection.Out,
			ExternalId = externalId,
			Subject = outbound.Subject ?? string.Empty,
			FromDisplay = account.DisplayName,
			FromAddress = account.AddressOrId,
			ToAddresses = outbound.To.Trim(),
			CcAddresses = string.IsNullOrWhiteSpace(outbound.Cc) ? null : outbound.Cc.Trim(),
			BccAddresses = effectiveBcc,
			BodyText = outbound.BodyText,
			BodyHtml = EmbedInlineImagesForLocalCopy(outbound.BodyHtml, outbound.Attachments),
			SentAt = sentAt,
			HasAttachments = outbound.Attachments.Any(a => !a.IsInline),
		};
		// Only non-inline attachments get a stored file; they are copied one after another.
		foreach (var att in outbound.Attachments.Where(a => !a.IsInline))
			message.Attachments.Add(await PersistAttachmentAsync(account.Id, att, cancellationToken).ConfigureAwait(false));

		db.Messages.Add(message);
		// Thread metadata is updated together with the message. The title changes only for a
		// non-blank subject. Participants come from To, Cc and the sender, never from Bcc.
		thread.LastMessageAt = sentAt;
		if (!string.IsNullOrWhiteSpace(request.Subject))
			thread.SubjectOrTitle = ThreadGrouping.NormalizeSubject(request.Subject);
		thread.ParticipantsJson = MergeParticipants(thread.ParticipantsJson, request.To, request.Cc, account.AddressOrId);

		// This single save commits the message, its attachments, a newly added thread and the
		// thread updates.
		await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

		// Adressbuch/Ko-Häufigkeit speist sich aus gesendeten Nachrichten.
		await ContactIndex.RecordAsync(
				_dbFactory,
				ContactIndex.Observe(MessageDirection.Out, null, null, outbound.To, outbound.Cc, outbound.Bcc, sentAt).ToList(),
				cancellationToken)
			.ConfigureAwait(false);

		return message;
	}

	private static async Task<MessageViewModel?> LoadForwardSourceAsync(
		VelrorixDbContext db, Guid messageId, CancellationToken cancellationToken)
	{
		// The row is read without tracking and mapped to the view model that EmailForward builds
		// from.
		var x = await db.Messages.AsNoTracking()
			.FirstOrDefaultAsync(m => m.Id == messageId, cancellationToken).ConfigureAwait(false);
		return x == null ? null : new MessageViewModel
		{
			Id = x.Id,
			Direction = x.Direction,
			FromDisplay = x.FromDisplay,
			FromAddress = x.FromAddress,
			ToAddresses = x.ToAddresses,
			CcAddresses = x.CcAddresses,
			Subject = x.Subject,
			BodyText = x.BodyText,
			BodyHtml = x.BodyHtml,
			SentAt = x.SentAt,
			BodyLoaded = x.BodyLoaded,
		};
	}

	private static async Task<ThreadEntity> ResolveThreadAsync(
		VelrorixDbContext db,
		Account account,
		ComposeMessageRequest request,
		CancellationToken cancellationToken)
	{
		if (request.ReplyToThreadId is { } replyId)
		{
			return await db.Threads.FirstOrDefaultAsync(
					t => t.Id == replyId && t.AccountId == account.Id,
					cancellationToken)
				.ConfigureAwait(false)
				?? throw new InvalidOperationException("Antwort-Thread nicht gefunden.");
		}

		// Neue Mail: gleicher Thread-Schlüssel wie Sync-Kopien (Konto + Betreff).
		var threadKey = ThreadGrouping.BuildLocalThreadKey(account.AddressOrId, null, null, request.Subject);
		// Mails from the same account with the same thread key share a thread, so a new mail with
		// an existing subject lands in that thread.
		var existing = await db.Threads
			.FirstOrDefaultAsync(
				t => t.AccountId == account.Id
					&& t.Channel == "email"
					&& t.ExternalId == threadKey,
				cancellationToken)
			.ConfigureAwait(false);
		if (existing != null) return existing;

		var thread = new ThreadEntity
		{
			AccountId = account.Id,
			Channel = "email",
			ExternalId = threadKey,
			SubjectOrTitle = ThreadGrouping.NormalizeSubject(request.Subject),
			ParticipantsJson = "[]",
		};
		// The new thread is only added to the context; SendAsync's SaveChanges persists it
		// together with the message.
		db.Threads.Add(thread);
		return thread;
	}

	private async Task<Attachment> PersistAttachmentAsync(
		Guid accountId,
		ComposeAttachment att,
		CancellationToken cancellationToken)
	{
		var folder = Path.Combine(_attachmentRoot, accountId.ToString("N"));
		Directory.CreateDirectory(folder);
		// GetFileName strips directory parts, so a name like "sub/a.pdf" becomes "a.pdf" and the
		// copy stays inside the account folder.
		var safeName = Path.GetFileName(att.FileName);
		// The random prefix stops two attachments with the same name from overwriting each other.
		var dest = Path.Combine(folder, $"{Guid.NewGuid():N}-{safeName}");

		if (!string.IsNullOrWhiteSpace(att.LocalPath) && File.Exists(att.LocalPath))
		{
			// Geteilter Lesemodus: die Datei kann noch von einem anderen Programm geöffnet sein.
			await using var fsOut = SharedFile.OpenRead(att.LocalPath);
			await using var target = File.Create(dest);
			await fsOut.CopyToAsync(target, cancellationToken).ConfigureAwait(false);
		}
		else
		{
			// When nothing was copied, a non-blank but missing LocalPath is recorded as it is. A
			// blank one keeps the generated path, although no file was written there.
			dest = string.IsNullOrWhiteSpace(att.LocalPath) ? dest : att.LocalPath;
		}

		// Size is taken from the request, not measured from the copied file; a blank Mime becomes
		// application/octet-stream.
		return new Attachment
		{
			FileName = safeName,
			Mime = string.IsNullOrWhiteSpace(att.Mime) ? "application/octet-stream" : att.Mime,
			Size = att.Size,
			LocalPathOrBlobRef = dest,
		};
	}

	/// <summary>
	/// Returns null rather than an empty string when neither source has an address.
	/// </summary>
	private static string? MergeBcc(string? requestBcc, string? autoBcc)
	{
		var parts = new List<string>();
		void Add(string? value)
		{
			if (string.IsNullOrWhiteSpace(value)) return;
			foreach (var addr in MailAddresses.Split(value))
				if (!parts.Contains(addr, StringComparer.OrdinalIgnoreCase)) parts.Add(addr);
		}
		Add(requestBcc);
		Add(autoBcc);
		return parts.Count == 0 ? null : string.Join(", ", parts);
	}

	private static string MergeParticipants(string? existingJson, string to, string? cc, string from)
	{
		var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		try
		{
			// A null or malformed existing JSON throws inside this try and is ignored, so the set
			// then starts empty.
			foreach (var p in JsonSerializer.Deserialize<List<string>>(existingJson!) ?? [])
				if (!string.IsNullOrWhiteSpace(p)) set.Add(p);
		}
		catch { }

		void Add(string? value)
		{
			if (string.IsNullOrWhiteSpace(value)) return;
			foreach (var addr in MailAddresses.Split(value)) set.Add(addr);
		}

		Add(from);
		Add(to);
		Add(cc);
		// At most 20 participants are kept in the stored JSON array.
		return JsonSerializer.Serialize(set.Take(20).ToList());
	}

	/// <summary>
	/// Ersetzt in der lokalen Kopie die <c>cid:</c>-Verweise auf Inline-Anhänge durch
	/// <c>data:</c>-URIs (insgesamt höchstens 4 MB; zu große Bilder werden übersprungen).
	/// </summary>
	private static string? EmbedInlineImagesForLocalCopy(
		string? html,
		IReadOnlyList<ComposeAttachment> attachments)
	{
		// Null or empty HTML is returned unchanged.
		if (string.IsNullOrEmpty(html))
			return html;

		var embeds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		long budget = 0;
		// File.Exists is false for a null path, so inline attachments without a local file are
		// skipped.
		foreach (var att in attachments.Where(a => a.IsInline && File.Exists(a.LocalPath)))
		{
			var len = new FileInfo(att.LocalPath!).Length;
			// The limit is 4 MiB in total, and a file that would exceed it is skipped while later
			// files are still tried. With files of 3, 2 and 1 MiB, the 2 MiB file is skipped and
			// the 1 MiB file fits, reaching exactly 4 MiB.
			if (budget + len > 4_194_304L) continue;
			budget += len;
			var b64 = Convert.ToBase64String(SharedFile.ReadAllBytes(att.LocalPath!));
			// Keys use the normalized content id, so a later attachment with the same id replaces
			// the earlier entry.
			embeds[InlineImages.NormalizeContentId(att.ContentId)] = $"data:{att.Mime};base64,{b64}";
		}

		return InlineImages.RewriteCidReferences(html, embeds);
	}
}
