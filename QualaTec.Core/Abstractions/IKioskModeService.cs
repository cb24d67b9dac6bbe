using System;

namespace QualaTec.Core.Abstractions;

/// <summary>Режим стойки самообслуживания (2-й монитор, PIN-выход). Реализация — Desktop (KioskModeService).</summary>
public interface IKioskModeService
{
    bool IsKioskMode { get; }

    event EventHandler? KioskModeChanged;

    void EnterKioskMode();

    /// <summary>
    /// Returns true only when the PIN is accepted and kiosk mode is left.
    /// </summary>
    bool TryExitKioskMode(string? pin);
}
