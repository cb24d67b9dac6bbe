/*
 * Classifies a scanned receiving barcode as a cargo place, an order, a shelf or unknown.
 */
namespace QualaTec.Core.Orders;

public enum ReceivingBarcodeKind
{
    Unknown,
    CargoPlace,
    Order,
    Shelf
}
