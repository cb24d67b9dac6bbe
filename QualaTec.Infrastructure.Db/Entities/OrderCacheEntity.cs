/*
 * Data-only row caching one order's fetched payload and several fields taken from it, scoped to an
 * office, with fetch and expiry times; it has no logic.
 */
using System;

namespace QualaTec.Infrastructure.Db.Entities;

public sealed class OrderCacheEntity
{
    public long Id { get; set; }
    public required string OrderNumber { get; set; }
    public string? Barcode { get; set; }
    public string? Status { get; set; }
    public string? RecipientMasked { get; set; }
    public decimal? AmountDue { get; set; }
    public bool IsReady { get; set; }
    public string? Shelf { get; set; }
    public string? Placement { get; set; }
    public string? OfficeCode { get; set; }
    public bool IsAtOffice { get; set; }
    /// <summary>
    /// Defaults to 1 when an initializer leaves it unset, the same default FittingOrderEntity uses.
    /// </summary>
    public int PlacesCount { get; set; } = 1;
    public required string PayloadJson { get; set; }
    public required string OfficeUuid { get; set; }
    public DateTime FetchedAt { get; set; }
    public DateTime ExpiresAt { get; set; }
    public bool IsTraining { get; set; }
}
