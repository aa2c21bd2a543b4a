using System.Text.Json;
using System.Text.RegularExpressions;

namespace DalroLia.Core.Email;

/// <summary>
/// Eingebettete Bilder (<c>cid:</c>-Verweise): Content-IDs vergleichbar machen, die im HTML verwendeten finden,
/// die Verweise auf andere Adressen umschreiben und den lokalen Bild-Cache einer Nachricht ablegen und laden.
/// </summary>
public static partial class InlineImages
{
    /// <summary>Host, den die Mailansicht auf den Cache-Ordner der Bilder abbildet.</summary>
    private const string VirtualHost = "inline.velrorix.localhost";

    private const string ManifestFileName = "inline.json";

    [GeneratedRegex(@"cid:(?<id>[^\s""'<>)]+)", RegexOptions.IgnoreCase)]
    private static partial Regex CidReference();

    /// <summary>Content-ID ohne Leerraum, spitze Klammern und „cid:“-Präfix.</summary>
    public static string NormalizeContentId(string? contentId)
    {
        var value = contentId?.Trim().Trim('<', '>').Trim() ?? string.Empty;
        if (value.StartsWith("cid:", StringComparison.OrdinalIgnoreCase))
        {
            value = value[4..];
        }

        return value.Trim().Trim('<', '>').Trim();
    }

    /// <summary>Die im HTML über <c>cid:</c> verwendeten Content-IDs, normalisiert und ohne Doppelte.</summary>
    public static IReadOnlyList<string> ReferencedContentIds(string? html)
    {
        if (string.IsNullOrEmpty(html) || html.IndexOf("cid:", StringComparison.OrdinalIgnoreCase) < 0)
        {
            return Array.Empty<string>();
        }

        return CidReference().Matches(html)
            .Select(m => NormalizeContentId(Uri.UnescapeDataString(m.Groups["id"].Value)))
            .Where(id => id.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>Ersetzt jeden <c>cid:</c>-Verweis, dessen Content-ID in <paramref name="urls"/> steht; andere bleiben.</summary>
    public static string? RewriteCidReferences(string? html, IReadOnlyDictionary<string, string> urls)
    {
        if (string.IsNullOrEmpty(html) || urls.Count == 0)
        {
            return html;
        }

        var lookup = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (id, url) in urls)
        {
            lookup[NormalizeContentId(id)] = url;
        }

        return CidReference().Replace(html, m =>
            lookup.TryGetValue(NormalizeContentId(Uri.UnescapeDataString(m.Groups["id"].Value)), out var url) ? url : m.Value);
    }

    /// <summary>Dateiname des n-ten Bildes im Cache: „inline-01.png“, die Endung aus dem Namen oder dem MIME-Typ.</summary>
    public static string FileNameFor(int index, string? fileName, string? mime)
    {
        var ext = Path.GetExtension(fileName ?? string.Empty);
        if (ext.Length is < 2 or > 6 || !ext[1..].All(char.IsLetterOrDigit))
        {
            ext = (mime?.Trim().ToLowerInvariant()) switch
            {
                "image/png" => ".png",
                "image/jpeg" or "image/jpg" or "image/pjpeg" => ".jpg",
                "image/gif" => ".gif",
                "image/webp" => ".webp",
                "image/bmp" => ".bmp",
                "image/svg+xml" => ".svg",
                "image/tiff" => ".tif",
                _ => ".bin",
            };
        }

        return $"inline-{index:D2}{ext.ToLowerInvariant()}";
    }

    /// <summary>Legt das Verzeichnis Content-ID → Datei im Ordner ab und liefert den Satz mit den Adressen für die Ansicht.
    /// Auch ein leeres Verzeichnis wird gespeichert: die Nachricht hat dann nichts zu holen.</summary>
    public static InlineImageSet Save(string folder, IReadOnlyDictionary<string, string> contentIdToFile)
    {
        Directory.CreateDirectory(folder);
        var map = contentIdToFile.ToDictionary(p => NormalizeContentId(p.Key), p => p.Value, StringComparer.OrdinalIgnoreCase);
        var path = Path.Combine(folder, ManifestFileName);
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(map));
        File.Move(temp, path, overwrite: true);
        return ToSet(folder, map);
    }

    /// <summary>Der gespeicherte Satz des Ordners; <c>null</c>, wenn noch keiner gespeichert ist, er unlesbar ist oder eine Datei fehlt.</summary>
    public static InlineImageSet? TryLoad(string folder)
    {
        var path = Path.Combine(folder, ManifestFileName);
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            var map = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path));
            if (map is null || map.Values.Any(f => !File.Exists(Path.Combine(folder, f))))
            {
                return null;
            }

            return ToSet(folder, new Dictionary<string, string>(map, StringComparer.OrdinalIgnoreCase));
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static InlineImageSet ToSet(string folder, IReadOnlyDictionary<string, string> contentIdToFile) => new()
    {
        Folder = folder,
        Urls = contentIdToFile.ToDictionary(
            p => p.Key,
            p => $"https://{VirtualHost}/{Uri.EscapeDataString(p.Value)}",
            StringComparer.OrdinalIgnoreCase),
    };
}
