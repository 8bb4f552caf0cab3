using System.Text.Json.Serialization;

namespace Seldarix.Terminal.Core.Api;

/// <summary>A product with its variants, price tiers and FEFO batches — what the POS picks from.</summary>
public class PosProduct
{
    public string Id { get; set; } = "";
    public string? Sku { get; set; }
    public string? Barcode { get; set; }
    public string? Category { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// The base selling price. Tiers and variants carry their own amounts, which are separate from
    /// this one.
    /// </summary>
    public decimal Price { get; set; }

    /// <summary>Default product-select tax-rate UUID; the server catalog emits <c>tax_rate.id</c>.</summary>
    [JsonPropertyName("tax_rate")]
    public PosTaxRate? TaxRate { get; set; }

    /// <summary>Whether the tenant tracks stock batches for this product (online catalogs only).</summary>
    [JsonPropertyName("track_batches")]
    public bool TrackBatches { get; set; }

    /// <summary>Base unit (admin-entered at create); online catalogs only.</summary>
    [JsonPropertyName("base_unit")]
    public string? BaseUnit { get; set; }

    /// <summary>Purchase pack unit; online catalogs only — null = no pack unit.</summary>
    [JsonPropertyName("purchase_pack_unit")]
    public string? PurchasePackUnit { get; set; }

    /// <summary>Base units per pack; online catalogs only — null = no pack size.</summary>
    [JsonPropertyName("purchase_pack_size")]
    public decimal? PurchasePackSize { get; set; }

    /// <summary>
    /// Usable stock where it lives on its own, i.e. non-tracked products;
    /// tracked products carry each batch's <see cref="PosBatch.RemainingQuantity"/>
    /// instead until the pool ids below land. Online catalogs only.
    /// </summary>
    [JsonPropertyName("total_stock")]
    public decimal TotalStock { get; set; }

    /// <summary>
    /// Tells variant products apart even when the Variants list is empty.
    /// </summary>
    [JsonPropertyName("has_variants")]
    public bool HasVariants { get; set; }

    /// <summary>Pool batch id when the server pre-resolved stock (null until pools land).</summary>
    [JsonPropertyName("pool_batch_id")]
    public string? PoolBatchId { get; set; }

    /// <summary>Per-product pick behaviour (default <c>direct</c>).</summary>
    [JsonPropertyName("click_type")]
    public string ClickType { get; set; } = "direct";

    /// <summary>
    /// Starts as an empty list, so a product with no price levels sells at Price alone.
    /// </summary>
    [JsonPropertyName("price_tiers")]
    public List<PosPriceTier> PriceTiers { get; set; } = new();
    /// <summary>
    /// Starts as an empty list, so a product without variants needs no null checks.
    /// </summary>
    public List<PosVariant> Variants { get; set; } = new();

    /// <summary>Remaining FEFO batches of this product (tracked products only).</summary>
    public List<PosBatch> Batches { get; set; } = new();
}

/// <summary>
/// One selectable price level — a tenant `price_levels` row. The price field names the
/// level by CODE ("wholesale", "corporate", ...), so it must NEVER be shown or persisted
/// as a number: the receipt slip and everything downstream need the price AMOUNT.
///
/// Online catalogs serialize the PriceLevel model directly (price_level_id / code / name /
/// is_default); the legacy desktop fixtures used id / name / price — both decode into the
/// same fields, the same way <see cref="PosTaxRate"/> accepts both shapes.
/// </summary>
public class PosPriceTier
{
    /// <summary>The price_level UUID — the level identity the offline receipt carries.</summary>
    [JsonPropertyName("price_level_id")]
    public string? PriceLevelId { get; set; }

    /// <summary>The level CODE, e.g. "wholesale" — the "switch price" pad button label.</summary>
    public string? Code { get; set; }

    /// <summary>The level's human label, e.g. "Wholesale — regional".</summary>
    public string Name { get; set; } = "";

    /// <summary>The level AMOUNT. Never name this field "price" — that is the level code.</summary>
    public decimal Price { get; set; }

    /// <summary>Whether this level auto-applies as every sale's HEADER starting price.</summary>
    [JsonPropertyName("is_default")]
    public bool IsDefault { get; set; }

