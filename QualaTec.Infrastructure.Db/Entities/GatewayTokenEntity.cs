/*
 * Data-only row pairing a token string with its user, obtain time and expiry time.
 */
using System;

namespace QualaTec.Infrastructure.Db.Entities;

public sealed class GatewayTokenEntity
{
    public int UserId { get; set; }
    public required string Token { get; set; }
    public DateTime ExpiresAt { get; set; }
    public DateTime ObtainedAt { get; set; }

    public UserEntity? User { get; set; }
}
