using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using QualaTec.App.Services;
using QualaTec.Core.Abstractions;
using QualaTec.Core.Navigation;
using QualaTec.Core.Orders;

namespace QualaTec.App.ViewModels;

/// <summary>Боковая панель: заказы на примерке текущего офиса; выбор открывает карточку.</summary>
public partial class SidebarViewModel(
    IFittingOrderService fittingOrderService,
    IOrderService orderService,
    INavigationService navigation,
    ISessionRecoveryService sessionRecovery,
    ShellViewModel shell) : ObservableObject
{
    public ObservableCollection<OrderSummary> FittingOrders { get; } = [];

    public async Task RefreshFittingOrdersAsync()
    {
        try
        {
            var orders = await fittingOrderService.GetAllAsync();
            // The list is cleared only after the fetch succeeds, so a failed refresh keeps the
            // previous rows on screen.
            FittingOrders.Clear();
            foreach (var order in orders)
                FittingOrders.Add(order);
        }
        catch (UnauthorizedAccessException)
        {
            sessionRecovery.RequestRecovery();
        }
        catch (Exception ex)
        {
            AppLog.Exception(ex, "Sidebar fitting orders");
        }
    }

    /// <summary>
    /// Карточка заказа; возврат — на страницу, с которой её открыли. Заказ открывается как со склада:
    /// живые детали, затем кэш, затем сама строка; вид примерки берётся из строки.
    /// </summary>
    public async Task OpenOrderCardAsync(OrderSummary row)
    {
        // When the card is already open, its original return page is kept, so going back never
        // returns to the card itself.
        var returnPage = navigation.CurrentPage == NavigationPage.OrderCard
            ? navigation.OrderCardReturnPage
            : navigation.CurrentPage;
        OrderSummary order;
        try
        {
            var loaded = await orderService.LoadDetailsAsync(row.OrderNumber)
                ?? await orderService.TryGetCachedDetailsAsync(row.OrderNumber);
            // If neither live nor cached details exist, the sidebar row itself is shown.
            order = loaded?.WithFittingKind(row.FittingKind) ?? row;
        }
        catch (UnauthorizedAccessException)
        {
            sessionRecovery.RequestRecovery();
            // After session expiry the card is not opened at all.
            return;
        }
        catch (Exception ex)
        {
            AppLog.Exception(ex, "Sidebar open order");
            // Any other failure still opens the card from the row.
            order = row;
        }

        shell.SetCurrentOrder(order);
        navigation.NavigateTo(NavigationPage.OrderCard, returnPage);
        shell.RefreshCurrentView();
    }
}
