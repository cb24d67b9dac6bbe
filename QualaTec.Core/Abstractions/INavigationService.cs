using QualaTec.Core.Navigation;

namespace QualaTec.Core.Abstractions;

/// <summary>
/// Page switching and the session-expired overlay, shared by all views.
/// </summary>
public interface INavigationService
{
    NavigationPage CurrentPage { get; }

    /// <summary>Для возврата с карточки заказа: Приём (Issue) или склад (Warehouse).</summary>
    NavigationPage? OrderCardReturnPage { get; }

    /// <summary>
    /// returnPage is what OrderCardReturnPage reports when leaving the order card.
    /// </summary>
    void NavigateTo(NavigationPage page, NavigationPage? returnPage = null);

    event Action? CurrentPageChanged;

    /// <summary>
    /// Показывает/скрывает полноэкранный оверлей «Сессия истекла».
    /// </summary>
    void ShowSessionExpiredOverlay(bool show);

    bool IsSessionExpiredOverlayVisible { get; }

    event Action? SessionExpiredOverlayChanged;
}
