namespace QualaTec.Core.Cashbox;

/// <summary>Состояние кассовой смены точки.</summary>
public enum CashierShiftStatus
{
    /// <summary>
    /// Unknown is declared first, so it is the default value of an unset field.
    /// </summary>
    Unknown,
    Checking,
    Open,
    Closed,
    Error
}