    /// <summary>Short label — CODE, else NAME.</summary>
    public string Label => string.IsNullOrWhiteSpace(Code) ? Name.Trim() : Code.Trim();

    /// <summary>Picker line: the AMOUNT first (never the code) then the label.</summary>
    public string Display => Label.Length > 0
        ? $"{Price.ToString("N2", System.Globalization.CultureInfo.InvariantCulture)} — {Label}"
        : Price.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>The product's default sales tax rate (the live API returns rate as a percentage).</summary>
public class PosTaxRate
{
    public string Id { get; set; } = "";
    /// <summary>
    /// A percentage, not a fraction: 12 means 12%, so dividing by 100 is needed before multiplying
    /// a price by it.
    /// </summary>
    public decimal Rate { get; set; }
}

/// <summary>A product variant with its own price, barcode and batch stock.</summary>
public class PosVariant
{
    public string Id { get; set; } = "";
    public string? Sku { get; set; }
    public string? Barcode { get; set; }

    /// <summary>Variant's own display name; may fall back to the parent product name.</summary>
    public string Name { get; set; } = "";
    /// <summary>
    /// The variant's own amount, which is independent of the parent product's Price.
    /// </summary>
    public decimal Price { get; set; }

    /// <summary>Per-variant price tiers; fall back to the parent product's tiers when empty.</summary>
    [JsonPropertyName("price_tiers")]
    public List<PosPriceTier> PriceTiers { get; set; } = new();

    /// <summary>The variant's remaining batches (tracked products).</summary>
    public List<PosBatch> Batches { get; set; } = new();

    /// <summary>
    /// Sellable stock collapsed server-side across the variant's batches
    /// (alias-excluded); untracked variants carry <c>variant_quantities</c>.
    /// Online catalogs only.
    /// </summary>
    [JsonPropertyName("available_stock")]
    public decimal AvailableStock { get; set; }

    /// <summary>
    /// Whether the variant has batches is sent as its own flag, separate from whether the Batches
    /// list is empty.
    /// </summary>
    [JsonPropertyName("has_batches")]
    public bool HasBatches { get; set; }

    [JsonPropertyName("pool_batch_id")]
    public string? PoolBatchId { get; set; }
}

/// <summary>One stock batch — a lot carrying the stock for the POS (FEFO order).</summary>
public class PosBatch
{
    /// <summary>
    /// The batch id is what return and resolve bodies refer to, so it must be the server's id and
    /// not a value made on the terminal.
    /// </summary>
    public string Id { get; set; } = "";

    [JsonPropertyName("lot_number")]
    public string? LotNumber { get; set; }

    [JsonPropertyName("expiry_date")]
    public DateTime? ExpiryDate { get; set; }

    [JsonPropertyName("remaining_quantity")]
    public decimal RemainingQuantity { get; set; }

    /// <summary>Server FEFO pick order (null=last, then created_at asc).</summary>
    [JsonPropertyName("created_at")]
    public DateTime? CreatedAt { get; set; }

    /// <summary>
    /// Picker text, one of the FEFO batch choices per line.
    /// </summary>
    public string Display
    {
        get
        {
            // A missing, empty or whitespace-only lot prints as "No lot". Real lots are trimmed so
            // stray spaces don't widen the line.
            var lot = string.IsNullOrWhiteSpace(LotNumber) ? "No lot" : LotNumber!.Trim();
            var exp = Formatting.DateFmt.Date(ExpiryDate, "No expiry");
            // "0.###" drops trailing zeros and rounds to three places: 2.500 gives "2.5", 3 gives
            // "3", and 1.23456 gives "1.235". Invariant culture keeps the decimal point a dot on
            // every locale.
            var qty = RemainingQuantity.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
            // For example, lot "L7" with 2.5 units left reads "L7  ·  <expiry>  ·  2.5 left".
            return $"{lot}  ·  {exp}  ·  {qty} left";
        }
    }
}

/// <summary>
/// Offline FEFO batch resolution: POST …/products/{productId}/batches/resolve answer.
/// The server finds the earliest-expiring open-covering batch (or records a typed opening
/// stock adjustment when none exists) — so the mirror, and every unadjusted mode, carries
/// the canonical lot; a tenant setting flips the same call to "Stock needed".
/// </summary>
public class ResolveBatchResponse
{
    /// <summary>True when the server recorded a zero-stock *auto* opening adjustment.</summary>
    public bool Created { get; set; }
    /// <summary>
    /// Starts as an empty batch, so a resolve answer that has no data still yields an object rather
    /// than null.
    /// </summary>
    public PosBatch Data { get; set; } = new();
}

/// <summary>One page of a product-catalog or branch-price delta sync.</summary>
public class CatalogSyncPage
{
    /// <summary>
    /// The page position exactly as the server sends it. Together with LastPage it shows whether
    /// more pages remain.
    /// </summary>
    [JsonPropertyName("current_page")]
    public int CurrentPage { get; set; }

