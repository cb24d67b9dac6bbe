using QualaTec.Core.Abstractions;

namespace QualaTec.App.Services;

/// <summary>Рабочий или учебный режим; переключает оболочка, данные Db хранятся по режимам.</summary>
public sealed class TrainingModeContext : ITrainingModeContext
{
    public bool IsTraining { get; private set; }

    public void SetIsTraining(bool isTraining) => IsTraining = isTraining;
}
