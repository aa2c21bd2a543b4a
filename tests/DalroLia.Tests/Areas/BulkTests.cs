/*
 * Tests bulk mailing from table import to sending. Tables are loaded from CSV or hand-built XLSX
 * and turned into a plan of recipients and skipped rows. Placeholders are rendered per recipient,
 * and the send rate and send errors are checked too.
 */
using DalroLia.Core.Bulk;
using Xunit;

namespace DalroLia.Tests.Areas;

public sealed class BulkTests
{
    [Fact]
    public void Table_WithPlaceholders_Duplicate_AndInvalidAddress_GivesThePlan()
    {
        using var store = new AreaStore();
        var file = Path.Combine(store.Folder, "liste.csv");
        // A semicolon-separated file with a quoted field that contains a semicolon, a duplicate in
        // other letter case, an invalid address and an empty one.
        File.WriteAllText(file,
            "Vorname;Nachname;E-Mail\n" +
            "Anna;Berger;anna@example.org\n" +
            "Ben;\"Huber; jun.\";BEN@example.org\n" +
            "Anna;Doppelt;Anna@Example.org\n" +
            "Carl;Ohne;keine-adresse\n" +
            "Dora;Leer;\n");

        var table = TableImporter.Load(file);
        Assert.Equal(["Vorname", "Nachname", "E-Mail"], table.Headers);
        var column = BulkPlan.GuessEmailColumn(table);
        // The guessed column is zero-based, so 2 is the "E-Mail" header.
        Assert.Equal(2, column);

        var plan = BulkPlan.Build(table, column);
        Assert.Equal(["anna@example.org", "ben@example.org"], plan.Recipients.Select(r => r.Address));
        Assert.Equal(
            [(4, "Doppelt: anna@example.org"), (5, "Ungültige Adresse: keine-adresse"), (6, "Keine Adresse")],
            plan.Skipped.Select(s => (s.RowNumber, s.Reason)));

        var ben = plan.Recipients[1];
        // The quoted field keeps its semicolon without the quotes, and spaces inside the braces
        // are ignored.
        Assert.Equal("Hallo Ben Huber; jun.", BulkTemplate.Render("Hallo {{Vorname}} {{ Nachname }}", ben.Fields, html: false));
        // A name with no column falls back to the text after "|".
        Assert.Equal("Liebe Damen und Herren", BulkTemplate.Render("Liebe {{Anrede | Damen und Herren}}", ben.Fields, html: false));
        // Only placeholder names missing from the headers are reported.
        Assert.Equal(["Anrede"], BulkTemplate.UnknownNames(table.Headers, "{{Anrede}} {{Vorname}}"));
    }

    [Fact]
    public void TableImport_ErrorPaths_AndRates()
    {
        using var store = new AreaStore();
        var headerOnly = Path.Combine(store.Folder, "kopf.csv");
        File.WriteAllText(headerOnly, "E-Mail\n");
        // A header with no data rows raises TableImportException.
        Assert.Throws<TableImportException>(() => TableImporter.Load(headerOnly));

        var broken = Path.Combine(store.Folder, "kaputt.xlsx");
        File.WriteAllText(broken, "kein zip");
        // A .xlsx file that is not a zip archive also raises TableImportException.
        Assert.Throws<TableImportException>(() => TableImporter.Load(broken));

        // Clamp caps the rate at MaxPerMinute and lifts 0 to 1.
        Assert.Equal(BulkRates.MaxPerMinute, BulkRates.Clamp(1000));
        Assert.Equal(1, BulkRates.Clamp(0));
        // 60 messages at 30 a minute take 60 ÷ 30 = 2 minutes.
        Assert.Equal(TimeSpan.FromMinutes(2), BulkRates.EstimateRemaining(60, 30));
    }

    [Fact]
    public void Xlsx_FirstSheet_WithSharedStrings_IsRead()
    {
        using var store = new AreaStore();
        var file = Path.Combine(store.Folder, "liste.xlsx");
        // Builds an XLSX by hand that holds only a shared-strings part and a first sheet.
        using (var zip = System.IO.Compression.ZipFile.Open(file, System.IO.Compression.ZipArchiveMode.Create))
        {
            void Put(string name, string xml)
            {
                using var writer = new StreamWriter(zip.CreateEntry(name).Open());
                writer.Write(xml);
            }
            const string ns = "xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"";
            // Cells typed "s" hold indexes into this list: 0 is "Name", 1 is "Mail" and 2 is
            // "Eva". The inlineStr cells carry their text directly.
            Put("xl/sharedStrings.xml", $"<sst {ns}><si><t>Name</t></si><si><t>Mail</t></si><si><t>Eva</t></si></sst>");
            Put("xl/worksheets/sheet1.xml",
                $"<worksheet {ns}><sheetData>" +
                "<row r=\"1\"><c r=\"A1\" t=\"s\"><v>0</v></c><c r=\"B1\" t=\"s\"><v>1</v></c></row>" +
                "<row r=\"2\"><c r=\"A2\" t=\"s\"><v>2</v></c><c r=\"B2\" t=\"inlineStr\"><is><t>eva@example.org</t></is></c></row>" +
                "<row r=\"3\"><c r=\"B3\" t=\"inlineStr\"><is><t>max@example.org</t></is></c></row>" +
                "</sheetData></worksheet>");
        }

        var table = TableImporter.Load(file);
        Assert.Equal(["Name", "Mail"], table.Headers);
        Assert.Equal(["Eva", "eva@example.org"], table.Rows[0]);
        // Row 3 has only cell B3, so the missing A cell becomes an empty string and the columns
        // stay aligned.
        Assert.Equal(["", "max@example.org"], table.Rows[1]);
    }

    /// <summary>
    /// The 535 login failure blocks the whole run, the 550 unknown user affects one recipient, and
    /// a message without a code counts as transient.
    /// </summary>
    [Theory]
    [InlineData("535 5.7.3 Authentication unsuccessful", BulkErrorKind.Blocking)]
    [InlineData("550 5.1.1 User unknown", BulkErrorKind.Recipient)]
    [InlineData("Connection reset by peer", BulkErrorKind.Transient)]
    public void SendErrors_AreClassified(string message, BulkErrorKind kind) =>
        Assert.Equal(kind, BulkErrors.Classify(new InvalidOperationException(message)));
}
