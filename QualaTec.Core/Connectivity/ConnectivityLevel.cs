namespace QualaTec.Core.Connectivity;

/// <summary>Уровень связности для строки состояния.</summary>
public enum ConnectivityLevel
{
    /// <summary>
    /// Declared first, so an unset field defaults to Unknown.
    /// </summary>
    Unknown,
    Checking,
    Online,
    Offline
}
