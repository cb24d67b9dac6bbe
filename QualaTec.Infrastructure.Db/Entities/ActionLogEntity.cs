/*
 * Data-only row recording one action's outcome for a user; it holds no logic and links back to its
 * user through a nullable navigation.
 */
using System;

namespace QualaTec.Infrastructure.Db.Entities;

public sealed class ActionLogEntity
{
    public long Id { get; set; }
    public DateTime CreatedAt { get; set; }
    public int UserId { get; set; }
    public required string Action { get; set; }
    public string? OrderNumber { get; set; }
    public bool Success { get; set; }
    public int? HttpStatus { get; set; }
    public string? Message { get; set; }
    public string? DetailsJson { get; set; }
    public bool IsTraining { get; set; }

    public UserEntity? User { get; set; }
}
