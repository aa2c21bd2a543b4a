using System.Text.Json;
using DalroLia.Core.Entities;

namespace DalroLia.Core.Vault;

/// <summary>Eine der angehängten Dateien einer Merkkarte.</summary>
public sealed record VaultFileRef(Guid Id, string Name, string Mime, long Size, bool Synced = true);

/// <summary>
/// Die Anlagen einer Merkkarte. Ticket, Reisebestätigung und Buchung für dieselbe Reise sind mehr als eine Datei, und daraus wird keine Karte
/// je Datei.
/// </summary>
public static class VaultFiles
{
    /// <summary>Höchstzahl der Anlagen je Karte.</summary>
    public const int MaxFilesPerCard = 10;

    /// <summary>
    /// Die Anlagen einer Karte, auch von früher gespeicherten: diese hielten genau eine Datei in
    /// eigenen Feldern.
    /// </summary>
    public static IReadOnlyList<VaultFileRef> List(VaultCardEntity card)
    {
        // FilesJson wins over the single-file fields. If it cannot be read, the result is an empty
        // list with no fallback.
        if (!string.IsNullOrWhiteSpace(card.FilesJson))
        {
            try { return JsonSerializer.Deserialize<List<VaultFileRef>>(card.FilesJson) ?? []; }
            catch (JsonException) { return []; }
        }

        if (string.IsNullOrEmpty(card.FileName)) return [];
        // A single-file card reuses the card Id as the file Id. A missing type becomes
        // application/octet-stream.
        return [new(card.Id, card.FileName, card.FileMime ?? "application/octet-stream", card.FileSize, card.FileSynced)];
    }

    public static void Set(VaultCardEntity card, IEnumerable<VaultFileRef> files)
    {
        var list = files.ToList();
        // An empty list stores null. Since the single-file fields are cleared too, List then
        // returns an empty list.
        card.FilesJson = list.Count == 0 ? null : JsonSerializer.Serialize(list);
        // Die alten Felder bleiben leer: die Karte soll nicht zweierlei sagen.
        card.FileName = null;
        card.FileMime = null;
        card.FileSize = 0;
        card.FileSynced = true;
    }
}
