namespace DalroLia.Core.Data;

/// <summary>
/// Verhindert, dass ein frisch aus der DB geladener Wert einen noch nicht
/// abgeschlossenen Speichervorgang überschreibt.
/// </summary>
public sealed class SettingToggleGate
{
    private bool _pending;

    public bool IsLoaded { get; private set; }

    public bool IsSaving { get; private set; }

    public bool Value { get; private set; }

    public void Load(bool storedValue)
    {
        // May run during a save; a successful CompleteSave still replaces this value with the
        // pending one.
        Value = storedValue;
        IsLoaded = true;
    }

    public bool TryBeginSave(bool requested)
    {
        // Refused before Load, while a save is running, or when nothing would change.
        if (!IsLoaded || IsSaving || requested == Value)
            return false;

        IsSaving = true;
        _pending = requested;
        return true;
    }

    /// <summary>
    /// A failed save keeps the old Value. Returns the value the UI should show.
    /// </summary>
    public bool CompleteSave(bool succeeded)
    {
        if (IsSaving && succeeded)
            Value = _pending;

        IsSaving = false;
        return Value;
    }
}
