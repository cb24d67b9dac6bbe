using Microsoft.Extensions.Configuration;
using QualaTec.Core.Abstractions;
using QualaTec.Core.Kiosk;

namespace QualaTec.App.Services;

/// <summary>Режим стойки самообслуживания: вход из шапки, выход только по PIN из настройки <see cref="KioskConstants.ExitPinSetting"/>.</summary>
public sealed class KioskModeService(IConfiguration configuration) : IKioskModeService
{
    /// <summary>
    /// The mode changes only through the two methods below.
    /// </summary>
    public bool IsKioskMode { get; private set; }

    public event EventHandler? KioskModeChanged;

    public void EnterKioskMode()
    {
        // Entering twice raises KioskModeChanged only once.
        if (IsKioskMode)
            return;

        IsKioskMode = true;
        KioskModeChanged?.Invoke(this, EventArgs.Empty);
    }

    public bool TryExitKioskMode(string? pin)
    {
        // The PIN is read from configuration on every call and compared as an exact,
        // case-sensitive string.
        if (!IsKioskMode || pin != configuration[KioskConstants.ExitPinSetting])
            return false;

        IsKioskMode = false;
        KioskModeChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }
}
