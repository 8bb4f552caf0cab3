using System.Globalization;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// One row of the Sales report. Carries the source <see cref="SalesTransaction"/> so the
/// export service can map every selected row to the column/property dictionary.
/// </summary>
public class ReportSalesRow : ViewModelBase
{
    private bool _isSelected;

    public ReportSalesRow(SalesTransaction t, bool canViewPos = false, bool canViewOrder = false)
    {
        Transaction = t;
        // Only "pos" and "order" sources can open a detail, and only with the matching permission;
        // any other or null source is never openable.
        CanOpenDetail = t.Source?.Trim().ToLowerInvariant() switch
        {
            "pos"   => canViewPos,
            "order" => canViewOrder,
            _       => false,
        };
        // Blank or whitespace-only values fall back to a placeholder so the grid never shows an
        // empty cell.
        ReferenceNo   = string.IsNullOrWhiteSpace(t.ReferenceNo)   ? "—" : t.ReferenceNo!;
        CustomerName  = string.IsNullOrWhiteSpace(t.CustomerName)  ? "Walk-in" : t.CustomerName!;
        BranchName    = string.IsNullOrWhiteSpace(t.BranchName)    ? "—" : t.BranchName!;
        DateText      = Core.Formatting.DateFmt.DateTime(t.TransactedAt, "—");
        // Invariant culture keeps the group and decimal separators fixed whatever the machine's
        // locale, e.g. 1234.5 → "₱1,234.50".
        TotalText     = "₱" + t.TotalAmount.ToString("N2", CultureInfo.InvariantCulture);
        // A null item count shows "—" rather than "0", so an unknown count reads differently from
        // a zero count.
        ItemCountText = t.ItemCount?.ToString("N0", CultureInfo.InvariantCulture) ?? "—";
        SourceLabel   = SourceText(t.Source);
        var badge = PaymentBadge(t);
        StatusLabel = badge.Label;
        StatusToken = badge.Token;
    }

    public SalesTransaction Transaction { get; }

    public bool CanOpenDetail { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    public string ReferenceNo { get; }
    public string DateText { get; }
    public string CustomerName { get; }
    public string BranchName { get; }
    public string SourceLabel { get; }
    public string ItemCountText { get; }
    public string TotalText { get; }
    public string StatusLabel { get; }
    public string StatusToken { get; }

    /// <summary>
    /// Display label + colour token for the transaction's payment state — combines
    /// `status` (voided wins) and `payment_status`, so the badge reflects what was
    /// actually paid rather than the raw order status.
    /// </summary>
    public static (string Label, string Token) PaymentBadge(SalesTransaction t)
    {
        // Voided or cancelled overrides payment_status, so a voided sale that was paid still shows
        // "Voided".
        var s = t.Status?.Trim().ToLowerInvariant() ?? "";
        var pay = s == "voided" || s == "cancelled"
            ? "voided"
            : t.PaymentStatus?.Trim().ToLowerInvariant() ?? "";
        return pay switch
        {
            "voided"   => ("Voided", "red"),
            "paid"     => ("Paid", "green"),
            "partial"  => ("Partial", "amber"),
            "unpaid"   => ("Unpaid", "red"),
            "refunded" => ("Refunded", "neutral"),
            _          => ("—", "neutral"),
        };
    }

    /// <summary>Source channel code → display label.</summary>
    public static string SourceText(string? source) => source?.ToLowerInvariant() switch
    {
        "pos"        => "POS",
        "order"      => "Order",
        "dispensing" => "Dispensing",
        "abc"        => "ABC",
        { Length: > 0 } s => char.ToUpperInvariant(s[0]) + s[1..],
        _ => "—",
    };

    /// <summary>Status code → display label: first letter upper-case, the rest lower-case.</summary>
    public static string StatusText(string? status)
    {
        var s = status?.Trim() ?? "";
        if (s.Length == 0) return "—";
        return char.ToUpperInvariant(s[0]) + s[1..].ToLowerInvariant();
    }
}
