/*
 * Data-only row storing a login with an optional protected password string and its last-used and
 * update times.
 */
using System;

namespace QualaTec.Infrastructure.Db.Entities;

public sealed class SavedAccountEntity
{
    public long Id { get; set; }
    public required string Login { get; set; }
    public string? ProtectedPassword { get; set; }
    public DateTime LastUsedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public bool IsTraining { get; set; }
}
