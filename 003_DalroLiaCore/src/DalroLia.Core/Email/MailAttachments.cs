using System.Globalization;

namespace DalroLia.Core.Email;

/// <summary>Art eines Anhangs für Vorschau und Übersicht.</summary>
public enum AttachmentKind
{
    Other,
    Image,
    Pdf,
}

/// <summary>
/// Regeln rund um Anhänge: welche MIME-Teile als Anhang gelistet werden, Art und Größe für die Anzeige,
/// sichere Dateinamen und wo der Cache eine Nachricht und ihre Teile ablegt.
/// </summary>
public static class MailAttachments
{
    private const int MaxFileNameLength = 150;
    private static readonly char[] InvalidFileNameChars =
        Path.GetInvalidFileNameChars().Concat(new[] { '<', '>', ':', '"', '/', '\\', '|', '?', '*' }).Distinct().ToArray();

    public static AttachmentKind Classify(string? mime, string? fileName)
    {
        var type = mime?.Trim().ToLowerInvariant() ?? string.Empty;
        var ext = Path.GetExtension(fileName ?? string.Empty).ToLowerInvariant();
        if (type == "application/pdf" || ext == ".pdf")
        {
            return AttachmentKind.Pdf;
        }

        if (type.StartsWith("image/", StringComparison.Ordinal)
            || ext is ".png" or ".jpg" or ".jpeg" or ".gif" or ".bmp" or ".webp" or ".tif" or ".tiff" or ".heic" or ".svg")
        {
            return AttachmentKind.Image;
        }

        return AttachmentKind.Other;
    }

    /// <summary>Größe für Menschen: „512 B“, „12 KB“, „1,4 MB“, „2,1 GB“ (deutsches Zahlenformat).</summary>
    public static string FormatSize(long bytes)
    {
        var culture = CultureInfo.GetCultureInfo("de-DE");
        if (bytes < 1024)
        {
            return $"{Math.Max(bytes, 0)} B";
        }

        if (bytes < 1024 * 1024)
        {
            return $"{Math.Round(bytes / 1024d).ToString("0", culture)} KB";
        }

        if (bytes < 1024L * 1024 * 1024)
        {
            return $"{(bytes / (1024d * 1024)).ToString("0.#", culture)} MB";
        }

        return $"{(bytes / (1024d * 1024 * 1024)).ToString("0.#", culture)} GB";
    }

    /// <summary>
    /// Ob ein MIME-Teil als Anhang gelistet wird: „attachment“ immer; eingebettete Bilder mit Content-ID nicht
    /// (sie gehören in den Text); sonst jeder Teil mit Dateinamen und jede angehängte Nachricht. Container und
    /// namenlose Text-Teile (der Mailtext) nie.
    /// </summary>
    public static bool IsListedAttachment(string? disposition, string? fileName, string? mime, string? contentId)
    {
        var type = mime?.Trim().ToLowerInvariant() ?? string.Empty;
        if (type.StartsWith("multipart/", StringComparison.Ordinal))
        {
            return false;
        }

        if (string.Equals(disposition, "attachment", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (!string.IsNullOrWhiteSpace(contentId) && type.StartsWith("image/", StringComparison.Ordinal))
        {
            return false;
        }

        return !string.IsNullOrWhiteSpace(fileName) || type == "message/rfc822";
    }

    /// <summary>Dateiname ohne unzulässige Zeichen und ohne Pfad, höchstens 150 Zeichen; leer wird <paramref name="fallback"/>.</summary>
    public static string SanitizeFileName(string? name, string fallback)
    {
        var raw = name ?? string.Empty;
        var cut = raw.LastIndexOfAny(['/', '\\']);
        if (cut >= 0)
        {
            raw = raw[(cut + 1)..];
        }

        var cleaned = new string(raw.Select(c => InvalidFileNameChars.Contains(c) || char.IsControl(c) ? '_' : c).ToArray())
            .Trim().TrimEnd('.').Trim();
        if (cleaned.Length == 0 || cleaned.All(c => c is '_' or '.'))
        {
            return fallback;
        }

        if (cleaned.Length > MaxFileNameLength)
        {
            var ext = Path.GetExtension(cleaned);
            ext = ext.Length > 20 ? string.Empty : ext;
            cleaned = cleaned[..(MaxFileNameLength - ext.Length)] + ext;
        }

        return cleaned;
    }

    /// <summary>Cache-Ordner einer Nachricht: je Konto, je Nachricht und Server-Position (eine neue UID ergibt einen neuen Ordner).</summary>
    public static string MessageCacheFolder(string root, Guid accountId, string? imapUid, Guid messageId)
    {
        var leaf = messageId.ToString("N");
        if (!string.IsNullOrWhiteSpace(imapUid))
        {
            leaf += "-" + SanitizeFileName(imapUid.Replace(':', '-'), "uid");
        }

        return Path.Combine(root, accountId.ToString("N"), leaf);
    }

    /// <summary>Datei eines MIME-Teils im Cache-Ordner: „&lt;Teil&gt;-&lt;Dateiname&gt;“.</summary>
    public static string PartCachePath(string folder, string partSpecifier, string? fileName)
        => Path.Combine(folder, SanitizeFileName(partSpecifier, "0") + "-" + SanitizeFileName(fileName, "anhang.bin"));

    /// <summary>
    /// Der Server-Teil zu einem Anhang: gleicher Name und (ungefähr, die Größe aus der Struktur ist geschätzt)
    /// gleiche Größe; mit <paramref name="index"/> ≥ 0 zählt statt der Größe die Stelle unter den Anhängen.
    /// Schon vergebene Teile bleiben außen vor.
    /// </summary>
    public static RemoteMimePart? MatchPart(
        IReadOnlyList<RemoteMimePart> parts, string? fileName, long size, int index, IReadOnlySet<string> taken)
    {
        var listed = parts.Where(p => p.IsAttachment).ToList();
        bool SameName(RemoteMimePart p) => string.Equals(p.FileName, fileName, StringComparison.OrdinalIgnoreCase)
            || string.Equals(SanitizeFileName(p.FileName, "anhang.bin"), SanitizeFileName(fileName, "anhang.bin"), StringComparison.OrdinalIgnoreCase);

        if (index < 0)
        {
            return listed.FirstOrDefault(p => !taken.Contains(p.PartSpecifier) && SameName(p) && SizeMatches(p.Size, size));
        }

        if (index < listed.Count && !taken.Contains(listed[index].PartSpecifier) && SameName(listed[index]))
        {
            return listed[index];
        }

        return null;
    }

    /// <summary>Markiert eine heruntergeladene Datei als aus dem Internet stammend (Windows: Zone.Identifier), damit
    /// Windows beim Öffnen warnt. Auf anderen Systemen gibt es diese Markierung nicht.</summary>
    public static void MarkAsFromInternet(string path)
    {
        if (!OperatingSystem.IsWindows() || !File.Exists(path))
        {
            return;
        }

        try
        {
            File.WriteAllText(path + ":Zone.Identifier", "[ZoneTransfer]\r\nZoneId=3\r\n");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // Dateisystem ohne alternative Datenströme (FAT, Netzlaufwerk): ohne Markierung weiter.
        }
    }

    private static bool SizeMatches(long remote, long local)
    {
        if (remote <= 0 || local <= 0)
        {
            return true;
        }

        return Math.Abs(remote - local) <= Math.Max(1024, local / 20);
    }
}
