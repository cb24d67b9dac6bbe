namespace QualaTec.Core.Crm;

/// <summary>
/// Результат приёма учёта входов: учтён ли, что отвечено и упала ли связь.
/// </summary>
public sealed record UsageReport(bool Ok, string Message, bool TransportFailure);
