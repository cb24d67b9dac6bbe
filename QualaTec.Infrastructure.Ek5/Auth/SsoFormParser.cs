/*
 * Reads SSO login and one-time-code pages, and the redirect URLs that come back from them.
 * ParsePage finds the form, resolves its action to an absolute URL and collects named hidden
 * inputs. It then adds the page-type flag from SsoPageDetector and the code-page details read by
 * SsoOtpMarkup. TryExtractAuthCode and TryExtractOAuthError take the code or error from a URL's
 * query, or from a query held in its fragment. SsoFlowResult carries one of three outcomes,
 * SsoFormSketch builds a value-free summary of form controls and captcha-like elements, and
 * SsoOtpMarkup.Remember stores a parsed code page on an SsoPendingAuthSession.
 */
using System.Net;
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using AngleSharp.Html.Parser;

namespace QualaTec.Infrastructure.Ek5.Auth;

/// <summary>
/// Keeps one AngleSharp parser per instance for ParsePage; the URL and status helpers are static
/// and need no instance.
/// </summary>
public sealed class SsoFormParser
{
    private readonly HtmlParser _parser = new();

    public SsoPageInfo ParsePage(string html, string pageUrl)
    {
        var document = _parser.ParseDocument(html);
        // The specific form ids are tried first, then any form whose id contains 'otp', then the
        // first form in the document; a page with no form at all throws InvalidOperationException.
        var form = document.QuerySelector("form#torrirel-kc-login-form")
                   ?? document.QuerySelector("form#kc-form-login")
                   ?? document.QuerySelector("form[id*='otp']")
                   ?? document.QuerySelector("form")
                   ?? throw new InvalidOperationException("SSO form not found.");

        // A missing action attribute means the form posts back to the page's own URL.
        var action = form.GetAttribute("action") ?? pageUrl;
        var actionUrl = action.StartsWith("http", StringComparison.OrdinalIgnoreCase)
            ? action
            : new Uri(new Uri(pageUrl), action).ToString();

        // Hidden inputs without a name are dropped and a missing value becomes an empty string;
        // ToDictionary throws ArgumentException if two named hidden inputs share a name.
        var hiddenFields = form.QuerySelectorAll("input[type='hidden']")
            .Select(input => new KeyValuePair<string, string>(
                input.GetAttribute("name") ?? string.Empty,
                input.GetAttribute("value") ?? string.Empty))
            .Where(pair => !string.IsNullOrEmpty(pair.Key))
            .ToDictionary(pair => pair.Key, pair => pair.Value);

        // The flag comes from string checks over the raw html, independent of which form was
        // chosen above.
        var requiresOtp = SsoPageDetector.IsOtpPage(html);
        // Read parses the same html again with its own parser instance.
        var markup = SsoOtpMarkup.Read(html, pageUrl);

        return new SsoPageInfo
        {
            FormActionUrl = actionUrl,
            HiddenFields = hiddenFields,
            RequiresOtp = requiresOtp,
            Hint = markup.Hint,
            ErrorText = markup.ErrorText,
            RepeatAfterSeconds = markup.RepeatAfterSeconds,
            RepeatCaption = markup.RepeatCaption,
            AlternateSends = markup.AlternateSends,
        };
    }

    /// <summary>
    /// Returns the first non-blank 'code' from the query, or from the fragment when the query has
    /// none; a blank or relative url gives null.
    /// </summary>
    public static string? TryExtractAuthCode(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return null;

        return FirstParam(url, "code");
    }

    /// <summary>
    /// error_description takes precedence over error, e.g.
    /// '?error=access_denied&amp;error_description=User+cancelled' gives 'User cancelled'.
    /// </summary>
    public static string? TryExtractOAuthError(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return null;

        var description = FirstParam(url, "error_description");
        if (!string.IsNullOrWhiteSpace(description))
            return description;

        // TryGetQueryParam has already unescaped the value.
        var error = FirstParam(url, "error");
        return string.IsNullOrWhiteSpace(error) ? null : error;
    }