    /// <summary>
    /// When CurrentPage reaches this value, the page is the last one, and its ServerTime is the
    /// value to resume from.
    /// </summary>
    [JsonPropertyName("last_page")]
    public int LastPage { get; set; }

    /// <summary>Raw product rows, parsed into the mirror as JSON — its schema summary tolerates
    /// either the rich catalog shape or the lean branch-price shape (e.g. <c>has_variant</c>).</summary>
    public List<System.Text.Json.JsonElement> Data { get; set; } = new();

    /// <summary>Ids tombstoned since the watermark (catalog syncs only) — applied as deletes.</summary>
    [JsonPropertyName("removed_ids")]
    public List<string> RemovedIds { get; set; } = new();

    /// <summary>Server clock at answer time — the watermark to resume from when this is the last page.</summary>
    [JsonPropertyName("server_time")]
    public string ServerTime { get; set; } = "";
}

/// <summary>Response of <c>/api/pos/discount-types/sync</c> — delta of active types.</summary>
public class DiscountTypeSyncResponse
{
    /// <summary>
    /// Raw rows are kept as JsonElement instead of being bound to PosDiscountType, so they can be
    /// stored in the mirror as JSON.
    /// </summary>
    public List<System.Text.Json.JsonElement> Data { get; set; } = new();

    /// <summary>Ids tombstoned since the watermark — applied as local deletes.</summary>
    [JsonPropertyName("removed_ids")]
    public List<string> RemovedIds { get; set; } = new();

    /// <summary>Server clock at answer time — the watermark to resume from.</summary>
    [JsonPropertyName("server_time")]
    public string ServerTime { get; set; } = "";
}

/// <summary>A POS terminal — a pick-list row for selling.</summary>
public class PosTerminal
{
    /// <summary>
    /// Both the id and the name default to empty strings, so a terminal row that has no name still
    /// binds.
    /// </summary>
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";

    /// <summary>Short terminal code level; optional (a tenant may not use codes).</summary>
    public string? Code { get; set; }

    /// <summary>The terminal's tenant warehouse — API parity with Catalyst; used for online product pick.</summary>
    [JsonPropertyName("warehouse_id")]
    public string? WarehouseId { get; set; }

    // --- Read-only online status (server: /pos/terminals?status=1) — offline
    //     PATCH pushes overwrite them on every sweep; offline there is no status
    //     and the UI says exactly that (honest about data). ---

    [JsonIgnore]
    public bool IsInUse { get; set; }

    /// <summary>Cashier name of the open session ("Open · Dev") at the last online read.</summary>
    [JsonIgnore]
    public string? InUseBy { get; set; }

    /// <summary>The open session is this login's own.</summary>
    [JsonIgnore]
    public bool InUseByMe { get; set; }

    /// <summary>
    /// This gives three states. A terminal not in use reads "Available". One in use by another user
    /// reads "Open · &lt;name&gt;", or just "Open" when the name is blank. One open in this login's
    /// own session reads "Open · your session".
    /// </summary>
    [JsonIgnore]
    public string StatusText => !IsInUse ? "Available"
        : !InUseByMe ? (!string.IsNullOrWhiteSpace(InUseBy) ? $"Open · {InUseBy}" : "Open")
        : "Open · your session";
}

/// <summary>An open register session on a terminal.</summary>
public class PosSession
{
    /// <summary>
    /// The session id that later close and summary calls refer to.
    /// </summary>
    public string Id { get; set; } = "";

    [JsonPropertyName("terminal_id")]
    public string TerminalId { get; set; } = "";

    [JsonPropertyName("cashier_id")]
    public string CashierId { get; set; } = "";

