/*
 * Turns one returns-list record into the display strings and colour tokens a grid row binds to.
 * Each value is computed once in the constructor, and the properties are read-only afterwards.
 * Blank text fields show as "—". ReturnStatusText and ReturnCreditAction trim and lower-case the
 * raw codes before choosing a label or token, so differences in case or spacing don't matter.
 */
using Seldarix.Terminal.Core.Api;
using Seldarix.Terminal.Core.Formatting;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// One row of the returns list (POS or e-commerce), pre-formatted for the DataGrid.
/// </summary>
public class ReturnRow : ViewModelBase
{
    public ReturnRow(ReturnListRow r)
    {
        // A null source becomes empty, and any value other than "pos" after normalising is
        // labelled "Order" with the neutral token.
        Source = (r.Source ?? "").Trim().ToLowerInvariant();
        ReferenceId = r.ReferenceId;
        ReturnNo = string.IsNullOrWhiteSpace(r.ReturnNo) ? "—" : r.ReturnNo;
        ReferenceNo = string.IsNullOrWhiteSpace(r.ReferenceNo) ? "—" : r.ReferenceNo;
        CustomerName = string.IsNullOrWhiteSpace(r.CustomerName) ? "—" : r.CustomerName;
        ReasonText = Humanize(r.Reason);
        // Uses the invariant culture, so 1234.5 always shows as "₱1,234.50" whatever the machine's
        // locale.
        ValueText = "₱" + r.TotalReturnValue.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);
        // RequestedAt is used when present, otherwise CreatedAt.
        DateText = DateFmt.DateTime(r.RequestedAt ?? r.CreatedAt, "—");
        SourceLabel = Source == "pos" ? "POS" : "Order";
        SourceToken = Source == "pos" ? "blue" : "neutral";
        CreditActionLabel = ReturnCreditAction.Label(r.CreditAction);
        CreditActionToken = ReturnCreditAction.Token(r.CreditAction);
        StatusLabel = ReturnStatusText.Label(r.Status);
        StatusToken = ReturnStatusText.Token(r.Status);
    }

    public string Source { get; }
    public string ReferenceId { get; }
    public string ReturnNo { get; }
    public string ReferenceNo { get; }
    public string CustomerName { get; }
    public string ReasonText { get; }
    public string ValueText { get; }
    public string DateText { get; }
    public string SourceLabel { get; }
    public string SourceToken { get; }
    public string CreditActionLabel { get; }
    public string CreditActionToken { get; }
    public string StatusLabel { get; }
    public string StatusToken { get; }

    /// <summary>
    /// Turns an underscore code into words, for example "damaged_item" becomes "Damaged Item".
    /// </summary>
    private static string Humanize(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "—";
        // RemoveEmptyEntries drops the empty pieces from doubled or trailing underscores, so w[0]
        // never indexes an empty string. Only the first letter is changed: "WRONG_size" becomes
        // "WRONG Size".
        var parts = value.Trim().Split('_', StringSplitOptions.RemoveEmptyEntries)
                         .Select(w => char.ToUpperInvariant(w[0]) + w[1..]);
        return string.Join(" ", parts);
    }
}

public static class ReturnStatusText
{
    public static string Label(string? status)
    {
        var s = (status ?? "").Trim().ToLowerInvariant();
        // Lower-cases and then capitalises only the first letter, so "  APPROVED " becomes
        // "Approved". Null or blank input becomes "—".
        return s.Length == 0 ? "—" : char.ToUpperInvariant(s[0]) + s[1..];
    }

    /// <summary>Pill token for the status.</summary>
    public static string Token(string? status) => (status ?? "").Trim().ToLowerInvariant() switch
    {
        "completed" or "processed" or "approved" => "green",
        "pending" => "amber",
        "processing" => "blue",
        "cancelled" or "rejected" => "red",
        _ => "neutral"
    };
}

public static class ReturnCreditAction
{
    public static string Label(string? action) => (action ?? "").Trim().ToLowerInvariant() switch
    {
        "credit_note" => "Credit Note",
        "refund" => "Refund",
        "cash_refund" => "Cash Refund",
        "replacement" => "Replacement",
        "account_credit" => "Account Credit",
        "adjust_invoice" => "Adjust Invoice",
        "none" => "None",
        _ => "—"
    };

    /// <summary>
    /// Actions with no case here, including "replacement" and "none", get "neutral".
    /// </summary>
    public static string Token(string? action) => (action ?? "").Trim().ToLowerInvariant() switch
    {
        "credit_note" or "adjust_invoice" => "blue",
        "refund" or "cash_refund" => "green",
        "account_credit" => "amber",
        _ => "neutral"
    };
}
