/*
 * Produces a sample CSV for serial-mail import: a semicolon-separated header plus three rows, CRLF
 * line endings, UTF-8 with byte-order mark.
 */
namespace DalroLia.Core.Bulk;

public static class BulkTemplateFile
{
    public const string SuggestedFileName = "Serienmail-Vorlage.csv";

    public static readonly IReadOnlyList<string> Lines =
    [
        "Anrede;Vorname;Nachname;E-Mail;Klasse",
        "Frau;Anna;Beispiel;anna.beispiel@example.org;3AHMBT",
        "Herr;Max;Mustermann;max.mustermann@example.org;3AHMBT",
        ";Lena;Muster;lena.muster@example.org;"
    ];

    /// <summary>UTF-8 mit BOM (Excel-Öffnung), CRLF-Zeilenenden.</summary>
    public static byte[] Build()
    {
        var text = string.Join("\r\n", Lines) + "\r\n";
        // GetBytes adds no preamble, so the BOM bytes from UTF8Encoding(true) are prepended
        // explicitly.
        return new System.Text.UTF8Encoding(true).GetPreamble()
            .Concat(System.Text.Encoding.UTF8.GetBytes(text))
            .ToArray();
    }
}
