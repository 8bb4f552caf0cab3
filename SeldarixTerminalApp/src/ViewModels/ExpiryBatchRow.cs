using System;
using System.Globalization;
using System.Linq;
using Seldarix.Terminal.Core.Api;
using Seldarix.Terminal.Core.Formatting;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>One batch in a destroy-by-date bucket, flattened for Compass's <c>.mobile-table</c>.</summary>
/// <remarks>
/// The <c>_batch_row.html</c> partial is the single source of truth: the in-drawer bucket table,
/// and both the partial-update sheet and the alert-link sheet, all render it. Everything is
/// pre-formatted here — the templates never format anything — because all three call sites bind
/// the same rows.
///
/// The sheets differ only in the action column: the alert-link sheet shows both action buttons;
/// the partial-update sheet shows Revoke where the batch has a pending request and an Accept
/// button opening the partial-remove dialog otherwise. That 4-way `action_mode` collapses to
/// <see cref="HasPendingDisposal"/>, because the EXPIRING tab only holds heads — never the
/// recorded half of a partial pair, and never `disposal_requested` batches (the API filters
/// those at the page level) — so the two pairs are unreachable in this context.
/// </remarks>
public sealed class ExpiryBatchRow
{
    /// <summary>
    /// Invariant culture keeps the decimal point and group separators fixed whatever the desktop's
    /// regional settings, so quantity and cost text reads the same on every terminal.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Ci = System.Globalization.CultureInfo.InvariantCulture;

    public ExpiryBatchRow(ExpiryBatch b)
    {
        Id = b.Id;
        // Null ids become empty strings so bindings and the form round trip never carry a null
        // key.
        ProductId = b.ProductId ?? "";

        // Template: `{{ bucket_row.product.name | default('—') }}`.
        ProductName = string.IsNullOrWhiteSpace(b.Product?.Name) ? "—" : b.Product.Name;

        // Template: `{{ p.barcode or p.sku }}` behind `{% if p.barcode or p.sku %}`. `or`, not `??`,
        // so an empty string barcode falls through to the SKU the same way Jinja's falsiness does.
        string ch = string.IsNullOrWhiteSpace(b.Product?.Barcode) ? b.Product?.Sku : b.Product!.Barcode;
        // A barcode of only whitespace falls through to the SKU, and a SKU of only whitespace
        // trims to empty, which then hides the line through HasSku.
        Sku = ch?.Trim() ?? "";
        HasSku = Sku.Length > 0;

        // Join of generic + strength, the same shape as the expiring-row drug spec.
        string generic = b.Product?.DrugDetail?.GenericName?.Trim() ?? "";
        string strength = b.Product?.DrugDetail?.Strength?.Trim() ?? "";
        // Empty parts are filtered before the join, so one missing half leaves no stray space:
        // generic "Paracetamol" with no strength gives "Paracetamol".
        DrugText = string.Join(" ", new[] { generic, strength }.Where(s => s.Length > 0));
        HasDrug = DrugText.Length > 0;

        // Template: `{{ b.batch_no or ('LOT ' ~ b.lot_number) or '—' }}`. The literal "LOT " prefix
        // is dropped here (the column supplies the word "Lot").
        string bn = b.BatchNo?.Trim();
        // Batch and lot each fall back to "—" on their own; unlike the template, the lot never
        // fills in for a missing batch number here.
        BatchNo = bn is { Length: > 0 } ? bn : "—";
        string ln = b.LotNumber?.Trim();
        LotText = ln is { Length: > 0 } ? ln : "—";

        ExpiryDate = b.ExpiryDate;
        // The formatted text carries the dash, while ExpiryDate above keeps the null for the form.
        ExpiryText = DateFmt.Date(b.ExpiryDate, "—");

        // Normalised before the switch, so " Critical " still maps to the amber critical pill;
        // anything unrecognised lands on neutral "—".
        UrgencyLevel = (b.UrgencyLevel ?? "").Trim().ToLowerInvariant();
        DaysUntilExpiry = b.DaysUntilExpiry;
        (UrgencyToken, UrgencyLabel) = UrgencyLevel switch
        {
            "expired" => ("red", "Expired"),
            "critical" => ("amber", "Expiring ≤ 7 days"),
            "warning" => ("blue", "Expiring ≤ 30 days"),
            "monitor" => ("neutral", "Expiring ≤ 90 days"),
            _ => ("neutral", "—"),
        };

        // Template: expired → `{{ -days_until_expiry }}d ago`; due today → `Today!`; else
        // `{{ days_until_expiry }}d` with the amber metric mod when the urgency is critical/warning.
        if (b.DaysUntilExpiry is int d)
        {
            // Negative days are shown as a positive age: -3 gives "3d ago".
            if (d < 0)
            {
                DaysText = $"{Math.Abs(d)}d ago";
                DaysToken = "red";
            }
            else if (d == 0)
            {
                DaysText = "Today!";
                DaysToken = "red";
            }
            else
            {
                DaysText = $"{d}d";
                // A positive day count with a missing or unknown urgency level gets blue, the same
                // token as monitor.
                DaysToken = UrgencyLevel is "critical" or "warning" ? "amber" : "blue";
            }
        }
        else
        {
            DaysText = "—";
            DaysToken = "neutral";
        }

        RemainingQuantity = b.RemainingQuantity;
        // "0.####" drops trailing zeros and rounds past four places: 12.5000 gives "12.5", 3 gives
        // "3", 0.12345 gives "0.1235".
        RemainingText = b.RemainingQuantity.ToString("0.####", Ci);

        WarehouseId = b.Warehouse?.Id ?? "";
        WarehouseName = string.IsNullOrWhiteSpace(b.Warehouse?.Name) ? "—" : b.Warehouse!.Name;

        CostPerUnit = b.CostPerUnit;
        // N2 always shows two decimals with comma grouping: 1234.5 gives "₱1,234.50". A null cost
        // shows "—", and a zero cost still shows "₱0.00".
        UnitCostText = b.CostPerUnit is decimal c ? "₱" + c.ToString("N2", Ci) : "—";

        // Template: `{% if b.disposal_requested or b.pending_disposal %}disabled{% endif %}`.
        // Driving the command's disabled state keeps the picker's own guard from ever firing.
        HasPendingDisposal = b.HasPendingDisposal;
    }

