namespace Seldarix.Terminal.Core.Api;

/// <summary>
/// One approval type — its key ('type' on approval queue rows), display label,
/// the module it needs to appear, the approval permission that decides whether
/// the user may act on it, and a colour token.
/// </summary>
public sealed record ApprovalTypeInfo(
    string Key, string Label, string Module, string ApprovePermission, string ColorToken);

/// <summary>
/// The approval types the queue reports, in queue precedence order.
/// </summary>
public static class ApprovalTypes
{
    /// <summary>
    /// Order matters: it is the queue precedence order. Keys must match the switch in
    /// ApprovalCounts.ForType.
    /// </summary>
    public static readonly IReadOnlyList<ApprovalTypeInfo> All = new[]
    {
        new ApprovalTypeInfo("stock_adjustment", "Stock Adjustment", "inventory",
            "inventory.approve_adjustment", "blue"),
        new ApprovalTypeInfo("disposal", "Batch Disposal", "inventory",
            "inventory.approve_disposal", "red"),
        new ApprovalTypeInfo("pos_void", "POS Void", "pos",
            "pos.transactions.void.approve", "orange"),
        new ApprovalTypeInfo("purchase_order", "Purchase Order", "pharmacy",
            "pharmacy.purchase_orders.update", "teal"),
        new ApprovalTypeInfo("expense", "Expense", "expenses",
            "expenses.approve", "green"),
        new ApprovalTypeInfo("expense_void", "Expense Void", "expenses",
            "expenses.void.approve", "amber"),
        new ApprovalTypeInfo("invoice_void", "Invoice Void", "invoices",
            "invoices.void.approve", "amber"),
        new ApprovalTypeInfo("order_return", "Order Return", "orders",
            "orders.return.approve", "orange"),
    };

    /// <summary>
    /// Lookup is case-sensitive; an unknown or null key returns null.
    /// </summary>
    public static ApprovalTypeInfo? Find(string? key) =>
        key is null ? null : All.FirstOrDefault(t => t.Key == key);
}
