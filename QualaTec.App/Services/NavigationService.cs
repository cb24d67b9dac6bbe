using QualaTec.Core.Abstractions;
using QualaTec.Core.Navigation;

namespace QualaTec.App.Services;

/// <summary>Текущая страница и оверлей «Сессия истекла»; вид страницы строит ShellViewModel.</summary>
public sealed class NavigationService : INavigationService
{
    /// <summary>
    /// The app starts on the login page.
    /// </summary>
    public NavigationPage CurrentPage { get; private set; } = NavigationPage.Login;

    public NavigationPage? OrderCardReturnPage { get; private set; }

    public bool IsSessionExpiredOverlayVisible { get; private set; }

    public event Action? CurrentPageChanged;

    public event Action? SessionExpiredOverlayChanged;

    /// <summary>
    /// The return page is replaced on every call, so navigating without one clears it.
    /// CurrentPageChanged fires even when the page is unchanged.
    /// </summary>
    public void NavigateTo(NavigationPage page, NavigationPage? returnPage = null)
    {
        CurrentPage = page;
        OrderCardReturnPage = returnPage;
        CurrentPageChanged?.Invoke();
    }

    public void ShowSessionExpiredOverlay(bool show)
    {
        // Unlike CurrentPageChanged, the overlay event fires only on an actual change.
        if (IsSessionExpiredOverlayVisible == show)
            return;
        IsSessionExpiredOverlayVisible = show;
        SessionExpiredOverlayChanged?.Invoke();
    }
}
