using System.Text.Json.Serialization;

namespace QualaTec.Core.Orders;

/// <summary>
/// SuperAppCode is first, so it is the default issue method.
/// </summary>
public enum IssueMethod
{
    /// <summary>Код из приложения TORRIREL Суперапп.</summary>
    SuperAppCode,

    /// <summary>TORRIREL ID (как в IntOffice).</summary>
    TorrirelId,

    /// <summary>Паспорт клиента.</summary>
    Passport
}
