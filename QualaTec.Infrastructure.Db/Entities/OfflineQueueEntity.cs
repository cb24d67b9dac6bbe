/*
 * Data-only row describing a stored request body for an endpoint, with an attempt counter, last
 * error text and a nullable processed time.
 */
using System;

namespace QualaTec.Infrastructure.Db.Entities;

public sealed class OfflineQueueEntity
{
    public long Id { get; set; }
    public DateTime CreatedAt { get; set; }
    public required string Endpoint { get; set; }
    public required string RequestJson { get; set; }
    public int Attempts { get; set; }
    public string? LastError { get; set; }
    public DateTime? ProcessedAt { get; set; }
    public bool IsTraining { get; set; }
}
