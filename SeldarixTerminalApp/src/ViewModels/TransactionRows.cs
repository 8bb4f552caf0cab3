/*
 * Turns API sales and return records into display-ready rows for the transaction lists, the
 * transaction detail popup and its return history. Each constructor formats every value once into
 * strings such as peso amounts, dates, labels and colour tokens, and TransactionRow.IsSelected is
 * the only property that changes afterwards. Blank inputs become placeholders such as "—",
 * "Walk-in" or "Item" rather than empty text. ReturnHistoryRow builds one ReturnHistoryItem per
 * returned line, and TransactionRow takes its payment badge label and token from
 * ReportSalesRow.PaymentBadge.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using Seldarix.Terminal.Core.Api;
using Seldarix.Terminal.Core.Formatting;
using Seldarix.Terminal.Core.Pos;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>A transaction row for the sales/order lists. The row's payment badge is computed once.</summary>
public class TransactionRow : ViewModelBase
{
    private bool _isSelected;

    public TransactionRow(SalesTransaction txn, bool canViewPos = false, bool canViewOrder = false)
    {
        Transaction = txn;
        // Source is trimmed and lower-cased before matching, so " POS " and "pos" are both gated
        // by canViewPos. Any other or missing source keeps the detail closed whatever the two
        // flags say.
        CanOpenDetail = (txn.Source?.Trim().ToLowerInvariant()) switch
        {
            "pos" => canViewPos,
            "order" => canViewOrder,
            _ => false,
        };
        ReferenceNo = string.IsNullOrWhiteSpace(txn.ReferenceNo) ? "—" : txn.ReferenceNo!;
        CustomerName = string.IsNullOrWhiteSpace(txn.CustomerName) ? "Walk-in" : txn.CustomerName!;
        BranchName = string.IsNullOrWhiteSpace(txn.BranchName) ? "—" : txn.BranchName!;
        DateText = DateFmt.DateTime(txn.TransactedAt, "—");
        // Amounts use invariant N2 with a peso sign, so 1234.5 becomes "₱1,234.50" regardless of
        // the machine culture.
        TotalText = "₱" + txn.TotalAmount.ToString("N2", CultureInfo.InvariantCulture);
        // A null ItemCount shows "—". Otherwise the count gets invariant grouping, so 1200 becomes
        // "1,200".
        ItemCountText = txn.ItemCount is { } ic ? ic.ToString("N0", CultureInfo.InvariantCulture) : "—";
        // Known sources get fixed labels. Any other non-empty source only has its first character
        // upper-cased, so "refund" gives "Refund". Null or empty gives "—". Unlike CanOpenDetail,
        // this match does not trim.
        SourceLabel = txn.Source?.ToLowerInvariant() switch
        {
            "pos" => "POS",
            "order" => "Order",
            _ => txn.Source is { Length: > 0 } s ? char.ToUpperInvariant(s[0]) + s[1..] : "—",
        };
        (StatusLabel, StatusToken) = ReportSalesRow.PaymentBadge(txn);
        // Only a void status equal to "pending", ignoring case and surrounding spaces, flags the
        // row. A null status gives false.
        IsVoidPending = string.Equals(txn.VoidStatus?.Trim(), "pending", System.StringComparison.OrdinalIgnoreCase);
    }

    public SalesTransaction Transaction { get; }
    public string ReferenceNo { get; }
    public string DateText { get; }
    public string CustomerName { get; }
    public string BranchName { get; }
    public string SourceLabel { get; }
    public string ItemCountText { get; }
    public string TotalText { get; }
    public string StatusLabel { get; }
    public string StatusToken { get; }
    public bool IsVoidPending { get; }

    /// <summary>User can open this row's transaction in the detail popup.</summary>
    public bool CanOpenDetail { get; }

    public bool IsSelected
    {
        get => _isSelected;
        // Selection is the row's only mutable state, and it raises change notification through
        // SetProperty.
        set => SetProperty(ref _isSelected, value);
    }
}

/// <summary>One line of a loaded transaction — immutable after construction.</summary>
public class TransactionDetailLine
{
    public TransactionDetailLine(string productName, decimal quantity, decimal unitPrice, decimal lineTotal,
        string? batchNo = null, string? lotNumber = null, System.DateTime? expiryDate = null)
    {
        ProductName = productName;
        Quantity = quantity;
        UnitPrice = unitPrice;
        LineTotal = lineTotal;
        // BatchText is computed once here, so HasBatch is just a length check.
        BatchText = ComposeBatch(batchNo, lotNumber, expiryDate);
    }

    public string ProductName { get; }
    public decimal Quantity { get; }
    public decimal UnitPrice { get; }
    public decimal LineTotal { get; }

    /// <summary>"batch · Lot … · Exp …" joined with the · separator; empty when the sale tracked none of them.</summary>
    public string BatchText { get; }
    public bool HasBatch => BatchText.Length > 0;

    private static string ComposeBatch(string? batchNo, string? lotNumber, System.DateTime? expiryDate)
    {
        // Blank batch or lot strings are skipped like nulls. Batch " B12 " with lot "7" and no
        // expiry gives "B12  ·  Lot 7". With all three missing the result is "" and HasBatch is
        // false.
        var parts = new List<string>(3);
        if (!string.IsNullOrWhiteSpace(batchNo)) parts.Add(batchNo!.Trim());
        if (!string.IsNullOrWhiteSpace(lotNumber)) parts.Add($"Lot {lotNumber!.Trim()}");
        if (expiryDate.HasValue) parts.Add("Exp " + DateFmt.Date(expiryDate.Value));
        return string.Join("  ·  ", parts);
    }
}

/// <summary>A label/amount row of the read-only totals block.</summary>
public class TransactionAmountRow
{
    public TransactionAmountRow(string label, string amountText)
    {
        Label = label;
        AmountText = amountText;
    }

    public string Label { get; }
    public string AmountText { get; }
}

/// <summary>
/// One return on a transaction's history, with its items. Immutable after construction.
/// </summary>
public class ReturnHistoryRow
{
    public ReturnHistoryRow(OrderReturnRecord r)
    {
        ReturnNo = string.IsNullOrWhiteSpace(r.ReturnNo) ? "—" : r.ReturnNo!;
        ValueText = "₱" + r.TotalReturnValue.ToString("N2", CultureInfo.InvariantCulture);
        // The date prefers processed, then requested, then created time. It is converted to local
        // time and formatted with a fixed invariant pattern: day without a leading zero,
        // abbreviated month, four-digit year and 12-hour time with AM/PM.
        DateText = (r.ProcessedAt ?? r.RequestedAt ?? r.CreatedAt) is { } d
            ? d.ToLocalTime().ToString("d MMM yyyy, h:mm tt", CultureInfo.InvariantCulture)
            : "—";
        ReasonLabel = Humanize(r.Reason);
        CreditActionLabel = CreditActionText(r.CreditAction);
        // Status wins over ApprovalStatus when both are set. The label only capitalises the first
        // character, so "not_required" shows as "Not_required" while its token still maps to
        // green.
        var status = (r.Status ?? r.ApprovalStatus ?? "").Trim().ToLowerInvariant();
        StatusLabel = status.Length > 0 ? char.ToUpperInvariant(status[0]) + status[1..] : "—";
        // Unrecognised or empty statuses fall to the "neutral" token.
        StatusToken = status switch
        {
            "completed" or "processed" or "approved" or "not_required" => "green",
            "pending" or "processing" => "blue",
            "cancelled" or "rejected" => "red",
            _ => "neutral",
        };
        Items = r.Items.Select(i => new ReturnHistoryItem(i)).ToList();
    }

    public string ReturnNo { get; }
    public string DateText { get; }
    public string ValueText { get; }
    public string ReasonLabel { get; }
    public string CreditActionLabel { get; }
    /// <summary>
    /// Unrecognised credit-action codes map to "", which makes HasCreditAction false.
    /// </summary>
    public bool HasCreditAction => CreditActionLabel.Length > 0;
    public string StatusLabel { get; }
    public string StatusToken { get; }
    public List<ReturnHistoryItem> Items { get; }
    public bool HasItems => Items.Count > 0;

    /// <summary>"wrong_item" → "Wrong Item".</summary>
    private static string Humanize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        // RemoveEmptyEntries guarantees w[0] exists, so "damaged__box" gives "Damaged Box". Only
        // first letters change, so "WRONG_item" gives "WRONG Item".
        return string.Join(" ", value.Trim().Split('_', System.StringSplitOptions.RemoveEmptyEntries)
            .Select(w => char.ToUpperInvariant(w[0]) + w[1..]));
    }

    /// <summary>
    /// Codes are trimmed and matched case-insensitively. Null, blank or unknown codes return "".
    /// </summary>
    private static string CreditActionText(string? action) => action?.Trim().ToLowerInvariant() switch
    {
        "credit_note" => "Credit Note",
        "refund" => "Refund",
        "cash_refund" => "Cash Refund",
        "replacement" => "Replacement",
        "account_credit" => "Account Credit",
        "adjust_invoice" => "Invoice Adjusted",
        "none" => "No Credit",
        _ => "",
    };
}

/// <summary>One line of a return — "2 × Stainless Basket" · "₱49.80". Immutable after construction.</summary>
public class ReturnHistoryItem
{
    public ReturnHistoryItem(ReturnRecordItem i)
    {
        var name = string.IsNullOrWhiteSpace(i.ProductName) ? "Item" : i.ProductName!.Trim();
        // The quantity keeps two decimals, and a variant is appended after the name. Quantity 2 of
        // "Basket" with variant "Large" gives "2.00 × Basket · Large".
        QtyProductText = i.QuantityReturned.ToString("N2", CultureInfo.InvariantCulture)
            + " × " + (string.IsNullOrWhiteSpace(i.VariantName) ? name : $"{name} · {i.VariantName!.Trim()}");
        ValueText = "₱" + i.ReturnValue.ToString("N2", CultureInfo.InvariantCulture);
    }

    /// <summary>"2 × Stainless Basket".</summary>
    public string QtyProductText { get; }
    /// <summary>"₱49.80".</summary>
    public string ValueText { get; }
}
