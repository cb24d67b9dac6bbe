namespace QualaTec.Core.Crm;

/// <summary>
/// Источник идентификаторов ПВЗ и кассира для CRM Plus.
/// </summary>
public interface ILicenseIdentitySource
{
    /// <summary>
    /// The point and cashier identifiers come back together in one LicenseIdentity.
    /// </summary>
    Task<LicenseIdentity> LoadAsync(CancellationToken cancellationToken = default);
}