    /// <summary>Query или fragment (SSO возвращает code/error иногда после #).</summary>
    private static string? FirstParam(string url, string key)
    {
        // The real query is searched before the fragment, so a code present in both is taken from
        // the query.
        var value = TryGetQueryParam(url, key);
        if (!string.IsNullOrWhiteSpace(value))
            return value;

        // Without an absolute URL or a non-empty fragment there is nowhere else to look.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || string.IsNullOrEmpty(uri.Fragment))
            return null;

        var fragment = uri.Fragment.TrimStart('#');
        // Handles both '#/path?code=x', where the parameters follow a '?', and '#code=x&state=y',
        // where the whole fragment is the parameter list after leading '/' and '&' are stripped.
        var queryStart = fragment.IndexOf('?', StringComparison.Ordinal);
        var query = queryStart >= 0
            ? fragment[(queryStart + 1)..]
            : fragment.TrimStart('/', '&');

        // The fragment's parameters are appended to a fixed absolute URL so TryGetQueryParam's
        // split and unescape rules apply unchanged, e.g. '#state=s&code=abc' yields 'abc' for key
        // 'code'.
        return TryGetQueryParam("https://sso.local/?" + query, key);
    }

    /// <summary>
    /// True for 301, 302, 303, 307 and 308 only; 300, 304 and every other status return false.
    /// </summary>
    public static bool IsRedirectStatusCode(HttpStatusCode statusCode)
    {
        return statusCode is HttpStatusCode.Redirect
            or HttpStatusCode.Moved
            or HttpStatusCode.RedirectMethod
            or HttpStatusCode.TemporaryRedirect
            or HttpStatusCode.PermanentRedirect;
    }

    private static string? TryGetQueryParam(string url, string key)
    {
        // uri.Query keeps its leading '?' and is an empty string when the URL has no query.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return null;

        var query = uri.Query;
        if (string.IsNullOrEmpty(query))
            return null;

        // Splitting on the first '=' only keeps values that contain '='; a key with no '=' is
        // skipped, and the first match wins. A '+' in the value stands for a space.
        foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = pair.Split('=', 2);
            // Keys are unescaped and then compared ordinally, so 'Code' does not match 'code'.
            if (parts.Length == 2 && string.Equals(Uri.UnescapeDataString(parts[0]), key, StringComparison.Ordinal))
                return Uri.UnescapeDataString(parts[1].Replace('+', ' '));
        }

        return null;
    }
}

/// <summary>
/// One parsed SSO page: the absolute URL to post to, the named hidden fields found in the form, and
/// the code-page details copied from SsoOtpMarkup.
/// </summary>
public sealed class SsoPageInfo
{
    public required string FormActionUrl { get; init; }
    public required IReadOnlyDictionary<string, string> HiddenFields { get; init; }
    /// <summary>
    /// False whenever the page has a password input, even if code-page markers are also present.
    /// </summary>
    public bool RequiresOtp { get; init; }
    /// <summary>
    /// Header feedback text, or the #code-ttl-hint text when there is no header text, no positive
    /// countdown and that text is not a wait caption.
    /// </summary>
    public string? Hint { get; init; }

    /// <summary>Ошибка под формой (неверный код и т.п.) — не путать с текстом про отправку нового.</summary>
    public string? ErrorText { get; init; }

    /// <summary>Секунды до повтора отправки (input code_ttl_sec / #code-ttl-value-node).</summary>
    public int RepeatAfterSeconds { get; init; }

    /// <summary>
    /// Set only when the #code-ttl-hint text contains 'можно через'; RepeatWaitText uses it as the
    /// prefix before the clock.
    /// </summary>
    public string? RepeatCaption { get; init; }

    /// <summary>
    /// Defaults to an empty list when no alternate-send buttons are read.
    /// </summary>
    public IReadOnlyList<SsoAlternateSend> AlternateSends { get; init; } = Array.Empty<SsoAlternateSend>();
}

public enum SsoFlowStep
{
    AuthorizationCodeReceived,
    OtpRequired,
    Failed
}

/// <summary>
/// Each factory sets Step together with one matching payload property and leaves the other two
/// null.
/// </summary>
public sealed class SsoFlowResult
{
    public SsoFlowStep Step { get; init; }
    public string? AuthorizationCode { get; init; }
    public SsoPageInfo? OtpPage { get; init; }
    public string? ErrorMessage { get; init; }

    public static SsoFlowResult CodeReceived(string code) => new()
    {
        Step = SsoFlowStep.AuthorizationCodeReceived,
        AuthorizationCode = code,
    };

    public static SsoFlowResult OtpRequired(SsoPageInfo page) => new()
    {
        Step = SsoFlowStep.OtpRequired,
        OtpPage = page,
    };

    public static SsoFlowResult Failed(string message) => new()
    {
        Step = SsoFlowStep.Failed,
        ErrorMessage = message,
    };
}

