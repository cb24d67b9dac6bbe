/*
 * Recognizes final order statuses by matching a fixed set, ignoring case but not surrounding
 * whitespace; null or blank input is never final.
 */
namespace QualaTec.Core.Orders;

public static class OrderTerminalStatuses
{
    private static readonly HashSet<string> FinalStatuses = new(StringComparer.OrdinalIgnoreCase)
    {
        "Вручено",
        "Не вручено",
        "Вручен"
    };

    public static bool IsFinal(string? status)
        => !string.IsNullOrWhiteSpace(status) && FinalStatuses.Contains(status);
}
