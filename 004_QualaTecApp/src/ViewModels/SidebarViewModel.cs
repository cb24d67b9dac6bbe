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

    /// <summary>Карточка заказа; возврат — на страницу, с которой её открыли.</summary>
    public Task OpenOrderCardAsync(OrderSummary row)
    {
        var returnPage = navigation.CurrentPage == NavigationPage.OrderCard
            ? navigation.OrderCardReturnPage
            : navigation.CurrentPage;
        shell.SetCurrentOrder(row);
        navigation.NavigateTo(NavigationPage.OrderCard, returnPage);
        shell.RefreshCurrentView();
        return Task.CompletedTask;
    }
}
