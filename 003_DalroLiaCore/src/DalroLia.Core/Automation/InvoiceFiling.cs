using DalroLia.Core.Email;
using DalroLia.Core.Entities;

namespace DalroLia.Core.Automation;

/// <summary>
/// Rechnungen ablegen: die Anhänge einer passenden Mail in einen Monatsordner kopieren
/// (<c>Rechnungen/JJJJ-MM</c>), auf Wunsch an die Buchhaltung weiterleiten; die Original-Mail bleibt.
/// </summary>
public static class InvoiceFiling
{
    private static readonly string[] InvoiceMarkers = ["rechnung", "invoice", "faktura", "beleg", "quittung", "receipt"];

    public static string DefaultRoot() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "DalroLia", "Rechnungen");

    public static string MonthFolder(string root, DateTimeOffset sentAt) =>
        Path.Combine(root, sentAt.ToLocalTime().ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>
    /// Abzulegen, wenn die Mail einen Anhang hat und – ohne eigene Betreff-/Textbedingung der Regel –
    /// Betreff, Text oder ein Anhangname nach Rechnung aussieht.
    /// </summary>
    public static bool ShouldFile(AutomationRule rule, NewMailInfo mail)
    {
        if (!mail.HasAttachments && mail.AttachmentNames.Count == 0) return false;
        if (AutomationRules.SplitNeedles(rule.SubjectContains).Count > 0
            || AutomationRules.SplitNeedles(rule.BodyContains).Count > 0
            || AutomationRules.SplitNeedles(rule.AttachmentNameContains).Count > 0)
        {
            return true;
        }

        var text = string.Join('\n', new[] { mail.Subject, mail.BodyText }.Concat(mail.AttachmentNames));
        return InvoiceMarkers.Any(m => text.Contains(m, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Kopiert die lokal vorhandenen Anhänge in den Ordner; gleichnamige bekommen „ (2)“ usw. Gibt die Zielpfade zurück.</summary>
    public static IReadOnlyList<string> CopyAttachments(string folder, IEnumerable<(string FileName, string? LocalPath)> attachments)
    {
        var saved = new List<string>();
        foreach (var (fileName, localPath) in attachments)
        {
            if (string.IsNullOrWhiteSpace(localPath) || !File.Exists(localPath)) continue;
            Directory.CreateDirectory(folder);
            var name = SafeName(string.IsNullOrWhiteSpace(fileName) ? Path.GetFileName(localPath) : fileName);
            var target = Path.Combine(folder, name);
            for (var n = 2; File.Exists(target); n++)
            {
                target = Path.Combine(folder, $"{Path.GetFileNameWithoutExtension(name)} ({n}){Path.GetExtension(name)}");
            }
            File.Copy(localPath, target);
            saved.Add(target);
        }
        return saved;
    }

    /// <summary>Vorlage der Regel „Rechnung ablegen“ (ausgeschaltet, bis sie geprüft ist).</summary>
    public static AutomationRule Template() => new()
    {
        Name = "Rechnungen ablegen",
        IsEnabled = false,
        SubjectContains = "Rechnung;Invoice;Beleg;Quittung",
        RequireAttachment = true,
        Action = AutomationAction.FileInvoice,
        ActionArg = string.Empty,
    };

    private static string SafeName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var clean = new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
        return clean.Length == 0 ? "Anhang" : clean;
    }
}
