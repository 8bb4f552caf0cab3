using System.Globalization;
using Seldarix.Terminal.Core.Api;
using Seldarix.Terminal.Core.Formatting;
// ExpenseRow.cs
// -------------
// A single row in the expenses grid. It holds the API DTO and precomputes the
// strings the list card row and detail card rendering need.
//
// Presentation values are carried as plain STRINGS (the category colour is a
// `#RRGGBB` string), so the shared ViewModel needs no WPF brush types.

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>A single row in the expenses grid: the API DTO plus precomputed
/// strings. Only Edit + Delete are offered here.</summary>
public class ExpenseRow : ViewModelBase
{
    private bool _isSelected;

    /// <summary>
    /// Flags and display strings are computed once here from the DTO and never refresh; a changed
    /// expense needs a new row.
    /// </summary>
    public ExpenseRow(Expense expense, bool canUpdate, bool canDelete)
    {
        Expense = expense;
        ExpenseNo = string.IsNullOrWhiteSpace(expense.ExpenseNo) ? "—" : expense.ExpenseNo;
        Vendor = string.IsNullOrWhiteSpace(expense.Vendor) ? "—" : expense.Vendor;
        Notes = string.IsNullOrWhiteSpace(expense.Notes) ? "—" : expense.Notes;
        // Category — colored dot in the card row; an uncategorised expense shows
        // NO dot (the HasCategory binding drives Collapsed).
        CategoryName = string.IsNullOrEmpty(expense.Category?.Name) ? "Uncategorised" : expense.Category!.Name;
        // Checks only that the category exists, so a category with an empty name still shows the
        // dot beside "Uncategorised".
        HasCategory = expense.Category is not null;
        CategoryColor = string.IsNullOrWhiteSpace(expense.Category?.Color) ? "#64748B" : expense.Category!.Color;

        DateText = DateFmt.Date(expense.ExpenseDate, "—");
        // TotalAmount once > 0, else the plain amount.
        var total = expense.TotalAmount > 0m ? expense.TotalAmount : expense.Amount;
        // Invariant culture keeps the separators fixed regardless of machine locale, e.g. 1234.5
        // becomes "₱1,234.50".
        TotalText = "₱" + total.ToString("N2", CultureInfo.InvariantCulture);
        BranchName = string.IsNullOrEmpty(expense.Branch?.Name) ? "—" : expense.Branch!.Name;
        RecordedBy = string.IsNullOrEmpty(expense.CreatedBy?.FullName) ? "—" : expense.CreatedBy!.FullName;

        // Status machine — label + badge tone.
        var status = expense.Status?.Trim().ToLowerInvariant() ?? "";
        StatusLabel = ExpenseStatusText.Label(status);
        StatusToken = ExpenseStatusText.Token(status);
        IsPending = status == "pending";
        // isDeletable: pending or rejected — a rejected expense can be corrected +
        // resubmitted (it returns to pending), hence Delete is allowed there too.
        IsDeletable = status is "pending" or "rejected";

        // Void-request state — a pending void request does NOT change the expense's
        // STATUS (it stays approved/paid); the request lives on VoidStatus. Surface
        // a "Void pending" tag so it never reads as already done.
        var vs = expense.VoidStatus?.Trim().ToLowerInvariant() ?? "none";
        // A missing VoidStatus normalises to "none", so only an explicit "pending" (any case or
        // padding) sets the flag.
        IsVoidPending = vs == "pending";

        // An approved/paid expense is never a valid edit target, so Edit is only
        // armed while the expense is pending. Delete stays gated on IsDeletable.
        ShowEdit = canUpdate && IsPending;
        // Both gates must hold: the caller's permission and the status rule. A rejected expense
        // can show Delete but never Edit.
        ShowDelete = canDelete && IsDeletable;
    }

    public Expense Expense { get; }
    public string ExpenseNo { get; }
    public string Vendor { get; }
    public string Notes { get; }
    public string CategoryName { get; }
    public bool HasCategory { get; }
    public string CategoryColor { get; }
    public string DateText { get; }
    public string TotalText { get; }
    public string BranchName { get; }
    public string RecordedBy { get; }
    public string StatusLabel { get; }
    public string StatusToken { get; }
    public bool IsPending { get; }
    /// <summary>True when a void request is awaiting owner review (server voidStatus == "pending"). Does
    /// not change the row's Status, so this is the only in-list signal a void request exists.</summary>
    public bool IsVoidPending { get; }
    public bool IsDeletable { get; }
    public bool ShowEdit { get; }
    public bool ShowDelete { get; }

    /// <summary>Multi-select flag driving the row's checkbox — mirrors
    /// <see cref="SaleRow.IsSelected"/>. The ViewModel decides eligibility.</summary>
    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
}

