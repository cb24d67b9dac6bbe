/*
 * Feeds fixed HTML, redirect URLs and JSON bodies to the parsers for SSO login pages, the
 * check-login profile and the code-confirmation endpoints. It then checks the fields each parser
 * extracts. No network or services are involved: the SSO parser is called as an instance and the
 * others statically.
 */
using QualaTec.Infrastructure.Ek5.Auth;
using QualaTec.Infrastructure.Ek5.Orders;

namespace QualaTec.Tests;

public sealed class SsoFormParserTests
{
    /// <summary>
    /// The page address against which relative form actions are resolved.
    /// </summary>
    private const string PageUrl = "https://sso.test/auth/realms/torrirel_sso/protocol/openid-connect/auth?client_id=ek5";

    [Fact]
    public void ReadsLoginPage()
    {
        const string html = """
            <html><body>
            <form id="kc-form-login" action="/auth/realms/torrirel_sso/login-actions/authenticate?session_code=s1" method="post">
              <input type="hidden" name="credentialId" value="c1">
              <input name="username" type="text"><input name="password" type="password">
            </form>
            <span id="input-error">Неверное имя пользователя или пароль.</span>
            </body></html>
            """;

        // A password page is not an OTP page. The root-relative action is resolved against the
        // page's host, hidden inputs are kept by name, and the error comes from the input-error
        // span.
        var page = new SsoFormParser().ParsePage(html, PageUrl);

        Assert.False(page.RequiresOtp);
        Assert.Equal("https://sso.test/auth/realms/torrirel_sso/login-actions/authenticate?session_code=s1", page.FormActionUrl);
        Assert.Equal("c1", page.HiddenFields["credentialId"]);
        Assert.Equal("Неверное имя пользователя или пароль.", page.ErrorText);
    }

    [Fact]
    public void ReadsOtpPageWithTimerAndAlternateChannels()
    {
        const string html = """
            <html><body>
            <div class="torrirel-kc-login-header-common">Код отправлен в SMS на +7 *** 12-34</div>
            <form id="kc-otp-login-form" action="otp?execution=e2" method="post">
              <input type="hidden" name="tab_id" value="t9">
              <div class="torrirel-kc-confirmation-code-wrapper"><input name="confirmationCode"></div>
              <input type="hidden" name="code_ttl_sec" value="60">
              <span id="code-ttl-hint">Другой способ можно через</span>
              <button class="torrirel-kc-addition-button" name="channel" value="1">Отправить в Telegram</button>
              <a class="torrirel-kc-addition-button torrirel-kc-download-app-button" href="/app">Скачать приложение</a>
            </form>
            <div class="torrirel-kc-error-message">Неверный код</div>
            </body></html>
            """;

        // The code input marks the page as needing OTP. The relative action otp?execution=e2
        // resolves against the directory of the page URL's path.
        var page = new SsoFormParser().ParsePage(html, PageUrl);

        Assert.True(page.RequiresOtp);
        Assert.Equal("https://sso.test/auth/realms/torrirel_sso/protocol/openid-connect/otp?execution=e2", page.FormActionUrl);
        // The hint comes from the header, the error from the error-message div, the repeat timer
        // from the code_ttl_sec field and its caption from the code-ttl-hint span.
        Assert.Equal("Код отправлен в SMS на +7 *** 12-34", page.Hint);
        Assert.Equal("Неверный код", page.ErrorText);
        Assert.Equal(60, page.RepeatAfterSeconds);
        Assert.Equal("Другой способ можно через", page.RepeatCaption);
        // The download-app link carries the same class as the button but is not counted. Only the
        // button becomes an alternate send, with its label, name and value.
        var send = Assert.Single(page.AlternateSends);
        Assert.Equal(("Отправить в Telegram", "channel", "1"), (send.Label, send.Name, send.Value));
    }

    [Fact]
    public void ReadsCodeOrErrorFromRedirect()
    {
        // The code is read from the fragment whether it begins with #/? or directly with #. A
        // fragment without a code gives null.
        Assert.Equal("abc", SsoFormParser.TryExtractAuthCode("https://ek5.test/page/menuDeliveryNg#/?state=s&code=abc"));
        Assert.Equal("abc", SsoFormParser.TryExtractAuthCode("https://ek5.test/page/menuDeliveryNg#state=s&code=abc"));
        Assert.Null(SsoFormParser.TryExtractAuthCode("https://ek5.test/page/menuDeliveryNg#/"));
        // An OAuth error returns its description, with plus signs decoded to spaces.
        Assert.Equal("User is disabled", SsoFormParser.TryExtractOAuthError("https://ek5.test/cb?error=access_denied&error_description=User+is+disabled"));
    }
}

