/*
 * Lists the filters for the create-order tariff list: all tariffs, or one tariff group.
 */
namespace QualaTec.Core.Orders;

public enum CreateOrderTariffListFilter
{
    All,
    ExpressToDoor,
    EconomyToDoor,
    ToPickupPoint
}
