namespace DalroLia.Core.Email.Push;

/// <summary>
/// Wartezeit vor dem nächsten Verbindungsversuch: verdoppelt sich mit jedem Fehlschlag bis zur Obergrenze,
/// nach einer gelungenen Verbindung beginnt sie wieder von vorn.
/// </summary>
public sealed class ReconnectBackoff
{
    private readonly TimeSpan _initial;
    private readonly TimeSpan _max;
    private TimeSpan _next;

    public ReconnectBackoff(TimeSpan initial, TimeSpan max)
    {
        _initial = initial;
        _max = max;
        _next = initial;
    }

    /// <summary>2 Sekunden, verdoppelt bis höchstens 5 Minuten.</summary>
    public static ReconnectBackoff Default() => new(TimeSpan.FromSeconds(2), TimeSpan.FromMinutes(5));

    /// <summary>Die nächste Wartezeit; jede weitere ist doppelt so lang.</summary>
    public TimeSpan Next()
    {
        var current = _next;
        // The wait is capped at _max. With Default the waits are 2, 4, 8, 16, 32, 64, 128, 256 s,
        // then 300 s for every later failure.
        var doubled = TimeSpan.FromTicks(Math.Min(_max.Ticks, current.Ticks * 2));
        _next = doubled;
        return current;
    }

    public void Reset() => _next = _initial;
}