/// <summary>Структура формы Keycloak: только скелет без значений; для секретов — длина.</summary>
public static class SsoFormSketch
{
    /// <summary>
    /// Returns 'fields=... captcha=...', where fields lists controls inside the first form only and
    /// captcha lists captcha-looking elements anywhere in the document; each list is joined with '
    /// | ', or is '-' when empty, and blank html gives 'fields=- captcha=-'.
    /// </summary>
    public static string Describe(string? html)
    {
        if (string.IsNullOrWhiteSpace(html))
            return "fields=- captcha=-";

        var document = new HtmlParser().ParseDocument(html);
        var form = document.QuerySelector("form");
        var fields = new List<string>();
        if (form is not null)
        {
            foreach (var element in form.QuerySelectorAll("input, button, select, textarea, img, iframe, canvas"))
                fields.Add(Control(element));
        }

        var captcha = new List<string>();
        // The captcha scan covers more element kinds than the field list, including script, div
        // and span, and is not limited to the form.
        foreach (var element in document.QuerySelectorAll("input, button, select, textarea, img, iframe, canvas, script, div, span"))
        {
            if (LooksLikeCaptcha(element))
                captcha.Add(Control(element));
        }

        return "fields=" + Join(fields) + " captcha=" + Join(captcha);
    }

    /// <summary>
    /// Formats an element as its tag name, an optional '#id' of at most 40 characters, then
    /// bracketed comma-separated attributes; e.g. &lt;input id=otp name=code type=text
    /// value=123456&gt; gives 'input#otp[name=code,type=text,value-len=6]'.
    /// </summary>
    private static string Control(IElement element)
    {
        var result = new System.Text.StringBuilder(element.LocalName);
        var id = element.GetAttribute("id");
        if (!string.IsNullOrWhiteSpace(id))
            result.Append('#').Append(Trim(id, 40));

        var parts = new List<string>();
        Add(parts, "name", element.GetAttribute("name"));
        Add(parts, "type", element.GetAttribute("type"));
        Add(parts, "class", Trim(element.ClassName, 80));
        var value = element.GetAttribute("value");
        // Only button-like captions are printed as text; any other value, such as a typed password
        // or a hidden token, is reduced to its length.
        if (IsLabel(element, value))
            Add(parts, "value", Trim(value, 80));
        else if (!string.IsNullOrEmpty(value))
            parts.Add("value-len=" + value.Length);
        Add(parts, "placeholder", Trim(element.GetAttribute("placeholder"), 80));
        Add(parts, "alt", Trim(element.GetAttribute("alt"), 80));
        var source = Source(element.GetAttribute("src"));
        if (source is not null)
            parts.Add("src=" + source);

        if (parts.Count == 0)
            return result.ToString();

        result.Append('[').Append(string.Join(',', parts)).Append(']');
        return result.ToString();
    }

    private static bool IsLabel(IElement element, string? value)
    {
        // Requires a non-blank value of at most 80 characters with at least one letter, on a
        // button element or an input of type submit, button or reset.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 80 || !value.Any(char.IsLetter))
            return false;

        var type = element.GetAttribute("type");
        return element.LocalName == "button" ||
               type == "submit" ||
               type == "button" ||
               type == "reset";
    }

    private static string? Source(string? src)
    {
        if (string.IsNullOrWhiteSpace(src))
            return null;

        // A data: URI keeps only the part before its first comma, cut to 40 characters, plus the
        // full length; e.g. 'data:image/png;base64,AAAA' gives 'data:image/png;base64,chars=26'.
        if (src.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
        {
            var type = src.Split(',', 2)[0];
            return Trim(type, 40) + ",chars=" + src.Length;
        }

        // Other sources lose their query string and are cut to 120 characters.
        return Trim(src.Split('?', 2)[0], 120);
    }

    private static bool LooksLikeCaptcha(IElement element)
    {
        // Id, class, name, src, alt and placeholder are joined with spaces, nulls as empty, and
        // the joined text is searched case-insensitively for the markers below.
        var metadata = string.Join(' ', new[]
        {
            element.Id,
            element.ClassName,
            element.GetAttribute("name"),
            element.GetAttribute("src"),
            element.GetAttribute("alt"),
            element.GetAttribute("placeholder"),
        }.Select(x => x ?? ""));

        return metadata.Contains("captcha", StringComparison.OrdinalIgnoreCase) ||
               metadata.Contains("капч", StringComparison.OrdinalIgnoreCase) ||
               metadata.Contains("turnstile", StringComparison.OrdinalIgnoreCase) ||
               metadata.Contains("recaptcha", StringComparison.OrdinalIgnoreCase);
    }

    private static void Add(List<string> parts, string name, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
            parts.Add(name + "=" + value.Trim());
    }

    /// <summary>
    /// Trims whitespace and cuts to max characters; blank input gives null, which Add then skips.
    /// </summary>
    private static string? Trim(string? value, int max)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        var trimmed = value.Trim();
        return trimmed.Length <= max ? trimmed : trimmed[..max];
    }

