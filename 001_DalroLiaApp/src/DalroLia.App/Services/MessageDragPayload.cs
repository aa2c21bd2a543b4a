using DalroLia.Core.Email;
using Windows.ApplicationModel.DataTransfer;

namespace DalroLia.App.Services;

/// <summary>
/// Schreibt und liest den internen Mail-Verschiebe-Drag. Fehlt die eigene
/// Property, gilt die Nutzlast des aktiven Drags.
/// </summary>
internal static class MessageDragPayload
{
    private const string DataFormat = "DalroLia.MessageDrag";

    public static void Write(DataPackage package, string payload)
    {
        // Die Nutzlast wird als aktiver Drag gemerkt, falls das Ziel die
        // Property nicht lesen kann.
        MessageDrag.Begin(payload);
        package.RequestedOperation = DataPackageOperation.Copy | DataPackageOperation.Move;
        // Add on an existing key throws, so an earlier value for this format is removed first.
        var properties = package.Properties;
        if (properties.ContainsKey(DataFormat))
            properties.Remove(DataFormat);

        properties.Add(DataFormat, payload);
        package.SetText(payload);
    }

    public static string? Read(DataPackageView view)
    {
        try
        {
            // The property is used only if it parses to at least one entry. Otherwise the active
            // drag is tried.
            if (view.Properties.TryGetValue(DataFormat, out var value)
                && value is string text
                && MessageDrag.Parse(text).Count > 0)
            {
                return text;
            }
        }
        catch (Exception)
        {
            // Ohne lesbare Property gilt der aktive Drag.
        }

        // When the active payload yields no entries either, there is nothing to drop.
        return MessageDrag.Parse(MessageDrag.ActivePayload).Count <= 0
            ? null
            : MessageDrag.ActivePayload;
    }
}
