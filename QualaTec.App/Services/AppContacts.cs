namespace QualaTec.App.Services;

/// <summary>Контакты поставщика для About и обращений к поставщику.</summary>
public static class AppContacts
{
    /// <summary>
    /// Shown values for the About screen; PhoneDisplay and PhoneUri must be the same number in two
    /// formats.
    /// </summary>
    public const string CompanyName = "Example Vendor";

    public const string PhoneDisplay = "8 (3000) 000-000";

    /// <summary>Номер для подстановки в <c>tel:</c> в формате E.164.</summary>
    public const string PhoneUri = "tel:+73000000000";

    public const string Email = "support@vendor.example";

    public const string WebsiteDisplay = "vendor.example";

    public const string WebsiteUrl = "https://vendor.example";

    public const string ProductPageDisplay = "vendor.example/qualatec";

    public const string ProductPageUrl = "https://vendor.example/qualatec";
}
