namespace QualaTec.Core.Orders;

/// <summary>
/// Сравнение авиа и наземных тарифов по ответу SDK (минимальные расчётные сроки).
/// </summary>
public sealed record TariffAirSpeedAdvantage(
    int BestAirDays,
    int BestLandDays,
    int DaysSaved,
    string BestAirDurationLabel,
    string BestLandDurationLabel,
    string SampleAirTariffName);