    [JsonPropertyName("branch_id")]
    public string BranchId { get; set; } = "";

    [JsonPropertyName("session_no")]
    public string? SessionNo { get; set; }

    /// <summary>
    /// Starting float in the drawer. The expected-cash figures reconcile against it.
    /// </summary>
    [JsonPropertyName("opening_cash")]
    public decimal OpeningCash { get; set; }
    /// <summary>
    /// A free-form status string; this type gives no list of allowed values.
    /// </summary>
    public string Status { get; set; } = "";

    [JsonPropertyName("opened_at")]
    public DateTime? OpenedAt { get; set; }

    /// <summary>Terminal name from online session responses — optional display only.</summary>
    public PosTerminal? Terminal { get; set; }

    /// <summary>Cashier from session envelopes; optional.</summary>
    public SessionCashier? Cashier { get; set; }
}

/// <summary>
/// Payload of the mirrored <c>pos_close_session</c> oplog event: the server's
/// expected-cash reconciliation wire (<c>data</c> session fields + <c>summary</c>).
/// </summary>
public class CloseSessionResponse
{
    /// <summary>The session fields at close — flat on online <c>PATCH /pos/sessions/{id}/close</c>, or inside <see cref="PosSessionClosed"/> on mirrored close oplog envelopes.</summary>
    public PosSessionClosed Data { get; set; } = new();

    /// <summary>The server's reconciliation summary — raw wire JsonElement (kept verbatim; millisecond timestamps don't bind to our models).</summary>
    public System.Text.Json.JsonElement Summary { get; set; }
}

/// <summary>Session row with the closed-out reconciliation fields.</summary>
public class PosSessionClosed : PosSession
{
    /// <summary>
    /// These three values come from the server at close and are kept as received; none of them is
    /// worked out on the terminal.
    /// </summary>
    [JsonPropertyName("closing_cash")]
    public decimal ClosingCash { get; set; }

    [JsonPropertyName("expected_cash")]
    public decimal ExpectedCash { get; set; }

    [JsonPropertyName("cash_variance")]
    public decimal CashVariance { get; set; }
}

/// <summary>Online <c>data.terminal</c> / <c>data.cashier</c> nested in session envelopes.</summary>
public class PosNameRef
{
    public string Id { get; set; } = "";
    public string? Name { get; set; }
}

/// <summary>One row of <c>GET /pos/sessions</c>'s <c>data.items[]</c> (session history list — title + right column totals like web).</summary>
public class PosSessionRow
{
    public string Id { get; set; } = "";
    public string Status { get; set; } = "";

    /// <summary>HQ session reference (<c>PS-YYYYMMDD-cashier-n</c>) — assigned at register open and shown on online web/mobile; optional so older mirrored rows still bind.</summary>
    [JsonPropertyName("session_no")]
    public string? SessionNo { get; set; }

    [JsonPropertyName("opening_cash")]
    public decimal OpeningCash { get; set; }

    /// <summary>
    /// Nullable here, unlike on PosSessionClosed, because a session that is still open has no
    /// closing, expected or variance figures yet.
    /// </summary>
    [JsonPropertyName("closing_cash")]
    public decimal? ClosingCash { get; set; }

    [JsonPropertyName("expected_cash")]
    public decimal? ExpectedCash { get; set; }

    [JsonPropertyName("cash_variance")]
    public decimal? CashVariance { get; set; }

    /// <summary>
    /// Open and close times stay null when absent instead of taking the default DateTime.
    /// </summary>
    [JsonPropertyName("opened_at")]
    public DateTime? OpenedAt { get; set; }

    [JsonPropertyName("closed_at")]
    public DateTime? ClosedAt { get; set; }

    /// <summary>Transaction count for the session (withCount on the list endpoint).</summary>
    [JsonPropertyName("transactions_count")]
    public int TransactionsCount { get; set; }

    /// <summary>Sum of transaction totals for the session (withSum on the list endpoint).</summary>
    [JsonPropertyName("total_sales")]
    public decimal TotalSales { get; set; }

    /// <summary>Online terminal name only — optional.</summary>
    public PosNameRef? Terminal { get; set; }

