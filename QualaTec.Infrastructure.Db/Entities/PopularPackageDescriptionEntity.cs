using System;

namespace QualaTec.Infrastructure.Db.Entities;

/// <summary>
/// Кэш названий вложения с числом выдач. Нужен для операций без скана ШК (возврат).
/// </summary>
public sealed class PopularPackageDescriptionEntity
{
    public long Id { get; set; }

    /// <summary>
    /// Нормализованный ключ: trim + lower.
    /// Уникален вместе с <see cref="OfficeUuid"/>.
    /// Example: "  Kids Shoes " and "kids shoes" share the key "kids shoes", while Description
    /// keeps the text recorded last, trimmed.
    /// </summary>
    public required string DescriptionKey { get; set; }

    /// <summary>Исходный текст как его ввёл оператор.</summary>
    public required string Description { get; set; }

    public int UsageCount { get; set; }
    public DateTime LastUsedAt { get; set; }
    public required string OfficeUuid { get; set; }
    public bool IsTraining { get; set; }
}