    public string Id { get; }
    public string ProductId { get; }

    // Template: `<div class="line-item-name">{{ bucket_row.product.name | default('—') }}</div>`
    public string ProductName { get; }

    // Template: `<span class="line-meta">{{ p.barcode or p.sku }}</span>`, inside
    // `{% if p.barcode or p.sku %}`.
    public string Sku { get; }
    public bool HasSku { get; }

    // Template: the `.sub` div holding generic + strength, inside
    // `{% if bucket_row.product.drug_generic_name or bucket_row.product.drug_strength %}`.
    // The two are joined with a space and the whole subline is hidden when both are empty.
    public string DrugText { get; }
    public bool HasDrug { get; }

    // Template: `{{ b.batch_no or ('LOT ' ~ b.lot_number) or '—' }}` and `{{ b.lot_number or '—' }}`.
    public string BatchNo { get; }
    public string LotText { get; }

    // Template: `{{ b.expiry_date.strftime(...) if b.expiry_date else '—' }}` and the raw ISO
    // attribute the fullscreen form sends back to the API as the op's `expiry_date`. Null when
    // missing, not "—": a null ISO there rather than a value the date input can't parse back
    // through `ParseDate`.
    public DateTime? ExpiryDate { get; }

    public string ExpiryText { get; }

    // Drives the fullscreen form's urgency note (its copy was written for exactly these four
    // levels) and the days cell below.
    public string UrgencyLevel { get; }

    // Null when the expiry date is missing — the note then falls back on `__isExpired`, and the
    // mobile op ships no `days_until_expiry` to compare against zero either.
    public int? DaysUntilExpiry { get; }

    // Template: `<span class="py-template-pill pill-{{ b.urgency_level or 'neutral' }}">`, with
    // the label from `URGENCY_META`; unknown levels fall through to `neutral` / `—`, the same
    // fallback the template has. Tokens, not classes — see `StatusTones.ToneToClass` — so the
    // mobile (`Mt*`) inventory tile can read the exact same token, with its own predicate.
    public string UrgencyToken { get; }
    public string UrgencyLabel { get; }

    // Template: expired → `{{ -days_until_expiry }}d ago` with `metric-red`; due today →
    // `Today!` with `metric-red`; otherwise `{{ days_until_expiry }}d` with `metric-amber` when
    // the level is critical/warning and `metric-blue` otherwise, and `—` with
    // `metric-neutral` when the date is missing.
    public string DaysText { get; }
    public string DaysToken { get; }

    // Template: `{{ b.remaining_quantity | standard_qty }}`.
    public decimal RemainingQuantity { get; }
    public string RemainingText { get; }

    // Template: `{{ b.warehouse.name or '—' }}` and the raw key the fullscreen QTY scope sends
    // back as `warehouse_id`.
    public string WarehouseId { get; }
    public string WarehouseName { get; }

    // Template: `{{ '₱' ~ '{:,.2f}'.format(b.cost_per_unit) if b.cost_per_unit is not none else '—' }}`.
    public decimal? CostPerUnit { get; }
    public string UnitCostText { get; }

    // See ctor.
    public bool HasPendingDisposal { get; }
}
