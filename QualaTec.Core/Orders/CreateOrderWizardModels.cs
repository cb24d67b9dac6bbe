/*
 * Defines the enums that drive the create-order wizard: scenario, current phase, sender kind,
 * dangerous-goods answer, chosen tariff and final outcome.
 */
namespace QualaTec.Core.Orders;

public enum CreateOrderScenarioKind
{
    /// <summary>
    /// Unspecified is value 0, so a default-initialized scenario reads as not yet chosen.
    /// </summary>
    Unspecified,

    /// <summary>Отправка посылки / забор корреспонденции.</summary>
    Order,

    /// <summary>Проконсультировать клиента с предоплаченным тарифом.</summary>
    Consultation
}

public enum CreateOrderPhase
{
    ChooseScenario,
    QualifySender,
    BlockedHasContract,
    BusinessLead,
    SafetyRefuse,
    SafetyRestrictions,
    MeasureEstimate,
    DestinationCity,
    TariffOffer,
    PackagingCalc,
    Upsell,
    FinalizeSummary,
    SenderByPhone,
    ReceiverByPhone,
    ConfirmMeasuresInsurance
}

public enum CreateOrderSenderKind
{
    None,
    PrivatePerson,
    Business,
    HasContract
}

public enum CreateOrderDangerousGoodsChoice
{
    Unspecified,
    None,
    AllowedClass9
}

/// <summary>
/// Compared with CreateOrderTariffListFilter, this enum adds None and Posylochka.
/// </summary>
public enum CreateOrderTariffChoice
{
    None,
    ExpressToDoor,
    EconomyToDoor,
    ToPickupPoint,
    Posylochka
}

/// <summary>
/// Values start at 1, so a default 0 matches no named outcome.
/// </summary>
public enum CreateOrderWizardOutcome
{
    CreateOrder = 1,
    RefuseCarriage,
    RedirectToEk5OrManager,
    BusinessLeadDone,
    ConsultationDone
}
