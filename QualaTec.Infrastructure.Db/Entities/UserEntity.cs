/*
 * Data-only user row with optional office details, login and sync times, and navigations to one
 * gateway token and many action logs.
 */
using System;
using System.Collections.Generic;

namespace QualaTec.Infrastructure.Db.Entities;

public sealed class UserEntity
{
    public int Id { get; set; }
    public required string Email { get; set; }
    public string? DisplayName { get; set; }
    public string? OfficeUuid { get; set; }
    public string? OfficeCode { get; set; }
    public string? OfficeCity { get; set; }

    public string? CookieJarPath { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? LastLoginAt { get; set; }
    public DateTime? LastWarehouseSyncAt { get; set; }
    public bool IsTraining { get; set; }

    public GatewayTokenEntity? GatewayToken { get; set; }
    /// <summary>
    /// Starts as an empty list so code can add logs without first checking for null.
    /// </summary>
    public ICollection<ActionLogEntity> ActionLogs { get; set; } = new List<ActionLogEntity>();
}