    private static string Join(List<string> items)
    {
        return items.Count == 0 ? "-" : string.Join(" | ", items);
    }
}

/// <summary>
/// One extra-send control found on a code page: its caption, its name and value for submitting it
/// as a button, and its href or formaction resolved against the page URL where possible.
/// </summary>
public sealed class SsoAlternateSend
{
    public required string Label { get; init; }
    public string? Name { get; init; }
    public string? Value { get; init; }
    public string? Href { get; init; }
    public string? FormAction { get; init; }
}

/// <summary>
/// Code-page details read from the DOM: the prompt, the error under the form, the resend countdown
/// and its caption, and the alternate-send buttons; the static helpers also format the countdown
/// and strip html to text.
/// </summary>
public sealed class SsoOtpMarkup
{
    public string? Hint { get; init; }
    public string? ErrorText { get; init; }
    public int RepeatAfterSeconds { get; init; }

    /// <summary>Подпись кнопки с обратным отсчётом, если кнопка есть в разметке.</summary>
    public string? RepeatCaption { get; init; }
    public IReadOnlyList<SsoAlternateSend> AlternateSends { get; init; } = Array.Empty<SsoAlternateSend>();

    private static readonly System.Text.RegularExpressions.Regex Whitespace =
        new(@"\s+", System.Text.RegularExpressions.RegexOptions.Compiled);
    /// <summary>
    /// Lazy matches remove each script or style block, contents included, before tags are stripped,
    /// so their code does not surface as text in VisibleText.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex ScriptPattern =
        new(@"<script[\s\S]*?</script>", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
    private static readonly System.Text.RegularExpressions.Regex StylePattern =
        new(@"<style[\s\S]*?</style>", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
    /// <summary>
    /// Replaces each remaining tag with a space so words on either side stay apart.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex TagPattern =
        new(@"<[^>]+>", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Blank html gives an instance with all defaults: no hint, no error, zero seconds and no
    /// alternate sends.
    /// </summary>
    public static SsoOtpMarkup Read(string? html, string? pageUrl = null)
    {
        if (string.IsNullOrWhiteSpace(html))
            return new SsoOtpMarkup();

        var document = new HtmlParser().ParseDocument(html);
        var feedbackText = FirstText(document, ".torrirel-kc-login-header-common");
        var hintText = FirstText(document, "#code-ttl-hint");
        var repeat = ReadSeconds(document);

        // The header text wins; the #code-ttl-hint text is used only when there is no header text,
        // no positive countdown and it is not a wait caption, so a countdown caption is never
        // shown as the prompt.
        var hint = feedbackText;
        if (string.IsNullOrWhiteSpace(hint) && repeat == 0 && !IsWaitCaption(hintText))
            hint = hintText;

        // The styled error element is read through the DOM first; SsoPageDetector's regex scan
        // over the raw html is the fallback.
        var error = FirstText(document, ".torrirel-kc-error-message") ?? SsoPageDetector.TryExtractFeedbackMessage(html);

        var alternateSends = new List<SsoAlternateSend>();
        foreach (var button in document.QuerySelectorAll(".torrirel-kc-addition-button"))
        {
            // The download-app button carries the addition-button class too but is not a send
            // option.
            if (button.ClassList.Contains("torrirel-kc-download-app-button"))
                continue;

            var bodyText = Compact(button.TextContent);
            var value = button.GetAttribute("value");
            var aria = button.GetAttribute("aria-label") ?? button.GetAttribute("title");
            // Caption precedence: visible text, then aria-label or title, then the value attribute
            // if it has at least three characters and a letter; a button with none of these is
            // dropped.
            var label = First(bodyText, aria, Caption(value));
            if (string.IsNullOrWhiteSpace(label))
                continue;

            alternateSends.Add(new SsoAlternateSend
            {
                Label = label,
                Name = EmptyToNull(button.GetAttribute("name")),
                Value = value ?? string.Empty,
                Href = Resolve(pageUrl, button.GetAttribute("href")),
                FormAction = Resolve(pageUrl, button.GetAttribute("formaction")),
            });
        }

        return new SsoOtpMarkup
        {
            Hint = hint,
            ErrorText = error,
            RepeatAfterSeconds = repeat,
            RepeatCaption = IsWaitCaption(hintText) ? hintText : null,
            AlternateSends = alternateSends,
        };
    }

    /// <summary>
    /// E.g. a null caption and 125 seconds give the built-in prefix followed by ' 02:05'.
    /// </summary>
    public static string RepeatWaitText(string? caption, int secondsRemaining)
    {
        var clock = RepeatWaitClock(secondsRemaining);
        var prefix = string.IsNullOrWhiteSpace(caption)
            ? "Другой способ можно запросить через"
            : caption.Trim();
        return prefix + " " + clock;
    }

    /// <summary>
    /// Negative input clamps to zero, and minutes are not capped at 59, so 3725 gives '62:05'.
    /// </summary>
    public static string RepeatWaitClock(int secondsRemaining)
    {
        if (secondsRemaining < 0)
            secondsRemaining = 0;

        var minutes = secondsRemaining / 60;
        var seconds = secondsRemaining % 60;
        return $"{minutes:00}:{seconds:00}";
    }

    /// <summary>
    /// A blank or missing hint falls back to a fixed prompt; a present hint is returned trimmed.
    /// </summary>
    public static string Prompt(SsoPageInfo? page)
    {
        if (!string.IsNullOrWhiteSpace(page?.Hint))
            return page.Hint.Trim();

        return "Введите код, который прислал SSO СДЭК.";
    }

    /// <summary>
    /// Parses first and assigns afterwards, so when ParsePage throws for html without a form the
    /// session keeps its previous page and URL; the same session object is returned.
    /// </summary>
    public static SsoPendingAuthSession Remember(SsoPendingAuthSession session, string html, string pageUrl)
    {
        session.OtpPage = new SsoFormParser().ParsePage(html, pageUrl);
        session.OtpPageUrl = pageUrl;
        return session;
    }

    /// <summary>
    /// Order matters: script and style blocks go first, then remaining tags, then entities are
    /// decoded and whitespace collapsed, and the result is cut to max characters; e.g.
    /// '&lt;p&gt;a&amp;amp;b&lt;/p&gt;' gives 'a&amp;b'.
    /// </summary>
    public static string VisibleText(string? html, int max)
    {
        if (string.IsNullOrWhiteSpace(html) || max <= 0)
            return string.Empty;

        var value = ScriptPattern.Replace(html, " ");
        value = StylePattern.Replace(value, " ");
        value = TagPattern.Replace(value, " ");
        value = Compact(WebUtility.HtmlDecode(value)) ?? string.Empty;
        return value.Length <= max ? value : value[..max];
    }

    private static bool IsWaitCaption(string? text)
    {
        return !string.IsNullOrWhiteSpace(text) && text.Contains("можно через", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The hidden input named code_ttl_sec is read before #code-ttl-value-node; a missing,
    /// non-numeric, zero or negative value gives 0, which Read treats as no countdown.
    /// </summary>
    private static int ReadSeconds(IDocument document)
    {
        var raw = document.QuerySelector("input[name='code_ttl_sec']")?.GetAttribute("value")
                  ?? document.QuerySelector("#code-ttl-value-node")?.GetAttribute("value");
        return int.TryParse(raw, out var seconds) && seconds > 0 ? seconds : 0;
    }

    /// <summary>
    /// Returns the whitespace-collapsed text of the first selector whose first match has non-blank
    /// text, or null.
    /// </summary>
    private static string? FirstText(IDocument document, params string[] selectors)
    {
        foreach (var selector in selectors)
        {
            var node = document.QuerySelector(selector);
            var text = Compact(node?.TextContent);
            if (!string.IsNullOrWhiteSpace(text))
                return text;
        }

        return null;
    }

    private static string? First(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
                return value.Trim();
        }

        return null;
    }

    /// <summary>
    /// E.g. 'OK' is rejected as too short and '123' as having no letter.
    /// </summary>
    private static string? Caption(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        var text = value.Trim();
        return text.Length >= 3 && text.Any(char.IsLetter) ? text : null;
    }

    /// <summary>
    /// Collapses every whitespace run to one space and trims; blank input gives null rather than an
    /// empty string.
    /// </summary>
    private static string? Compact(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        return Whitespace.Replace(value, " ").Trim();
    }

    private static string? EmptyToNull(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    /// <summary>
    /// Fragment-only and javascript: links give null and 'http…' links are returned as they are;
    /// without an absolute pageUrl a relative href is returned unchanged.
    /// </summary>
    private static string? Resolve(string? pageUrl, string? href)
    {
        if (string.IsNullOrWhiteSpace(href) || href.StartsWith('#') || href.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase))
            return null;

        if (href.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            return href;

        if (string.IsNullOrWhiteSpace(pageUrl) || !Uri.TryCreate(pageUrl, UriKind.Absolute, out var baseUri))
            return href;

        return new Uri(baseUri, href).ToString();
    }
}

/// <summary>
/// Classifies SSO pages and pulls error text using substring and regex checks on the raw html, with
/// no DOM parsing.
/// </summary>
public static class SsoPageDetector
{
    /// <summary>
    /// Matches an input whose name and type are both 'password', in either attribute order, with at
    /// least one character between them; [^&gt;] also matches newlines, so attributes on separate
    /// lines still match.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex PasswordFieldRegex = new(
        @"<input[^>]+name=[""']password[""'][^>]+type=[""']password[""']|<input[^>]+type=[""']password[""'][^>]+name=[""']password[""']",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Tried in order, the first non-blank match winning; each pattern captures text up to the next
    /// '&lt;', so text containing markup is cut at the first tag, and only double-quoted class and
    /// id values are matched.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex[] FeedbackPatterns =
    {
        new System.Text.RegularExpressions.Regex(
            @"class=""[^""]*torrirel-kc-error-message[^""]*""[^>]*>\s*([^<]+?)\s*<",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled),
        new System.Text.RegularExpressions.Regex(
            @"class=""[^""]*kc-feedback-text[^""]*""[^>]*>\s*([^<]+?)\s*<",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled),
        new System.Text.RegularExpressions.Regex(
            @"id=""input-error""[^>]*>\s*([^<]+?)\s*<",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled),
        new System.Text.RegularExpressions.Regex(
            @"class=""[^""]*pf-c-alert__title[^""]*""[^>]*>\s*([^<]+?)\s*<",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled),
        new System.Text.RegularExpressions.Regex(
            @"class=""[^""]*alert-error[^""]*""[^>]*>.*?<span[^>]*>\s*([^<]+?)\s*</span>",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase |
            System.Text.RegularExpressions.RegexOptions.Compiled |
            System.Text.RegularExpressions.RegexOptions.Singleline),
    };

    public static bool IsLoginFormPage(string html)
    {
        return PasswordFieldRegex.IsMatch(html);
    }

    /// <summary>
    /// A password field rules out a code page even if other markers are present; otherwise one
    /// marker string or a case-insensitive word match anywhere in the html, scripts included, is
    /// enough.
    /// </summary>
    public static bool IsOtpPage(string html)
    {
        if (IsLoginFormPage(html))
            return false;

        return html.Contains("torrirel-kc-confirmation-code-wrapper", StringComparison.Ordinal)
               || html.Contains("name=\"confirmationCode\"", StringComparison.Ordinal)
               || html.Contains("torrirel-kc-addition-button", StringComparison.Ordinal)
               || html.Contains("code-ttl-hint", StringComparison.Ordinal)
               || html.Contains("torrirel-kc-install-qr-wrapper", StringComparison.Ordinal)
               || System.Text.RegularExpressions.Regex.IsMatch(
                   html,
                   @"смс|sms|одноразов|код из|verification code",
                   System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// True for either the password form or a code page, so any page that passes IsOtpPage counts.
    /// </summary>
    public static bool IsAuthFormPage(string html)
    {
        return IsLoginFormPage(html) || IsOtpPage(html);
    }

    /// <summary>Текст ошибки под формой Keycloak (id input-error, title-группировка).</summary>
    public static string? TryExtractFeedbackMessage(string? html)
    {
        if (string.IsNullOrWhiteSpace(html))
            return null;

        foreach (var pattern in FeedbackPatterns)
        {
            var match = pattern.Match(html);
            if (match.Success)
            {
                // The captured text is trimmed before entities are decoded, so a decoded entity at
                // either end is kept.
                var text = System.Net.WebUtility.HtmlDecode(match.Groups[1].Value.Trim());
                if (!string.IsNullOrWhiteSpace(text))
                    return text;
            }
        }

        return null;
    }
}
