/*
 * Turns a recipient list file into an ImportedTable. Load picks ReadDelimited or ReadXlsx by
 * extension, and each returns raw rows of strings whose lengths may differ. Build then drops blank
 * rows, takes the header from the first remaining row and squares every data row to the header's
 * width. Problems the user can act on surface as TableImportException.
 */
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;

namespace DalroLia.Core.Bulk;

/// <summary>Die Liste ließ sich nicht als Tabelle lesen; die Meldung ist für den Nutzer.</summary>
public sealed class TableImportException : Exception
{
    public TableImportException(string message) : base(message)
    {
    }
}

/// <summary>
/// Liest die Empfängerliste einer Serienmail: CSV/TXT (Trennzeichen ; , oder Tab, Anführungszeichen nach RFC 4180)
/// oder das erste Blatt einer XLSX-Datei. Die erste Zeile ist die Kopfzeile; leere Zeilen fallen weg.
/// </summary>
public static class TableImporter
{
    public static ImportedTable Load(string path)
    {
        // Only an .xlsx extension, in any letter case, goes to the ZIP reader; .csv, .txt and any
        // other file are read as UTF-8 text.
        var extension = Path.GetExtension(path).ToLowerInvariant();
        var lines = extension == ".xlsx" ? ReadXlsx(path) : ReadDelimited(File.ReadAllText(path, Encoding.UTF8));
        return Build(lines);
    }

    private static ImportedTable Build(List<List<string>> lines)
    {
        // Whitespace-only rows are dropped first, so leading blank lines never become the header.
        var nonEmpty = lines.Where(l => l.Any(c => !string.IsNullOrWhiteSpace(c))).ToList();
        if (nonEmpty.Count == 0)
            throw new TableImportException("Die Datei enthält keine Zeilen.");

        var headers = nonEmpty[0].Select(h => h.Trim()).ToList();
        while (headers.Count > 0 && headers[^1].Length == 0) headers.RemoveAt(headers.Count - 1);
        for (var i = 0; i < headers.Count; i++)
        {
            // Trailing blank headers were already cut, and inner blank ones get a 1-based name:
            // "Name;;Mail;" yields Name, Spalte 2, Mail.
            if (headers[i].Length == 0) headers[i] = "Spalte " + (i + 1);
        }
        if (headers.Count == 0)
            throw new TableImportException("Die erste Zeile enthält keine Spaltennamen.");
        if (nonEmpty.Count == 1)
            throw new TableImportException("Die Datei enthält nur die Kopfzeile.");

        // Each data row is cut or padded to the header count: under three headers, a five-cell row
        // loses two cells and a one-cell row gains two empty strings.
        var rows = nonEmpty.Skip(1)
            .Select(r => (IReadOnlyList<string>)Enumerable.Range(0, headers.Count)
                .Select(i => i < r.Count ? r[i].Trim() : string.Empty).ToList())
            .ToList();
        return new ImportedTable(headers, rows);
    }

    private static List<List<string>> ReadDelimited(string text)
    {
        if (text.Length > 0 && text[0] == '\uFEFF') text = text[1..];
        var firstLine = text.Split('\n')[0];
        // The delimiter is whichever of ; tab , occurs most often in the first physical line. The
        // sort is stable, so ties and a line with none of them go to ';'. Example: "Name,Mail;Ort"
        // counts 1 each for ';' and ',', so ';' wins.
        var delimiter = new[] { ';', '\t', ',' }.OrderByDescending(d => firstLine.Count(c => c == d)).First();

        var rows = new List<List<string>>();
        var row = new List<string>();
        var cell = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            // A quote opens a quoted cell only as the cell's first character. Inside, a doubled
            // quote adds one literal quote and a single quote closes the cell, while delimiters
            // and line breaks are kept as text.
            if (quoted)
            {
                if (c == '"' && i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                else if (c == '"') quoted = false;
                else cell.Append(c);
            }
            else if (c == '"' && cell.Length == 0) quoted = true;
            else if (c == delimiter) { row.Add(cell.ToString()); cell.Clear(); }
            else if (c == '\n' || c == '\r')
            {
                // CRLF counts as one break; a lone CR or LF also ends the row.
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                row.Add(cell.ToString()); cell.Clear();
                rows.Add(row); row = new List<string>();
            }
            else cell.Append(c);
        }
        // Keeps a last row that has no trailing line break; text that ends in a break adds no
        // extra empty row.
        if (cell.Length > 0 || row.Count > 0) { row.Add(cell.ToString()); rows.Add(row); }
        return rows;
    }

    private static List<List<string>> ReadXlsx(string path)
    {
        try
        {
            using var zip = ZipFile.OpenRead(path);
            XNamespace main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
            var shared = new List<string>();
            if (zip.GetEntry("xl/sharedStrings.xml") is { } sharedEntry)
            {
                using var stream = sharedEntry.Open();
                shared = XDocument.Load(stream).Root!.Elements(main + "si")
                    .Select(si => string.Concat(si.Descendants(main + "t").Select(t => t.Value))).ToList();
            }

            var sheet = zip.GetEntry("xl/worksheets/sheet1.xml")
                        ?? zip.Entries.FirstOrDefault(e => e.FullName.StartsWith("xl/worksheets/", StringComparison.Ordinal) && e.FullName.EndsWith(".xml", StringComparison.Ordinal))
                        ?? throw new TableImportException("Die Excel-Datei enthält kein Tabellenblatt.");
            using var sheetStream = sheet.Open();
            var rows = new List<List<string>>();
            foreach (var rowElement in XDocument.Load(sheetStream).Descendants(main + "row"))
            {
                var row = new List<string>();
                foreach (var c in rowElement.Elements(main + "c"))
                {
                    // Cells may skip columns, and padding up to the referenced column keeps values
                    // aligned: a first cell C7 adds two empty strings before its value.
                    var column = ColumnIndex((string?)c.Attribute("r"), row.Count);
                    while (row.Count < column) row.Add(string.Empty);
                    var type = (string?)c.Attribute("t");
                    var value = type == "inlineStr"
                        ? string.Concat(c.Descendants(main + "t").Select(t => t.Value))
                        : c.Element(main + "v")?.Value ?? string.Empty;
                    // For type s the value is an index into the shared strings; an index out of
                    // range stays as the raw number.
                    if (type == "s" && int.TryParse(value, out var index) && index >= 0 && index < shared.Count)
                        value = shared[index];
                    row.Add(value);
                }
                rows.Add(row);
            }
            return rows;
        }
        catch (Exception ex) when (ex is InvalidDataException or System.Xml.XmlException)
        {
            // Only ZIP and XML format errors become this message; other exceptions, such as file
            // access errors, pass through.
            throw new TableImportException("Die Excel-Datei ist beschädigt oder kein XLSX.");
        }
    }

    /// <summary>„C7“ → 2; ohne Zellbezug die nächste Spalte.</summary>
    private static int ColumnIndex(string? reference, int next)
    {
        // Letters read as bijective base 26: "AB3" gives 1*26+2 = 28, returned as index 27. A
        // reference without leading letters falls back to next.
        if (string.IsNullOrEmpty(reference)) return next;
        var index = 0;
        foreach (var ch in reference.TakeWhile(char.IsLetter))
            index = index * 26 + (char.ToUpperInvariant(ch) - 'A' + 1);
        return index == 0 ? next : index - 1;
    }
}
