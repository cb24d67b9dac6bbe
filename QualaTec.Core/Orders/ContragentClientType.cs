/*
 * Tells which side of an order a contractor stands on: sender or receiver.
 */
namespace QualaTec.Core.Orders;

public enum ContragentClientType
{
    Sender,
    Receiver
}
