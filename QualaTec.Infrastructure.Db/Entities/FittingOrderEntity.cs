/*
 * Data-only row for one order tied to an office and a user, with amount, shelf and payment flags;
 * it holds no logic.
 */
using System;

namespace QualaTec.Infrastructure.Db.Entities;

public sealed class FittingOrderEntity
{
    public long Id { get; set; }
    public required string OrderNumber { get; set; }
    public string? Barcode { get; set; }
    public required string Ek5Status { get; set; }
    public string? RecipientMasked { get; set; }
    public decimal? AmountDue { get; set; }
    public string? Shelf { get; set; }
    /// <summary>
    /// Defaults to 1 when an initializer leaves it unset, so an unset count reads 1 rather than 0.
    /// </summary>
    public int PlacesCount { get; set; } = 1;
    public required string OfficeUuid { get; set; }
    public int UserId { get; set; }
    public DateTime AddedAt { get; set; }
    public bool IsTraining { get; set; }
    public bool PendingCodPayment { get; set; }
}
