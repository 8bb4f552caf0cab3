using System.Globalization;
using Seldarix.Terminal.Core.Api;
using Seldarix.Terminal.Core.Formatting;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>One disposal record, flattened for Compass's <c>.mobile-table</c>.</summary>
/// <remarks>
/// Everything is pre-formatted here — the templates never format anything — because there is only
/// one rendering site for this list (the Activity drawer), so the row formats where the value
/// comes from.
///
/// The list caps at its 30 newest records (<c>limit=30</c>) and shows either one page's content
/// or the <c>empty_message</c>; it does not page.
///
/// Deliberate omissions, narrower than the API row:
///
///   * The product's <c>DrugText</c> subline (generic + strength) — the row template renders it,
///     but the mobile header's allowlist serializer emits only
///     <c>"id", "name", "sku", "barcode"</c> for the product, so it is always empty here. The web
///     disposals page has the same gap. Restore the line when that serializer emits brand /
///     generic / strength.
///   * The bucket (<c>expiring_soon</c>) style modifier on pending rows — it needs the sibling
///     expiring batch and tints the left rail a700/a600/amber by total urgency; the danger tone
///     every pending row takes in this list reads the same at 320px.
/// </remarks>
public sealed class DisposalRow
{
    /// <summary>
    /// Invariant culture keeps the quantity text independent of the machine's regional settings.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Ci = System.Globalization.CultureInfo.InvariantCulture;

    public DisposalRow(DisposalRecord d)
    {
        Id = d.Id;
        // An empty string rather than null, so callers can send the id back without a null check.
        ProductBatchId = d.ProductBatchId ?? "";

        // The two approval buttons render only on a pending row.
        IsPending = d.IsPending;

        (StatusToken, StatusLabel) = (d.Status ?? "").Trim().ToLowerInvariant() switch
        {
            "approved" => ("green", "Approved"),
            "declined" => ("red", "Declined"),
            _ => ("amber", "Pending Approval"),
        };

        // Template: `requested_at.strftime('%b %d, %Y')` under the "Requested" heading, then in the
        // drawer sublabel: `Requested <span class="ut">{{ date }}</span>`.
        RequestedText = DateFmt.Date(d.DisposedAt, "—");
        // Both texts come from DisposedAt; a missing date renders "—" in both places.
        RequestedDetailText = DateFmt.DateTime(d.DisposedAt, "—");

        // Template: `{{ disposal.product.name | default('—') }}`.
        ProductName = string.IsNullOrWhiteSpace(d.Product?.Name) ? "—" : d.Product!.Name;

        // Template: `{% if disposal.product and (disposal.product.barcode or disposal.product.sku) %}`.
        string sku = string.IsNullOrWhiteSpace(d.Product?.Barcode) ? d.Product?.Sku : d.Product!.Barcode;
        // An all-whitespace barcode falls back to the SKU. When both are missing, the result is
        // empty and HasSku hides the span.
        Sku = sku?.Trim() ?? "";
        HasSku = Sku.Length > 0;

        // Template: `{{ disposal.batch.batch_no or ('LOT ' ~ (disposal.batch.lot_number or '—')) }}`.
        // The literal "LOT " prefix is dropped — the column label supplies the word "Lot" — so the
        // raw lot number rides separately for the second half-line's own "Lot" label.
        string bn = d.Batch?.BatchNo?.Trim();
        BatchNo = bn is { Length: > 0 } ? bn : "—";
        string ln = d.Batch?.LotNumber?.Trim();

        // Template: the second half-line is `{% if disposal.batch.lot_number %}Lot N · {% endif %}
        // {{ disposal.disposed_quantity | standard_qty }}`.
        LotText = ln is { Length: > 0 } ? ln : "";
        HasLot = LotText.Length > 0;

        // Template: `DISPOSE_REASON_LABELS[reason]`, falling back to `reason.replace('_',' ').title()`.
        ReasonLabel = ReasonToLabel(d.Reason);

        // Template: `-{{ disposal.disposed_quantity | standard_qty }}` — reads as a negative qty
        // (the disposal reduces the batch), email too.
        QtyText = "-" + d.DisposedQuantity.ToString("0.####", Ci);

        // Template: `{{ disposal.warehouse.name if disposal.warehouse else '—' }}`.
        WarehouseName = string.IsNullOrWhiteSpace(d.Warehouse?.Name) ? "—" : d.Warehouse!.Name;

        // Template drawer sublabel: `by <em>{{ disposed_by.full_name or disposed_by.username or '—' }}</em>`.
        // The serializer omits `username` from the requester sub-object — full_name it is.
        string by = d.DisposedBy?.FullName;
        // Unlike the other names, this one is not trimmed, so whitespace-only full_name shows as
        // blank text rather than "—".
        RequestedByText = by is { Length: > 0 } ? by : "—";

        // Template drawer sublabel: `{{ approved_by.full_name or approved_by.username or '—' }}
        // ({{ approved_at.strftime('%b %d, %Y') )` — actioner + date, both "" on a pending row.
        ActionedByText = d.ApprovedBy?.FullName?.Trim() ?? "";
        // An empty fallback, not "—", so a pending row with no approver and no date leaves
        // HasActioned false.
        ActionedAtText = DateFmt.Date(d.ApprovedAt, "");
        HasActioned = ActionedByText.Length > 0 || ActionedAtText.Length > 0;

        // The decline reason on a declined record, the notes otherwise.
        Notes = d.Notes?.Trim() ?? "";
        DeclineReason = d.DeclineReason?.Trim() ?? "";
        // The status compare ignores case but, unlike the status switch, does not trim, so "
        // declined" shows Notes rather than DeclineReason.
        NotesText = string.Equals(d.Status, "declined", System.StringComparison.OrdinalIgnoreCase)
            ? DeclineReason
            : Notes;
        HasNotes = NotesText.Length > 0;

        // Email only, and only the signed-in reviewer sees the email: `review_notes` (set on
        // approve AND decline; the web row renders no Notes line at all on an approved record).
        ReviewNotes = d.ReviewNotes?.Trim() ?? "";
    }

