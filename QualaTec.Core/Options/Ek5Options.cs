namespace QualaTec.Core.Options;

public sealed class Ek5Options
{
    public const string SectionName = "Ek5";

    public string Environment { get; set; } = "Production";
    public string GatewayUrl { get; set; } = "https://gateway.torrirel.ru";

    public string SsoRealmUrl { get; set; } = "https://sso-tech.torrirel.ru/auth/realms/torrirel_sso";

    /// <summary>
    /// This default must be replaced in configuration before login can work.
    /// </summary>
    public string OAuthClientId { get; set; } = "YOUR_OAUTH_CLIENT_ID";
    /// <summary>
    /// Origin and Referer are sent as headers, so they must match the host of OAuthRedirectUri.
    /// </summary>
    public string OAuthRedirectUri { get; set; } = "https://ek5.torrirel.ru/page/menuDeliveryNg#/";
    public string Origin { get; set; } = "https://ek5.torrirel.ru";
    public string Referer { get; set; } = "https://ek5.torrirel.ru/";
    public string AuthNodeUrl { get; set; } = "https://authnode.torrirel.ru";
    public string UserLang { get; set; } = "rus";
    public string UserLocale { get; set; } = "ru_RU";

    /// <summary>
    /// Address the status bar requests to tell whether the internet is reachable; any HTTP answer
    /// counts. EK5 reachability is checked the same way against <see cref="GatewayUrl"/>.
    /// </summary>
    public string InternetCheckUrl { get; set; } = "https://www.torrirel.ru/";
}
