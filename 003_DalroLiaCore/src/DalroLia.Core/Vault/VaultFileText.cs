using System.IO;
using System.Text;
using DalroLia.Core.Ai;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace DalroLia.Core.Vault;

/// <summary>
/// Der Wortlaut einer angehängten Datei, lokal gelesen: Text aus PDFs und aus Textdateien.
/// </summary>
public static class VaultFileText
{
    /// <summary>Eine PDF kann mehrere hundert Seiten haben, und auch der Anfang trägt eine Buchung aus.</summary>
    public const int MaxPdfPages = 20;

    /// <summary>Den Wortlaut einer Datei lesen; ohne lesbaren Text bleibt das Ergebnis leer.</summary>
    public static string? Read(string path, string? fileName, string mime)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        try
        {
            if (IsPdf(fileName ?? path, mime)) return ReadPdf(path);
            if (AttachmentTextExcerpt.IsTextLike(fileName ?? path, mime) && new FileInfo(path).Length <= 512 * 1024)
            {
                var value = File.ReadAllText(path, Encoding.UTF8).Trim();
                return value.Length == 0 ? null : VaultExtractor.Cap(value, VaultExtractor.MaxInputLength);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException or PdfDocumentFormatException)
        {
            return null;
        }

        return null; // ein Bild ist womöglich eine Buchungsbestätigung, hier aber nur eine Datei
    }

    public static bool IsPdf(string? fileName, string? mime) =>
        string.Equals(mime, "application/pdf", StringComparison.OrdinalIgnoreCase) || (fileName ?? string.Empty).EndsWith(".pdf", StringComparison.OrdinalIgnoreCase);

    private static string? ReadPdf(string path)
    {
        var text = new StringBuilder();
        using var document = PdfDocument.Open(path);
        foreach (var page in document.GetPages().Take(MaxPdfPages))
        {
            text.AppendLine(ContentOrderTextExtractor.GetText(page));
            if (text.Length >= VaultExtractor.MaxInputLength) break;
        }
        var value = text.ToString().Trim();
        return value.Length < 20 ? null : VaultExtractor.Cap(value, VaultExtractor.MaxInputLength);
    }
}
