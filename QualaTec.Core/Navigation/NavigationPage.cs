/*
 * Enumerates the screens the navigation service can switch between.
 */
namespace QualaTec.Core.Navigation;

public enum NavigationPage
{
    Login,
    TwoFactor,
    Scan,
    Warehouse,
    OrderCard,
    CreateOrder,
    Receiving
}
