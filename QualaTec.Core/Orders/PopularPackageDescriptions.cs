/*
 * Provides the default list of package descriptions and the key used to compare descriptions
 * regardless of case and surrounding spaces.
 */
namespace QualaTec.Core.Orders;

/// <summary>Запись списка в окне редактирования (имя из реестра или новое).</summary>
public sealed class PopularPackageDescription
{
    public required string Description { get; init; }
    public bool CanRemove { get; init; }
}

/// <summary>Базовый реестр описаний.</summary>
public static class PopularPackageDescriptionDefaults
{
    public static readonly IReadOnlyList<string> Values =
    [
        "Одежда",
        "Документы",
        "Обувь",
        "Косметика",
        "Электроника",
        "Книги",
        "Игрушки",
        "Посуда",
        "Запчасти",
        "Бытовая техника"
    ];

    /// <summary>
    /// Null or blank text yields an empty key. Otherwise trimming and invariant lower-casing make "
    /// Обувь " and "обувь" the same key.
    /// </summary>
    public static string NormalizeKey(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return string.Empty;

        return text.Trim().ToLowerInvariant();
    }
}
