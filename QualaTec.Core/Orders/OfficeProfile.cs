/*
 * Office profile whose identifiers, code, city and display name are all optional and set once at
 * construction.
 */
namespace QualaTec.Core.Orders;

public sealed class OfficeProfile
{
    public string? Uuid { get; init; }
    public string? Code { get; init; }
    public string? City { get; init; }
    public string? EmployeeUuid { get; init; }
    public string? IndividualUuid { get; init; }
    public string? DisplayName { get; init; }
}
