using QualaTec.Core.Connectivity;
using System;
using System.Threading.Tasks;

namespace QualaTec.Core.Abstractions;

/// <summary>
/// Статус связности с внешним интернетом и EK5 для global status bar.
/// Unknown — ещё не проверяли; Checking — идёт проверка; Online/Offline — результат.
/// </summary>
public interface IConnectivityService
{
    /// <summary>
    /// Both levels read Unknown until the first check finishes and Checking while a check runs.
    /// </summary>
    ConnectivityLevel InternetStatus { get; }
    ConnectivityLevel Ek5Status { get; }

    /// <summary>
    /// The labels are display text for the status bar; read them again after StateChanged fires.
    /// </summary>
    string InternetLabel { get; }
    string Ek5Label { get; }

    /// <summary>Сработал при смене InternetStatus или Ek5Status.</summary>
    event EventHandler StateChanged;

    /// <summary>Запустить фоновый цикл проверки статусов.</summary>
    void Start();

    /// <summary>Остановить фоновый цикл.</summary>
    void Stop();

    /// <summary>Немедленно перепроверить обе цели независимо от истечения интервала.</summary>
    Task RefreshAsync(System.Threading.CancellationToken ct = default);
}
