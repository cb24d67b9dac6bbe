/*
 * Data-only row keeping a serialized draft state per user and office, with an integer phase and
 * its last update time.
 */
using System;

namespace QualaTec.Infrastructure.Db.Entities;

public sealed class CreateOrderDraftEntity
{
    public long Id { get; set; }
    public int UserId { get; set; }
    public required string OfficeUuid { get; set; }
    public bool IsTraining { get; set; }
    public int Phase { get; set; }
    public DateTime UpdatedAt { get; set; }
    public required string StateJson { get; set; }
}
