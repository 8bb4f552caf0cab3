/*
 * Turns one StockAdjustment from the API into a read-only display row: every label, colour token
 * and visibility flag is computed once in the constructor, and the properties only expose those
 * results. Missing text becomes "—" for fields that always show, or "" paired with a Has… flag for
 * fields the view can hide. Colour tokens such as "green", "red", "amber" and "blue" are plain
 * strings chosen together with the label they go with.
 */
using System;
using System.Globalization;
using Seldarix.Terminal.Core.Api;
using Seldarix.Terminal.Core.Formatting;

namespace Seldarix.Terminal.App.ViewModels;

public sealed class AdjustmentRow
{
    public AdjustmentRow(StockAdjustment a)
    {
        Id = a.Id;
        AdjustmentNo = string.IsNullOrWhiteSpace(a.AdjustmentNo) ? "—" : a.AdjustmentNo;
        IsPending = a.IsPending;

        ProductName = string.IsNullOrWhiteSpace(a.Product?.Name) ? "—" : a.Product!.Name;

        // Optional text fields use "" rather than "—" so that the paired Has… flag can be derived
        // from the length.
        VariantName = a.Variant?.Name?.Trim() ?? "";
        HasVariant = VariantName.Length > 0;

        // Matching ignores case and surrounding spaces; any other value, including null, falls to
        // Count Correction.
        var (typeToken, typeLabel) = a.AdjustmentType?.Trim().ToLowerInvariant() switch
        {
            "batch_correction" => ("inactive", "Batch Correction"),
            _ => ("blue", "Count Correction"),
        };
        TypeToken = typeToken;
        TypeLabel = typeLabel;

        // Positive values get an explicit sign and up to four decimals: 2.5 gives "+2.5", -3 gives
        // "-3", 0 gives "0", and 1.23456 rounds to "+1.2346".
        QuantityText = a.Quantity.ToString("+0.####;-0.####;0", CultureInfo.InvariantCulture);
        QuantityToken = a.Quantity > 0 ? "green" : a.Quantity < 0 ? "red" : "neutral";

        WarehouseName = string.IsNullOrWhiteSpace(a.Warehouse?.Name) ? "—" : a.Warehouse!.Name;

        BranchName = a.Branch?.Name?.Trim() ?? "";
        HasBranch = BranchName.Length > 0;

        var by = a.RequestedBy?.FullName?.Trim();
        RequestedByText = by is { Length: > 0 } ? by : "—";
        // The same timestamp feeds a short date for the list and a date-time for the detail view,
        // each given "—" as its fallback argument.
        SubmittedText = DateFmt.Date(a.RequestedAt, "—");
        SubmittedDetailText = DateFmt.DateTime(a.RequestedAt, "—");

        // Only "approved" and "rejected" are recognised; null or any other status shows as Pending
        // in amber.
        var (statusToken, statusLabel) = a.Status?.Trim().ToLowerInvariant() switch
        {
            "approved" => ("green", "Approved"),
            "rejected" => ("red", "Rejected"),
            _ => ("amber", "Pending"),
        };
        StatusToken = statusToken;
        StatusLabel = statusLabel;

        Reason = a.Reason?.Trim() ?? "";
        HasReason = Reason.Length > 0;

        var batchNo = a.Batch?.BatchNo?.Trim();
        var batchLot = a.Batch?.LotNumber?.Trim();
        // Prefers the batch number, falls back to the lot number, and leaves "" when neither has
        // text after trimming.
        BatchText = batchNo is { Length: > 0 } ? batchNo : (batchLot is { Length: > 0 } ? batchLot : "");
        HasBatch = BatchText.Length > 0;

        // A null quantity shows "—" while zero shows "0", so the two stay distinguishable.
        QtyBeforeText = a.QtyBefore is { } qb ? qb.ToString("0.####", CultureInfo.InvariantCulture) : "—";
        QtyAfterText = a.QtyAfter is { } qa ? qa.ToString("0.####", CultureInfo.InvariantCulture) : "—";

        ReviewedByText = a.ReviewedBy?.FullName?.Trim() ?? "";
        // Review fields fall back to "" instead of "—" because HasReview below tests their
        // lengths.
        ReviewedAtText = DateFmt.DateTime(a.ReviewedAt, "");
        ReviewNotes = a.ReviewNotes?.Trim() ?? "";
        // The review block shows only for rows not flagged pending and only when at least one
        // review field has content; it keys off IsPending, not the Status label.
        HasReview = !a.IsPending && (ReviewedByText.Length > 0 || ReviewedAtText.Length > 0 || ReviewNotes.Length > 0);
        HasReviewNotes = ReviewNotes.Length > 0;
    }

    public string Id { get; }
    public string AdjustmentNo { get; }
    public bool IsPending { get; }

    public string ProductName { get; }
    public string VariantName { get; }
    public bool HasVariant { get; }

    public string TypeToken { get; }
    public string TypeLabel { get; }

    public string QuantityText { get; }
    public string QuantityToken { get; }

    public string WarehouseName { get; }
    public string BranchName { get; }
    public bool HasBranch { get; }

    public string RequestedByText { get; }
    public string SubmittedText { get; }
    public string SubmittedDetailText { get; }

    public string StatusToken { get; }
    public string StatusLabel { get; }

    public string Reason { get; }
    public bool HasReason { get; }

    public string BatchText { get; }
    public bool HasBatch { get; }

    public string QtyBeforeText { get; }
    public string QtyAfterText { get; }

    public string ReviewedByText { get; }
    public string ReviewedAtText { get; }
    public string ReviewNotes { get; }
    public bool HasReview { get; }
    public bool HasReviewNotes { get; }
}