    /// <summary>Session cashier — its name is the history ROW TITLE like web/mobile.</summary>
    public SessionCashier? Cashier { get; set; }
}

/// <summary>
/// <c>GET /api/pos/sessions/{id}/summary</c> payload — the live end-of-shift reconciliation (mirrors
/// <c>PosSessionController::summary</c>): completed/void counts, method-grouped payment buckets,
/// and the live expected drawer. Refund-kind transactions already net out of <c>TotalSales</c>.
/// </summary>
public class PosSessionSummary
{
    /// <summary>
    /// Counts and amounts default to 0 when absent, so an empty session summary reads as all zeros.
    /// </summary>
    [JsonPropertyName("transaction_count")]
    public int TransactionCount { get; set; }

    [JsonPropertyName("void_count")]
    public int VoidCount { get; set; }

    /// <summary>
    /// Net of refund-kind transactions. GrossSales holds the amount before that netting.
    /// </summary>
    [JsonPropertyName("total_sales")]
    public decimal TotalSales { get; set; }

    /// <summary>Gross cash take before refund-kind transactions netted out of tendered sales.</summary>
    [JsonPropertyName("gross_sales")]
    public decimal GrossSales { get; set; }

    [JsonPropertyName("refund_count")]
    public int RefundCount { get; set; }

    [JsonPropertyName("refund_amount")]
    public decimal RefundAmount { get; set; }

    [JsonPropertyName("void_amount")]
    public decimal VoidAmount { get; set; }

    [JsonPropertyName("opening_cash")]
    public decimal OpeningCash { get; set; }

    /// <summary>
    /// The live expected drawer figure as sent by the server; it is not recomputed here from the
    /// other fields.
    /// </summary>
    [JsonPropertyName("expected_cash")]
    public decimal ExpectedCash { get; set; }

    [JsonPropertyName("cash_expenses")]
    public decimal CashExpenses { get; set; }

    /// <summary>Completed-sale tender by method (open kinds) — the detail page's two-column payment list.</summary>
    [JsonPropertyName("sales_by_method")]
    public List<PosSalesByMethod> SalesByMethod { get; set; } = new();
}

/// <summary>One entry of <see cref="PosSessionSummary.SalesByMethod"/> (<c>{type?, name, amount}</c>).</summary>
public class PosSalesByMethod
{
    /// <summary>Standard payment-method code (cash/card/bank_transfer/pos_terminal/cheque); null for "other".</summary>
    public string? Type { get; set; }

    /// <summary>
    /// The display name is kept even when Type is null, because for "other" methods it is the only
    /// label.
    /// </summary>
    public string Name { get; set; } = "";
    public decimal Amount { get; set; }
}

/// <summary>
/// <c>GET /pos/terminals/{id}/active-session</c> data (null when free) — lets the picker
/// join a shift opened from any device; the terminal's session link is tenant-scoped.
/// </summary>
public class PosTerminalActiveSession
{
    /// <summary>
    /// Only the id and the cashier are needed to join a shift that is already open.
    /// </summary>
    public string Id { get; set; } = "";
    public SessionCashier? Cashier { get; set; }
}

/// <summary>A versioned price snapshot (current revision of a terminal/branch).</summary>
public class PriceSnapshot
{
    public string Id { get; set; } = "";
    /// <summary>
    /// The snapshot revision, which tells one price snapshot from the next for the same terminal or
    /// branch.
    /// </summary>
    public int Version { get; set; }

    [JsonPropertyName("created_at")]
    public DateTime? CreatedAt { get; set; }

    /// <summary>The merged price rows as the server shipped them (parsed into the mirror as JSON).</summary>
    public System.Text.Json.JsonElement Payload { get; set; }
}

/// <summary>
/// One versioned discount/markdown type (<c>discount_types</c> delta sync):
/// pct vs fixed, label, whether the sale must name a customer ID (the young
/// app's SC/PWD panel), line/transaction scope, active flag — the terminal
/// renders only these rows, a type off the server list never exists — and
/// whether applying needs a manager PIN via the verify flow
/// (<see cref="RequiresApproval"/>).
/// </summary>
public class PosDiscountType
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Code { get; set; }
    /// <summary>
    /// When absent, this defaults to "percentage". How Value is read depends on this field.
    /// </summary>
    public string Type { get; set; } = "percentage";
    /// <summary>
    /// Read according to Type: for a percentage, 10 means 10%. For a fixed type it is an amount.
    /// </summary>
    public decimal Value { get; set; }