    // Template: raw `{{ disposal.reason }}` in the email (literally "near_expiry" in a
    // customer-facing line), the friendly label in the row.
    private static string ReasonToLabel(string reason)
    {
        // The empty case is only reachable after normalisation, so a null or blank reason shows
        // "—".
        string r = (reason ?? "").Trim().ToLowerInvariant();
        return r switch
        {
            "expired" => "Expired",
            "near_expiry" => "Near Expiry",
            "damaged" => "Damaged",
            "contaminated" => "Contaminated",
            "recalled" => "Product Recall",
            "other" => "Other",
            "" => "—",
            _ => char.ToUpperInvariant(r[0]) + r[1..].Replace('_', ' '),
        };
    }

    public string Id { get; }
    public string ProductBatchId { get; }

    // ── STATUS column ────────────────────────────────────────────────────────
    public bool IsPending { get; }

    // Template pills: `pill-amber` / `pill-green` / `pill-red` (the pending token is `amber`, and
    // the drawer's own pending pill says "Pending Approval").
    public string StatusToken { get; }
    public string StatusLabel { get; }

    // Template: `{{ requested_at.strftime('%b %d, %Y') }}` then
    // `<span class="cell-sub">{{ requested_at.strftime('%b %d, %Y %H:%M') }}</span>`.
    public string RequestedText { get; }
    public string RequestedDetailText { get; }

    // ── PRODUCT column ───────────────────────────────────────────────────────
    public string ProductName { get; }
    public string Sku { get; }
    public bool HasSku { get; }

    // ── BATCH column ─────────────────────────────────────────────────────────
    public string BatchNo { get; }

    // ── REASON column ────────────────────────────────────────────────────────
    public string ReasonLabel { get; }

    public string LotText { get; }
    public bool HasLot { get; }

    // ── QTY column ───────────────────────────────────────────────────────────
    public string QtyText { get; }

    // ── WAREHOUSE column ─────────────────────────────────────────────────────
    public string WarehouseName { get; }

    // ── Drawer sublabel ("Requested <date> · by <user>") ─────────────────────
    public string RequestedByText { get; }

    // ── Drawer sublabel ("<by> (<date>)") — empty on pending rows ────────────
    public string ActionedByText { get; }
    public string ActionedAtText { get; }
    public bool HasActioned { get; }

    // ── Email (confirm + membership) ─────────────────────────────────────────
    public string Notes { get; }
    public string DeclineReason { get; }
    public string NotesText { get; }
    public bool HasNotes { get; }
    public string ReviewNotes { get; }
}
