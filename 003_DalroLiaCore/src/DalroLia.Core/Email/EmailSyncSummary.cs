/*
 * Summarizes per-account sync outcomes in three ways: as one overall log level, as log entries per
 * account, and as a single status line. An account counts as failed from Result.Failed; warnings
 * are only shown for accounts that did not fail.
 */
using DalroLia.Core.Diagnostics;

namespace DalroLia.Core.Email;

/// <summary>Ergebnis eines Sync-Laufs pro Konto (Popup nach „Jetzt Sync“).</summary>
public sealed class AccountSyncOutcome
{
	public Guid AccountId { get; init; }
	public string EmailAddress { get; init; } = string.Empty;
	public SyncResult Result { get; init; } = new();
}

/// <summary>Zusammenfassung fürs Status-Popup und für Logs.</summary>
public static class EmailSyncSummary
{
	public static bool AnyFailed(IReadOnlyList<AccountSyncOutcome> outcomes)
		=> outcomes.Any(o => o.Result.Failed);

	/// <summary>Fürs Status-Popup und Logs: Fehler, Warnung oder Erfolg.</summary>
	public static AppLogLevel Level(IReadOnlyList<AccountSyncOutcome> outcomes)
	{
		// An empty list counts as a warning, not as success.
		if (outcomes.Count == 0)
			return AppLogLevel.Warning;
		if (AnyFailed(outcomes))
			return AppLogLevel.Error;
		// Success requires that no outcome carries a warning.
		if (outcomes.All(o => string.IsNullOrWhiteSpace(o.Result.Warning)))
			return AppLogLevel.Success;
		return AppLogLevel.Warning;
	}

	public static void Log(IReadOnlyList<AccountSyncOutcome> outcomes)
	{
		foreach (var o in outcomes)
		{
			var source = AppLog.Sources.EmailAccount(o.EmailAddress);
			if (o.Result.Failed)
				AppLog.Error(source, $"Sync fehlgeschlagen: {o.Result.Error}");
			else
			{
				AppLog.Success(source, $"Sync fertig — {o.Result.MessagesAdded} neu.");
				if (!string.IsNullOrWhiteSpace(o.Result.Warning))
					AppLog.Warning(source, o.Result.Warning!);
			}
		}
	}

	public static string Format(IReadOnlyList<AccountSyncOutcome> outcomes)
	{
		if (outcomes.Count == 0)
			return "Kein Konto zum Synchronisieren.";

		var ok = outcomes.Where(o => !o.Result.Failed).ToList();
		var bad = outcomes.Where(o => o.Result.Failed).ToList();
		var lines = new List<string>();

		if (ok.Count > 0)
		{
			var detail = string.Join(" · ", ok.Select(o => $"{o.EmailAddress}: {o.Result.MessagesAdded} neu"));
			// The wording changes when some accounts also failed ("Sync OK") versus when all
			// succeeded ("Sync fertig").
			lines.Add(bad.Count == 0 ? $"Sync fertig — {detail}." : $"Sync OK — {detail}.");
		}

		if (bad.Count > 0)
		{
			var detail = string.Join(" · ", bad.Select(o => $"{o.EmailAddress}: {o.Result.Error}"));
			lines.Add(ok.Count == 0 ? $"Sync fehlgeschlagen — {detail}" : $"Fehlgeschlagen — {detail}");
		}

		// Warnings of failed accounts are left out, because their error is already listed.
		var warnings = ok
			.Where(o => !string.IsNullOrWhiteSpace(o.Result.Warning))
			.Select(o => $"{o.EmailAddress}: {o.Result.Warning}")
			.ToList();
		if (warnings.Count > 0)
			lines.Add(string.Join(" ", warnings));

		return string.Join(" ", lines);
	}
}
