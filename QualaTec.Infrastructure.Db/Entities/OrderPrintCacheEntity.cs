/*
 * Data-only row caching a PDF byte array per order, office and template, with fetch and expiry
 * times and a training flag.
 */
using System;

namespace QualaTec.Infrastructure.Db.Entities;

public sealed class OrderPrintCacheEntity
{
    public long Id { get; set; }
    public required string OrderNumber { get; set; }
    public required string OfficeUuid { get; set; }
    public required string Template { get; set; }
    public required byte[] PdfBytes { get; set; }
    public DateTime FetchedAt { get; set; }
    public DateTime ExpiresAt { get; set; }
    public bool IsTraining { get; set; }
}
