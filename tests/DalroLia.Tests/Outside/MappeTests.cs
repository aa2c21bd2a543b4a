using DalroLia.Core.Vault;
using DalroLia.Infrastructure.Ai;
using DalroLia.Stubs;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace DalroLia.Tests.Outside;

/// <summary>Mappe cards read by the AI (stand-in) from text and from a PDF, saved, and synced through Selleno (stand-in).</summary>
public sealed class MappeTests : IDisposable
{
    private const string Token = "shp_live_mappe0001";
    private readonly SellenoStandIn _selleno = new() { Token = Token };
    private readonly AiStandIn _anthropic = new();
    private readonly OutsideStore _laptop = new();
    private readonly OutsideStore _desktop = new();

    public void Dispose()
    {
        _laptop.Dispose();
        _desktop.Dispose();
    }

    /// <summary>A device's Mappe, joined as App.xaml.cs joins it, with its remote at the Selleno stand-in.</summary>
    private async Task<VaultService> MappeOnAsync(OutsideStore device)
    {
        await device.Secrets.SaveAsync("ai.anthropic.api_key", "sk-ant-mappe");
        await device.Secrets.SaveAsync(VaultRemoteProvider.TokenKey, Token);
        await device.SetAsync(VaultRemoteProvider.BaseUrlKey, "https://schule.selleno.test");
        return new VaultService(device.Db,
            new VaultRemoteProvider(device.Secrets, device.Db, new HttpClient(_selleno)),
            new AiProviderResolver(device.Secrets, device.Db, () => new HttpClient(_anthropic)),
            filesDirectory: Path.Combine(device.Folder, "vault"));
    }

    [Fact]
    public async Task CardsFromTextAndPdf_AreSaved_AndSyncedBothWaysWithTheirFile()
    {
        var laptop = await MappeOnAsync(_laptop);
        var flight = await laptop.ExtractAsync("Flug Wien - Rom\nAbflug 2026-07-03 um 07:15\nBuchungsnummer: ABC123");
        Assert.NotNull(flight);
        Assert.Equal(("flight", "Flug Wien - Rom", "2026-07-03T07:15", "ABC123"), (flight.Category, flight.Title, flight.WhenText, flight.Reference));

        var pdf = Path.Combine(_laptop.Folder, "Hotel.pdf");
        WritePdf(pdf, "Hotel Adria Triest", "Anreise 2026-08-01, Buchungsnummer: HTL778");
        var hotel = await laptop.ExtractAsync(VaultFileText.Read(pdf, pdf, null)!);
        Assert.Equal(("hotel", "Hotel Adria Triest", "2026-08-01", "HTL778"), (hotel!.Category, hotel.Title, hotel.WhenText, hotel.Reference));

        await laptop.SaveAsync(flight);
        await laptop.SaveAsync(hotel, [pdf]);
        Assert.NotNull(await laptop.SyncAsync());
        Assert.Equal(2, _selleno.Items.Count(i => !i.Deleted));
        Assert.Equal(File.ReadAllBytes(pdf), Assert.Single(_selleno.Files).Data);

        // The desktop gets both cards and fetches the PDF only when it is opened.
        var desktop = await MappeOnAsync(_desktop);
        Assert.NotNull(await desktop.SyncAsync());
        var hotelThere = (await desktop.ListAsync()).Single(c => c.Title == "Hotel Adria Triest");
        var file = Assert.Single(VaultFiles.List(hotelThere));
        var path = await desktop.GetFilePathAsync(hotelThere.Id, file.Id);
        Assert.Equal(File.ReadAllBytes(pdf), File.ReadAllBytes(path!));

        // An edit on the desktop reaches the laptop.
        hotelThere.Title = "Hotel Adria, Triest";
        await desktop.SaveAsync(hotelThere);
        await desktop.SyncAsync();
        await laptop.SyncAsync();
        Assert.Contains(await laptop.ListAsync(), c => c.Id == hotel.Id && c.Title == "Hotel Adria, Triest");
    }

    [Fact]
    public async Task WithoutTheSellenoToken_TheMappeStaysLocal_AndARefusedTokenFailsTheSyncQuietly()
    {
        var laptop = await MappeOnAsync(_laptop);
        await _laptop.Secrets.DeleteAsync(VaultRemoteProvider.TokenKey);
        await laptop.SaveAsync(new Core.Entities.VaultCardEntity { Title = "Konzert" });
        Assert.Null(await laptop.SyncAsync());
        Assert.Empty(_selleno.Requests);

        await _laptop.Secrets.SaveAsync(VaultRemoteProvider.TokenKey, "shp_live_revoked001");
        Assert.Null(await laptop.SyncAsync());
        Assert.Empty(_selleno.Items);
        Assert.Single(await laptop.ListAsync());
    }

    private static void WritePdf(string path, params string[] lines)
    {
        var builder = new PdfDocumentBuilder();
        var page = builder.AddPage(PageSize.A4);
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        for (var i = 0; i < lines.Length; i++)
            page.AddText(lines[i], 12, new PdfPoint(50, 780 - 20 * i), font);
        File.WriteAllBytes(path, builder.Build());
    }
}