    /// <summary>
    /// True for SC/PWD-style fixed VAT exemptions; channel clients still discount gross
    /// first, then rebaseline tax from that discounted subtotal.
    /// </summary>
    [JsonPropertyName("requires_vat_exemption")]
    public bool RequiresVatExemption { get; set; }

    /// <summary>"line" or "transaction" — where the discount applies.</summary>
    [JsonPropertyName("applies_to")]
    public string AppliesTo { get; set; } = "transaction";
    /// <summary>
    /// When true, the sale must record a customer ID, and IdLabel and IdPlaceholder give the prompt
    /// text for it.
    /// </summary>
    [JsonPropertyName("requires_id")] public bool RequiresId { get; set; }
    [JsonPropertyName("id_label")] public string? IdLabel { get; set; }
    [JsonPropertyName("id_placeholder")] public string? IdPlaceholder { get; set; }
    /// <summary>
    /// When true, applying this discount needs a manager PIN through the verify flow.
    /// </summary>
    [JsonPropertyName("requires_approval")] public bool RequiresApproval { get; set; }
    public string? Description { get; set; }
    /// <summary>
    /// Defaults to true, so a row that leaves out is_active counts as active.
    /// </summary>
    [JsonPropertyName("is_active")] public bool IsActive { get; set; } = true;
    [JsonPropertyName("sort_order")] public int SortOrder { get; set; }
}

/// <summary><c>/pos/discount-types</c> answer — list rows.</summary>
public class DiscountTypeCollection
{
    public List<PosDiscountType> Data { get; set; } = new();
}

/// <summary><c>POST /pos/verify-manager-pin</c> answer — the manager who approved.</summary>
public class ValidateManagerPinResponse
{
    /// <summary>
    /// False unless the server sends true, so a body missing this field never reads as an approval.
    /// </summary>
    public bool Valid { get; set; }

    [JsonPropertyName("manager_id")]
    public string? ManagerId { get; set; }

    [JsonPropertyName("manager_name")]
    public string? ManagerName { get; set; }

    public string? Role { get; set; }
}

/// <summary><c>POST /pos/transactions/{id}/process-return</c> body — a stock return.</summary>
public class ProcessPosReturnRequest
{
    /// <summary>
    /// Starts as an empty list, so a request built without items serializes as an empty array and
    /// not as null.
    /// </summary>
    public List<ProcessPosReturnItem> Items { get; set; } = new();

    /// <summary>The return-reason key.</summary>
    public string Reason { get; set; } = "";

    // Null is dropped so the verified online POST body stays exactly reason + items
    // (the offline oplog clone keeps the explicit null in its envelope instead).
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Notes { get; set; }
}

/// <summary>One transaction item selected for return.</summary>
public class ProcessPosReturnItem
{
    /// <summary>The ORIGINAL transaction item id this return refers to.</summary>
    [JsonPropertyName("pos_transaction_item_id")]
    public string PosTransactionItemId { get; set; } = "";

    /// <summary>Batch to put stock back into — null for products without batch tracking.</summary>
    [JsonPropertyName("product_batch_id"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ProductBatchId { get; set; }

    /// <summary>
    /// A decimal quantity, so a fraction of a unit can be returned.
    /// </summary>
    [JsonPropertyName("quantity_returned")]
    public decimal QuantityReturned { get; set; }

    /// <summary>Item condition key (default <c>good</c>).</summary>
    public string Condition { get; set; } = "good";

    /// <summary>
    /// Defaults to true, matching the "good" default condition. A damaged return has to set this to
    /// false itself.
    /// </summary>
    [JsonPropertyName("is_restockable")]
    public bool IsRestockable { get; set; } = true;
}

/// <summary><c>PATCH /api/price-levels/reorder</c> body — absent levels keep their position.</summary>
public class ReorderPriceLevelsRequest
{
    /// <summary>
    /// Only the levels listed here are moved; levels left out keep the position they already have.
    /// </summary>
    public List<string> Order { get; set; } = new();
}

/// <summary>A line-item warehouse (present only on sales spanning more than one warehouse).</summary>
public class WarehouseRef
{
    /// <summary>
    /// Nullable, and set only when a sale spans more than one warehouse.
    /// </summary>
    public string? Name { get; set; }
}
