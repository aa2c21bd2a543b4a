namespace DalroLia.Core.Modules;

/// <summary>Zusatzfunktionen, die sich ein- und ausschalten lassen.</summary>
public enum OptionalModule
{
    MicrosoftTenant,
    GoogleCalendar,
    WhatsAppCloud,
}

public static class OptionalModules
{
    /// <summary>
    /// Follows declaration order. A new module also needs a case in SettingKey, or that method
    /// throws for it.
    /// </summary>
    public static IReadOnlyList<OptionalModule> All { get; } = Enum.GetValues<OptionalModule>();

    /// <summary>Setting des Enabled-Flags: <c>module.&lt;id&gt;.enabled</c>.</summary>
    public static string SettingKey(OptionalModule module) => module switch
    {
        OptionalModule.MicrosoftTenant => "module.microsoft_tenant.enabled",
        OptionalModule.GoogleCalendar => "module.google_calendar.enabled",
        OptionalModule.WhatsAppCloud => "module.whatsapp_cloud.enabled",
        _ => throw new ArgumentOutOfRangeException(nameof(module)),
    };
}

/// <summary>Aktivierung der Zusatzfunktionen: eingeschaltet und eingerichtet.</summary>
public interface IModuleActivationService
{
    event Action<IReadOnlyList<ModuleStatus>>? ActiveModulesChanged;

    Task<IReadOnlyList<ModuleStatus>> GetStatusesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Active means enabled and also configured, as the interface summary states.
    /// </summary>
    Task<bool> IsActiveAsync(OptionalModule module, CancellationToken cancellationToken = default);

    Task SetEnabledAsync(OptionalModule module, bool enabled, CancellationToken cancellationToken = default);

    Task RefreshAsync(CancellationToken cancellationToken = default);
}

/// <summary>Ob ein Modul eingerichtet ist und ob es ohne eigene Einstellung eingeschaltet gilt (in der App).</summary>
public interface IModuleConfigurationProbe
{
    Task<bool> IsEnabledByDefaultAsync(OptionalModule module, CancellationToken cancellationToken = default);

    Task<bool> IsConfiguredAsync(OptionalModule module, CancellationToken cancellationToken = default);
}

/// <summary>Das gespeicherte Enabled-Flag; null, wenn keins gespeichert ist.</summary>
public interface IModuleEnabledStore
{
    /// <summary>
    /// Null tells "never stored" apart from an explicit false, so a stored false is not mistaken
    /// for a missing setting.
    /// </summary>
    Task<bool?> GetEnabledAsync(OptionalModule module, CancellationToken cancellationToken = default);

    Task SetEnabledAsync(OptionalModule module, bool enabled, CancellationToken cancellationToken = default);
}
