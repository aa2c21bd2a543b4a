/*
 * Loads the embedded German string table once, on first use, into a dictionary keyed by each data
 * element's name attribute. Get returns the text for a key, and Format fills placeholders using
 * the current culture.
 */
using System.Globalization;
using System.Xml.Linq;

namespace DalroLia.App.Services;

/// <summary>
/// Die Texte der App aus ihrer Zeichenkettentabelle (Strings/de-DE/Resources.resw, als Ressource
/// eingebettet). Ein fehlender Schlüssel liefert den Schlüssel selbst, damit er auffällt.
/// </summary>
public static class Strings
{
    private const string ResourceName = "DalroLia.App.Strings.de-DE.Resources.resw";

    /// <summary>
    /// Load runs only on the first access to Table.Value. With Lazy's default thread-safety mode,
    /// an exception thrown by Load is cached and rethrown on every later access.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<string, string>> Table = new(Load);

    public static string Get(string key) =>
        Table.Value.TryGetValue(key, out var value) ? value : key;

    /// <summary>
    /// For a missing key the key itself becomes the format string.
    /// </summary>
    public static string Format(string key, params object?[] args) =>
        string.Format(CultureInfo.CurrentCulture, Get(key), args);

    private static IReadOnlyDictionary<string, string> Load()
    {
        using var stream = typeof(Strings).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException("Zeichenkettentabelle fehlt: " + ResourceName);
        var table = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var data in XDocument.Load(stream).Root!.Elements("data"))
        {
            var name = (string?)data.Attribute("name");
            if (name is not null)
            {
                // When a name appears twice, the later entry wins. A data element without a value
                // child maps to an empty string.
                table[name] = (string?)data.Element("value") ?? string.Empty;
            }
        }

        return table;
    }
}
