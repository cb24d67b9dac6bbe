/*
 * Carries the input for creating an order and the outcome of that attempt as two init-only
 * classes. The request holds cities, offices, contacts, payer choice, parcel size and weight,
 * declared cost and selected services; the result reports success with an optional order number,
 * id, message and alerts.
 */
namespace QualaTec.Core.Orders;

public sealed class OrderCreateRequest
{
    public required string TariffTypeCode { get; init; }
    public required string SenderCityUuid { get; init; }
    public required string SenderOfficeUuid { get; init; }
    public required string ReceiverCityUuid { get; init; }
    public string? SenderContragentId { get; init; }
    public required string SenderName { get; init; }
    public required string SenderPhoneDigits { get; init; }
    public string? SenderPassportSeries { get; init; }
    public string? SenderPassportNumber { get; init; }
    public string? ReceiverContragentId { get; init; }
    public required string ReceiverName { get; init; }
    public required string ReceiverPhoneDigits { get; init; }
    public bool ReceiverToDoor { get; init; }
    public string? ReceiverDoorAddress { get; init; }
    public string? ReceiverOfficeUuid { get; init; }
    public string? Note { get; init; }
    public OrderPayerKind PayerKind { get; init; }
    public string? PayerContractId { get; init; }
    public required decimal WeightKg { get; init; }
    public decimal LengthCm { get; init; }
    public decimal WidthCm { get; init; }
    public decimal HeightCm { get; init; }
    public decimal? DeclaredCost { get; init; }
    /// <summary>
    /// This and the service list below default to an empty string and an empty array, so a request
    /// that sets neither holds empty values rather than null.
    /// </summary>
    public string PackageDescription { get; init; } = string.Empty;
    public IReadOnlyList<OrderAdditionalServiceSelection> AdditionalServices { get; init; }
        = Array.Empty<OrderAdditionalServiceSelection>();
}

public sealed class OrderCreateResult
{
    public required bool Success { get; init; }
    public string? OrderNumber { get; init; }
    public string? OrderId { get; init; }
    public string? Message { get; init; }
    public IReadOnlyList<string> Alerts { get; init; } = Array.Empty<string>();
}
