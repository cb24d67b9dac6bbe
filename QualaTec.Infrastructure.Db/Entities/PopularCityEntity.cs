/*
 * Data-only row holding a usage count and last use time for one city per office; it carries no
 * update logic of its own.
 */
using System;

namespace QualaTec.Infrastructure.Db.Entities;

public sealed class PopularCityEntity
{
    public long Id { get; set; }
    public required string CityUuid { get; set; }
    public required string CityName { get; set; }
    public string? ShortName { get; set; }
    public int UsageCount { get; set; }
    public DateTime LastUsedAt { get; set; }
    public required string OfficeUuid { get; set; }
    public bool IsTraining { get; set; }
}
