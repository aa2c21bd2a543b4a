using DalroLia.Core.Modules;

namespace DalroLia.App.Services;

/// <summary>Reihenfolge, ausgeblendete Einträge und Webmodule der Modulnavigation.</summary>
public sealed class ModuleLayoutState
{
    public required IReadOnlyList<string> Order { get; init; }

    public required IReadOnlyList<WebModule> WebModules { get; init; }

    public required IReadOnlySet<string> Hidden { get; init; }

    public bool IsHidden(string tag) => Hidden.Contains(tag);
}

/// <summary>Regeln der Modulnavigation: die eingebauten Module und das Verschieben eines Eintrags.</summary>
public static class ModuleLayout
{
    /// <summary>Eingebaute Module in ihrer Grundreihenfolge.</summary>
    public static IReadOnlyList<string> BuiltInTags { get; } =
        ["teams", "whatsapp", "calendar", "books", "omers", "mappe", "selleno", "bulk"];

    /// <summary>Eingebaute Module, die hier ein- und ausgeblendet werden (die übrigen schaltet die Modulaktivierung).</summary>
    public static IReadOnlySet<string> HideableBuiltInTags { get; } =
        new HashSet<string>(["books", "omers", "mappe", "selleno", "bulk"], StringComparer.Ordinal);

    /// <summary>Ohne gespeicherte Wahl ausgeblendet: Serienmail ist ein Zusatzmodul.</summary>
    public static IReadOnlySet<string> HiddenByDefault { get; } = new HashSet<string>(["bulk"], StringComparer.Ordinal);

    /// <summary>Die Reihenfolge mit dem Eintrag um <paramref name="delta"/> Plätze verschoben (am Rand begrenzt).</summary>
    public static IReadOnlyList<string> Move(IReadOnlyList<string> order, string tag, int delta)
    {
        var list = order.ToList();
        var from = list.IndexOf(tag);
        if (from < 0)
        {
            return list;
        }

        var to = Math.Clamp(from + delta, 0, list.Count - 1);
        list.RemoveAt(from);
        list.Insert(to, tag);
        return list;
    }

    /// <summary>Der Host einer Adresse zur Anzeige; eine unlesbare Adresse bleibt, wie sie ist.</summary>
    public static string Host(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.Host : url;
}

/// <summary>
/// Speichert die Modulnavigation als Klartext-Einstellungen: <c>nav.order</c> und <c>nav.hidden</c>
/// (Tags, kommagetrennt) und <c>nav.webModules</c> (JSON der Webmodule).
/// </summary>
public sealed class ModuleLayoutStore
{
    private const string OrderKey = "nav.order";
    private const string HiddenKey = "nav.hidden";
    private const string WebModulesKey = "nav.webModules";

    private readonly Func<string, Task<string?>> _get;
    private readonly Func<string, string, Task> _save;

    public ModuleLayoutStore(Func<string, Task<string?>> get, Func<string, string, Task> save)
    {
        _get = get;
        _save = save;
    }

    /// <summary>Gespeicherte Reihenfolge; fehlende Module hinten angefügt, verschwundene weggelassen.</summary>
    public async Task<ModuleLayoutState> LoadAsync()
    {
        var modules = WebModules.Parse(await _get(WebModulesKey).ConfigureAwait(false));
        var known = ModuleLayout.BuiltInTags.Concat(modules.Select(WebModules.NavTag)).ToList();
        var saved = Split(await _get(OrderKey).ConfigureAwait(false));
        var order = saved.Where(known.Contains).Distinct().Concat(known.Where(tag => !saved.Contains(tag))).ToList();
        var hiddenText = await _get(HiddenKey).ConfigureAwait(false);
        var hidden = hiddenText is null
            ? new HashSet<string>(ModuleLayout.HiddenByDefault, StringComparer.Ordinal)
            : new HashSet<string>(Split(hiddenText), StringComparer.Ordinal);
        return new ModuleLayoutState { Order = order, WebModules = modules, Hidden = hidden };
    }

    public Task SaveOrderAsync(IReadOnlyList<string> order) => _save(OrderKey, string.Join(',', order));

    public async Task SetHiddenAsync(string tag, bool hidden)
    {
        var state = await LoadAsync().ConfigureAwait(false);
        var set = new HashSet<string>(state.Hidden, StringComparer.Ordinal);
        if (hidden)
        {
            set.Add(tag);
        }
        else
        {
            set.Remove(tag);
        }

        await _save(HiddenKey, string.Join(',', set)).ConfigureAwait(false);
    }

    /// <summary>Legt ein Webmodul an oder ersetzt das mit derselben Id.</summary>
    public async Task UpsertWebModuleAsync(WebModule module)
    {
        var modules = WebModules.Parse(await _get(WebModulesKey).ConfigureAwait(false)).ToList();
        var index = modules.FindIndex(m => m.Id == module.Id);
        if (index >= 0)
        {
            modules[index] = module;
        }
        else
        {
            modules.Add(module);
        }

        await _save(WebModulesKey, WebModules.Serialize(modules)).ConfigureAwait(false);
    }

    /// <summary>Entfernt das Webmodul hinter einem Navigations-Tag samt seinem Platz in der Reihenfolge.</summary>
    public async Task RemoveWebModuleAsync(string tag)
    {
        var id = WebModules.IdFromTag(tag);
        var modules = WebModules.Parse(await _get(WebModulesKey).ConfigureAwait(false)).Where(m => m.Id != id);
        await _save(WebModulesKey, WebModules.Serialize(modules)).ConfigureAwait(false);
        var order = Split(await _get(OrderKey).ConfigureAwait(false)).Where(t => t != tag);
        await _save(OrderKey, string.Join(',', order)).ConfigureAwait(false);
    }

    private static List<string> Split(string? text) =>
        (text ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
}
