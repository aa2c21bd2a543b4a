/*
 * Keeps the email signature in two places: a global settings row under GlobalSettingKey and the
 * per-account Account.SignatureText. ResolveForAccountAsync prefers the account value and falls
 * back to the global one. Every read and write opens its own context from the factory. All values
 * pass through Normalize, so stored text uses "\n" line endings, has no outer whitespace, and
 * blank input counts as no signature. The static AppendSignature is also called directly by the
 * send path.
 */
using Microsoft.EntityFrameworkCore;
using DalroLia.Core.Data;
using DalroLia.Core.Entities;

namespace DalroLia.Core.Email;

/// <summary>
/// Signatur-Persistenz: globaler Standard in den Einstellungen, Override an
/// <c>Account.SignatureText</c>; Anhängen beim Senden.
/// </summary>
public sealed class EmailSignatureService : IEmailSignatureService
{
	public const string GlobalSettingKey = "email.signature.global";

	private readonly Func<VelrorixDbContext> _dbFactory;

	public EmailSignatureService(Func<VelrorixDbContext> dbFactory)
		=> _dbFactory = dbFactory;

	public async Task<string?> GetGlobalAsync(CancellationToken cancellationToken = default)
	{
		await using var db = _dbFactory();
		var row = await db.Settings.AsNoTracking()
			.FirstOrDefaultAsync(s => s.Key == GlobalSettingKey, cancellationToken)
			.ConfigureAwait(false);
		return Normalize(row?.ValueEncryptedOrPlain);
	}

	public async Task SetGlobalAsync(string? text, CancellationToken cancellationToken = default)
	{
		var value = Normalize(text);
		await using var db = _dbFactory();
		var row = await db.Settings.FirstOrDefaultAsync(s => s.Key == GlobalSettingKey, cancellationToken)
			.ConfigureAwait(false);
		// A blank signature deletes the settings row instead of storing an empty value; with no
		// row, nothing is saved.
		if (string.IsNullOrEmpty(value))
		{
			if (row != null)
			{
				db.Settings.Remove(row);
				await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
			}

			return;
		}

		if (row == null)
			db.Settings.Add(new Setting { Key = GlobalSettingKey, ValueEncryptedOrPlain = value, UpdatedAt = DateTimeOffset.UtcNow });
		else
		{
			row.ValueEncryptedOrPlain = value;
			row.UpdatedAt = DateTimeOffset.UtcNow;
		}

		await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
	}

	public async Task<string?> GetAccountAsync(Guid accountId, CancellationToken cancellationToken = default)
	{
		await using var db = _dbFactory();
		var account = await db.Accounts.AsNoTracking()
			.FirstOrDefaultAsync(a => a.Id == accountId, cancellationToken)
			.ConfigureAwait(false);
		return Normalize(account?.SignatureText);
	}

	public async Task SetAccountAsync(Guid accountId, string? text, CancellationToken cancellationToken = default)
	{
		await using var db = _dbFactory();
		var account = await db.Accounts.FirstOrDefaultAsync(a => a.Id == accountId, cancellationToken)
			.ConfigureAwait(false)
			?? throw new InvalidOperationException("Konto nicht gefunden.");
		// Blank text stores null, so the account falls back to the global signature.
		account.SignatureText = Normalize(text);
		await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
	}

	public async Task<string?> ResolveForAccountAsync(Guid accountId, CancellationToken cancellationToken = default)
	{
		var perAccount = await GetAccountAsync(accountId, cancellationToken).ConfigureAwait(false);
		// A non-empty account signature wins; otherwise the global one is returned, which may be
		// null.
		return !string.IsNullOrEmpty(perAccount)
			? perAccount
			: await GetGlobalAsync(cancellationToken).ConfigureAwait(false);
	}

	public async Task<string> AppendForAccountAsync(
		Guid accountId, string? body, CancellationToken cancellationToken = default)
	{
		var effective = await ResolveForAccountAsync(accountId, cancellationToken).ConfigureAwait(false);
		return AppendSignature(body, effective);
	}

	/// <summary>
	/// Hängt <paramref name="signature"/> mit Standard-Trenner („-- “) ans Ende. Idempotent: ist
	/// der Trenner+Inhalt bereits vorhanden, wird nicht doppelt angehängt.
	/// </summary>
	public static string AppendSignature(string? body, string? signature)
	{
		var b = body ?? string.Empty;
		var sig = Normalize(signature);
		if (string.IsNullOrEmpty(sig))
			return b;

		var trimmed = b.TrimEnd();
		// The signature counts as present if the trimmed body ends with it, or if it follows a
		// separator line written with or without the trailing space.
		if (trimmed.EndsWith(sig, StringComparison.Ordinal)
			|| b.Contains("\n-- \n" + sig, StringComparison.Ordinal)
			|| b.Contains("\n--\n" + sig, StringComparison.Ordinal))
		{
			return b; // schon angehängt
		}

		// The body loses only its trailing whitespace; its line endings are not normalized. For
		// example, "Hi\n\n" with "Regards" gives "Hi\n\n-- \nRegards", and a blank body gives "--
		// \nRegards".
		return string.IsNullOrWhiteSpace(trimmed)
			? "-- \n" + sig
			: trimmed + "\n\n-- \n" + sig;
	}

	private static string? Normalize(string? value)
	{
		if (string.IsNullOrWhiteSpace(value)) return null;
		// CRLF is replaced first and then any lone CR, so "a\r\nb\rc" becomes "a\nb\nc".
		return value.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Trim();
	}
}
