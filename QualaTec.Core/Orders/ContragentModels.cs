/*
 * Request and result shapes for contragent work: an autocomplete query by phone digits within a
 * city, the suggestion it returns, and the request and result for creating an individual
 * recipient. They hold no logic. Required members must be set in the object initializer, and
 * optional ones stay null when not given.
 */
namespace QualaTec.Core.Orders;

/// <summary>Запрос автокомплита контрагента по телефону в городе.</summary>
public sealed class ContragentAutocompleteRequest
{
    /// <summary>Национальные цифры телефона (без 7/8).</summary>
    public required string PhoneDigits { get; init; }

    public required string CityUuid { get; init; }

    public ContragentClientType ClientType { get; init; }

    /// <summary>
    /// Defaults to 30 when the caller does not set it.
    /// </summary>
    public int Limit { get; init; } = 30;
}

/// <summary>Найденный контрагент для подстановки в визард.</summary>
public sealed class ContragentSuggestion
{
    public required string ContragentId { get; init; }

    public required string ContragentName { get; init; }

    public string? PrimaryPhone { get; init; }

    public string? PassportSeries { get; init; }

    public string? PassportNumber { get; init; }
}

/// <summary>Новое физлицо-получатель.</summary>
public sealed class CreateIndividualContragentRequest
{
    public required string Name { get; init; }

    public required string PhoneNationalDigits { get; init; }

    public string? CityEk4Code { get; init; }

    public string? CityName { get; init; }
}

public sealed class CreateIndividualContragentResult
{
    public required string ContragentId { get; init; }
}
