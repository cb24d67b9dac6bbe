namespace QualaTec.Core.Abstractions;

/// <summary>
/// Контекст тренировочного режима для кассовых операций.
/// Реализация в UI-слое — сервис зависит только от абстракции.
/// </summary>
public interface ITrainingModeContext
{
    /// <summary>В тренировочном режиме кассы. false — боевой режим.</summary>
    bool IsTraining { get; }

    /// <summary>Включить или выключить тренировочный режим.</summary>
    void SetIsTraining(bool isTraining);
}