/// <summary>Flat model behind the expense detail side card, pre-formatted.
/// The Approve / Reject / Delete / Edit actions need the row item, which lives
/// on <see cref="ExpenseRow"/>; this model carries only what the sheet renders.</summary>
public class ExpenseDetail
{
    public ExpenseDetail(Expense e)
    {
        // Status is stored normalised, so every comparison below is against lower-case literals;
        // an absent status becomes "" and matches none of them.
        Status = e.Status?.Trim().ToLowerInvariant() ?? "";
        IsPending = Status == "pending";
        // A void request is awaiting owner review. The request does NOT change
        // Status — it lives on voidStatus — so the detail side card shows a
        // "Void pending" chip off this flag.
        VoidStatus = e.VoidStatus?.Trim().ToLowerInvariant() ?? "none";
        IsVoidPending = VoidStatus == "pending";
        // A rejected void request pairs with a non-empty voidReason just like a
        // pending one; IsVoidRejected lets the card show that reason too.
        IsVoidRejected = VoidStatus == "rejected";
        // Approved/paid, no void request already in flight.
        IsVoidable = (Status == "approved" || Status == "paid") && !IsVoidPending;
        // The display 'voided' status needs no extra flag — it is just never
        // IsPending / IsVoidable, so the side card shows no acting button.

        // The void reason banner surfaces only for void lineages: a pending
        // request, a rejected one, or a voided expense.
        VoidReason = e.VoidReason ?? "";
        // A non-empty reason alone is not enough; outside a void lineage it stays hidden.
        HasVoidReason = VoidReason.Length > 0 &&
                        (IsVoidPending || IsVoidRejected || Status == "voided");

        CategoryName = string.IsNullOrEmpty(e.Category?.Name) ? "Uncategorised" : e.Category!.Name;
        CategoryColor = string.IsNullOrWhiteSpace(e.Category?.Color) ? "#64748B" : e.Category!.Color;
        ExpenseDateText = DateFmt.Date(e.ExpenseDate, "—");
        VendorText = string.IsNullOrWhiteSpace(e.Vendor) ? "—" : e.Vendor;
        PaymentMethodText = string.IsNullOrEmpty(e.PaymentMethod?.Name) ? "—" : e.PaymentMethod!.Name;
        ReferenceText = string.IsNullOrWhiteSpace(e.ReferenceNo) ? "—" : e.ReferenceNo;
        BranchName = string.IsNullOrEmpty(e.Branch?.Name) ? "—" : e.Branch!.Name;
        RecordedByText = string.IsNullOrEmpty(e.CreatedBy?.FullName) ? "—" : e.CreatedBy!.FullName;
        // approvedBy/approvedAt may be unstamped — hide the whole row when empty.
        ApprovedByText = string.IsNullOrEmpty(e.ApprovedBy?.FullName) ? "" : e.ApprovedBy!.FullName;
        HasApprovedBy = ApprovedByText.Length > 0;
        // Approval time falls back to "" so it vanishes along with the hidden approver row.
        ApprovedAtText = DateFmt.DateTime(e.ApprovedAt, "");

        AmountText = Money(e.Amount);
        // Tax text is always formatted, even at zero; HasTax decides whether it is shown.
        TaxText = Money(e.TaxAmount);
        HasTax = e.TaxAmount > 0m;
        // A non-positive total falls back to the plain amount, e.g. Amount 500, TotalAmount 0
        // gives "₱500.00".
        TotalText = Money(e.TotalAmount > 0m ? e.TotalAmount : e.Amount);

        Description = string.IsNullOrWhiteSpace(e.Description) ? "—" : e.Description;
        // Notes default to "" here, not "—" as on the list row, so HasNotes can hide the section.
        Notes = e.Notes ?? "";
        HasNotes = Notes.Length > 0;
        // rejectionReason is shown for ANY non-empty value (every status) — it is
        // the visible reason behind the Rejected chip.
        RejectionReason = e.RejectionReason ?? "";
        HasRejectionReason = RejectionReason.Length > 0;
        ReviewNotes = e.ReviewNotes ?? "";
        HasReviewNotes = ReviewNotes.Length > 0;
    }

    public string Status { get; }
    public bool IsPending { get; }
    /// <summary>The expense's own void-request state (server voidStatus): none / pending / approved / rejected.
    /// VoidStatus == "pending" means a staff request is awaiting owner review — the expense Status is
    /// unchanged (still approved/paid), so the side card shows a "Void pending" chip, not "Voided".</summary>
    public string VoidStatus { get; }
    public bool IsVoidPending { get; }
    public bool IsVoidRejected { get; }
    public bool IsVoidable { get; }
    public string VoidReason { get; }
    public bool HasVoidReason { get; }
    public string CategoryName { get; }
    public string CategoryColor { get; }
    public string ExpenseDateText { get; }
    public string VendorText { get; }
    public string PaymentMethodText { get; }
    public string ReferenceText { get; }
    public string BranchName { get; }
    public string RecordedByText { get; }
    public string ApprovedByText { get; }
    public bool HasApprovedBy { get; }
    public string ApprovedAtText { get; }
    public string AmountText { get; }
    public string TaxText { get; }
    public bool HasTax { get; }
    public string TotalText { get; }
    public string Description { get; }
    public string Notes { get; }
    public bool HasNotes { get; }
    public string RejectionReason { get; }
    public bool HasRejectionReason { get; }
    public string ReviewNotes { get; }
    public bool HasReviewNotes { get; }

    /// <summary>
    /// Uses the same invariant "N2" rule as ExpenseRow.TotalText so list and card amounts match.
    /// </summary>
    private static string Money(decimal value) => "₱" + value.ToString("N2", CultureInfo.InvariantCulture);
}

/// <summary>The shared expense-status vocabulary (labels + badge tones).
/// Unknown statuses capitalise as-is.</summary>
public static class ExpenseStatusText
{
    /// <summary>Label for a normalized (lower-cased + trimmed) status string.</summary>
    public static string Label(string status) => status switch
    {
        "pending" => "Pending",
        "approved" => "Approved",
        "rejected" => "Rejected",
        "paid" => "Paid",
        "voided" => "Voided",
        _ => status.Length == 0 ? "—" : char.ToUpperInvariant(status[0]) + status[1..]
    };

    /// <summary>The row's badge colour token (approved/paid = green,
    /// pending = amber, rejected/voided = red, else neutral).</summary>
    public static string Token(string status) => status switch
    {
        "approved" or "paid" => "green",
        "pending" => "amber",
        "rejected" or "voided" => "red",
        _ => "neutral"
    };
}
