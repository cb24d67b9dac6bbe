/*
 * Holds the mutable state of a multi-step order-creation wizard up to the point where an
 * acceptance is created. It covers the chosen phase, scenario and sender kind, contact details,
 * cargo checks, tariff and extra-service choices, the size and weight estimate, packaging, party
 * details and the acceptance office. String members start as empty strings, and only the codes and
 * ids marked nullable can be null. HasProgress reduces this state to a single answer: whether the
 * draft differs from a fresh start in any of the signals it checks.
 */
namespace QualaTec.Core.Orders;

/// <summary>Черновик мастера: многошаг до создания приёмки (без фиксации «оформлен в amoCRM»).</summary>
public sealed class CreateOrderWizardDraftState
{
    public CreateOrderPhase Phase { get; set; }
    public CreateOrderScenarioKind Scenario { get; set; } = CreateOrderScenarioKind.Unspecified;
    public CreateOrderSenderKind SenderKind { get; set; } = CreateOrderSenderKind.None;
    public bool BusinessLeadPassed { get; set; }
    public string LeadContactName { get; set; } = string.Empty;
    public string LeadPhone { get; set; } = string.Empty;
    public string LeadOrganization { get; set; } = string.Empty;
    public string ClientContactName { get; set; } = string.Empty;
    public string ClientPhone { get; set; } = string.Empty;
    public string ConsultationCloseReason { get; set; } = string.Empty;

    /// <summary>
    /// True as soon as any one listed signal leaves its default: the phase is past ChooseScenario,
    /// a scenario, sender, tariff or EK5 tariff code is chosen, a cargo check or visual estimate is
    /// done, or a description, receiver city or weight is non-blank. Whitespace-only text counts as
    /// empty. Other members, such as lead or client contacts, party details and prices, are not
    /// checked, so a draft with only LeadPhone filled reports false.
    /// </summary>
    public bool HasProgress =>
        Phase != CreateOrderPhase.ChooseScenario
        || Scenario != CreateOrderScenarioKind.Unspecified
        || SenderKind != CreateOrderSenderKind.None
        || ForbiddenCargoChecked
        || !string.IsNullOrWhiteSpace(PackageDescription)
        || VisualEstimateDone
        || !string.IsNullOrWhiteSpace(ReceiverCityUuid)
        || !string.IsNullOrWhiteSpace(EstimatedWeightKg)
        || SelectedTariff != CreateOrderTariffChoice.None
        || !string.IsNullOrWhiteSpace(SelectedEk5TariffCode);

    // запрет + описание + спец-товары
    public bool ForbiddenCargoChecked { get; set; }
    public string PackageDescription { get; set; } = string.Empty;
    public CreateOrderDangerousGoodsChoice DangerousGoodsChoice { get; set; } = CreateOrderDangerousGoodsChoice.Unspecified;
    public bool UnpackagedFood { get; set; }
    public string RefuseReason { get; set; } = string.Empty;

    // тариф и дополнительные услуги
    public CreateOrderTariffChoice SelectedTariff { get; set; } = CreateOrderTariffChoice.None;
    /// <summary>
    /// The nullable EK5 codes and the city uuid are treated the same when null or blank, both by
    /// HasProgress and by callers that use IsNullOrWhiteSpace.
    /// </summary>
    public string? SelectedEk5TariffCode { get; set; }
    public string? SelectedEk5TariffModeCode { get; set; }
    public string? SelectedEk5GeneralServiceId { get; set; }
    public string SelectedEk5TariffName { get; set; } = string.Empty;
    /// <summary>
    /// Starts at 0 until a tariff is priced; zero is not distinguished from "not priced" here.
    /// </summary>
    public decimal SelectedDeliveryCost { get; set; }
    public CreateOrderTariffListFilter TariffListFilter { get; set; }
    public bool OfferedDoorFirst { get; set; }
    public bool NamedTariffOptionsWithPrice { get; set; }
    public bool EmphasizedSpeedAndMode { get; set; }
    public bool OnlyPosylochkaOffer { get; set; }

    // оценка габаритов и веса
    public bool VisualEstimateDone { get; set; }
    public string? ReceiverCityUuid { get; set; }
    public string? ReceiverCityEk4Code { get; set; }
    public string ReceiverCityName { get; set; } = string.Empty;
    public string ReceiverCityQuery { get; set; } = string.Empty;
    /// <summary>
    /// Weight and dimensions are kept as the raw text typed in and are not parsed or validated
    /// here, so "1,5" and "abc" are both stored as given.
    /// </summary>
    public string EstimatedWeightKg { get; set; } = string.Empty;
    public string EstimatedLengthCm { get; set; } = string.Empty;
    public string EstimatedWidthCm { get; set; } = string.Empty;
    public string EstimatedHeightCm { get; set; } = string.Empty;
    public string ApproximatePrice { get; set; } = string.Empty;
    public string FinalPrice { get; set; } = string.Empty;

    // дополнительные услуги до расчёта
    public bool OfferInsurance { get; set; }
    public string InsuranceDeclineReason { get; set; } = string.Empty;
    public bool OfferSms { get; set; }
    public bool OfferSignaturePhoto { get; set; }
    public bool OfferInventory { get; set; }
    public string DeclaredCostText { get; set; } = string.Empty;
    /// <summary>
    /// Starts as an empty list, and each entry is one chosen extra identified by alias. The list is
    /// replaceable through the setter, so callers that keep a reference may see it swapped.
    /// </summary>
    public List<CreateOrderDraftExtraSelection> SelectedPackagingExtras { get; set; } = new();

    // упаковка (необязательный шаг)
    public string? SelectedPackagePresetCode { get; set; }
    public bool BrandedPackagingOffered { get; set; }
    public bool ExactMeasuresEntered { get; set; }

    // реквизиты сторон
    public string PartySenderPhone { get; set; } = string.Empty;
    public string PartySenderFullName { get; set; } = string.Empty;
    /// <summary>
    /// The contragent id and the two search flags are set independently; nothing in this class
    /// keeps them consistent with each other.
    /// </summary>
    public string? PartySenderContragentId { get; set; }
    public bool PartySenderResolvedFromSearch { get; set; }
    public bool PartySenderSearchDone { get; set; }
    public string PartySenderPassportSeries { get; set; } = string.Empty;
    public string PartySenderPassportNumber { get; set; } = string.Empty;
    public string PartyReceiverPhone { get; set; } = string.Empty;
    public string PartyReceiverFullName { get; set; } = string.Empty;
    public string? PartyReceiverContragentId { get; set; }
    public bool PartyReceiverResolvedFromSearch { get; set; }
    public bool PartyReceiverSearchDone { get; set; }

    // финализация — офис приёма
    public string FinalizeDoorAddress { get; set; } = string.Empty;
    public string FinalizePickupOfficeCode { get; set; } = string.Empty;
    public string FinalizePickupOfficeName { get; set; } = string.Empty;
    public string FinalizePickupOfficeQuery { get; set; } = string.Empty;
    public string? FinalizePickupOfficeUuid { get; set; }

    // визитка
    public bool BusinessCardOffered { get; set; }
}

/// <summary>
/// One chosen extra service in the draft: an alias plus an optional parameter value. It has the
/// same two members as OrderAdditionalServiceSelection, but it is mutable.
/// </summary>
public sealed class CreateOrderDraftExtraSelection
{
    public string Alias { get; set; } = string.Empty;
    public string? ParameterValue { get; set; }
}
