/*
 * Contract that loads the command palette's entries in one asynchronous call.
 */
namespace DalroLia.Core.Email;

/// <summary>Einträge der Befehlspalette.</summary>
public interface ICommandPaletteService
{
    Task<IReadOnlyList<PaletteItem>> LoadAsync(CancellationToken cancellationToken = default);
}
