using QualaTec.Core.Abstractions;
using QualaTec.Core.Kiosk;

namespace QualaTec.App.Services;

/// <summary>Режим стойки самообслуживания: вход из шапки, выход только по PIN (<see cref="KioskConstants.ExitPin"/>).</summary>
public sealed class KioskModeService : IKioskModeService
{
    public bool IsKioskMode { get; private set; }

    public event EventHandler? KioskModeChanged;

    public void EnterKioskMode()
    {
        if (IsKioskMode)
            return;

        IsKioskMode = true;
        KioskModeChanged?.Invoke(this, EventArgs.Empty);
    }

    public bool TryExitKioskMode(string? pin)
    {
        if (!IsKioskMode || pin != KioskConstants.ExitPin)
            return false;

        IsKioskMode = false;
        KioskModeChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }
}
