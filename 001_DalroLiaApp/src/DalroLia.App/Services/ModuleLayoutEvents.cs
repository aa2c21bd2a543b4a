namespace DalroLia.App.Services;

/// <summary>Leichter Bus für Änderungen an der Modulanordnung.</summary>
public static class ModuleLayoutEvents
{
    public static event Action? Changed;

    /// <summary>
    /// Handlers run synchronously on the raising thread. Because the event is static, subscribers
    /// stay referenced until they unsubscribe.
    /// </summary>
    public static void Raise() => Changed?.Invoke();
}