public sealed class CheckLoginResponseParserTests
{
    [Fact]
    public void ReadsProfileFromOfficeObject()
    {
        // The display name comes from individual.rus. The city is the last comma-separated part of
        // the office name, keeping its parenthesized number.
        var profile = CheckLoginResponseParser.TryParse("""
            {"individual":{"rus":"Иванова Анна Петровна"},"employeeUuid":"e-1",
             "office":{"uuid":"o-1","systemName":"KHB12","name":"(115 ПВЗ стац) ТМТТ78, Хабаровск, Хабаровск (2343)"}}
            """)!;

        Assert.Equal("Иванова Анна Петровна", profile.DisplayName);
        Assert.Equal(("o-1", "KHB12", "Хабаровск (2343)", "e-1"), (profile.OfficeUuid, profile.OfficeCode, profile.OfficeCity, profile.EmployeeUuid));
    }

    [Fact]
    public void FallsBackToLoginTopLevelUuidAndOfficeNameCode()
    {
        // Without an individual, the name is the login text before the parenthesized code. The
        // top-level officeUuid is used, and the code and city come from the first two parts of
        // names.rus.
        var profile = CheckLoginResponseParser.TryParse("""
            {"login":"Петров П. (SPB506063)","officeUuid":"o-2","office":{"names":{"rus":"SPB5, Санкт-Петербург"}}}
            """)!;

        Assert.Equal(("Петров П.", "o-2", "SPB5", "Санкт-Петербург"), (profile.DisplayName, profile.OfficeUuid, profile.OfficeCode, profile.OfficeCity));
        // A body with neither name nor office, and text that is not JSON, both give null rather
        // than throwing.
        Assert.Null(CheckLoginResponseParser.TryParse("""{"employeeUuid":"e-1"}"""));
        Assert.Null(CheckLoginResponseParser.TryParse("not json"));
    }
}

public sealed class TorrirelCodeResponseParserTests
{
    [Fact]
    public void ContactsWithPhoneAndCodeTypeAllowConfirmByCode()
    {
        // A code type plus a contact with a phone allows code confirmation. The hint comes from
        // the message marked info even though its type is DANGER.
        var info = TorrirelCodeResponseParser.ParseContactsToConfirm("1098765432", """
            {"torrirelCodeType":"SUPER_APP","contacts":[{"fullName":"А. И.","phoneNumber":"+79990001122"}],
             "messages":[{"code":"hint","message":"Код в приложении","type":"DANGER","info":true}]}
            """);

        Assert.True(info.CanConfirmByCode);
        Assert.Equal("1098765432", info.OrderNumber);
        Assert.Equal("Код в приложении", info.HintMessage);
        Assert.Equal("+79990001122", Assert.Single(info.Contacts).PhoneNumber);
    }

    [Fact]
    public void BlockingMessageOrMissingPhoneForbidsConfirmByCode()
    {
        // An ERROR-type message blocks confirmation despite the code type and phone.
        var blocked = TorrirelCodeResponseParser.ParseContactsToConfirm("1", """
            {"torrirelCodeType":"SUPER_APP","contacts":[{"phoneNumber":"+79990001122"}],"messages":[{"type":"ERROR","message":"Заказ заблокирован"}]}
            """);
        var noPhone = TorrirelCodeResponseParser.ParseContactsToConfirm("1", """{"torrirelCodeType":"SUPER_APP","contacts":[{"fullName":"А"}]}""");

        Assert.False(blocked.CanConfirmByCode);
        Assert.False(noPhone.CanConfirmByCode);
        // With no messages in the body there is no hint.
        Assert.Null(noPhone.HintMessage);
    }

    [Fact]
    public void VerifyCodeFailsOnAlertOrExplicitFalse()
    {
        // An empty body counts as valid. An info alert is ignored, a danger alert makes the result
        // invalid with its text, and verified false on its own also fails.
        Assert.True(TorrirelCodeResponseParser.ParseVerifyCode("{}").IsValid);
        var alert = TorrirelCodeResponseParser.ParseVerifyCode("""{"alerts":[{"type":"info","msg":"x"},{"type":"danger","msg":"Код устарел"}]}""");
        Assert.Equal((false, "Код устарел"), (alert.IsValid, alert.ErrorMessage));
        Assert.False(TorrirelCodeResponseParser.ParseVerifyCode("""{"verified":false}""").IsValid);
    }

    [Fact]
    public void GenerateCodeReadsAlreadySentAlert()
    {
        // The no_unique_hash error code is read as a code already sent today, and the alert's text
        // becomes the error message.
        var result = TorrirelCodeResponseParser.ParseGenerateCode("""{"alerts":[{"type":"danger","msg":"Код уже отправлен","errorCode":"no_unique_hash"}]}""");

        Assert.False(result.Success);
        Assert.True(result.AlreadySentToday);
        Assert.Equal("Код уже отправлен", result.ErrorMessage);
    }
}
