namespace Seldarix.Terminal.Core.Offline;

/// <summary>
/// Single source of truth for the offline-cache <c>meta</c> keys (and the
/// retired legacy ones).
/// </summary>
public static class OfflineKeys
{
    /// <summary>
    /// These strings are keys already stored on devices; renaming one orphans the value cached
    /// under the old name.
    /// </summary>
    public const string User = "user";
    public const string Session = "session";
    public const string CashMethod = "cash_method";
    public const string PaymentMethods = "payment_methods";

    /// Catalog sync state.
    public const string SnapshotId = "snapshot_id";
    /// <summary>
    /// Kept apart from DiscountCursor so catalog and discount sync can advance independently.
    /// </summary>
    public const string CatalogCursor = "catalog_cursor";
    public const string DiscountCursor = "discount_cursor";
    /// <summary>
    /// Lets the cache tell whether the stored catalog belongs to the current branch.
    /// </summary>
    public const string CatalogBranchId = "catalog_branch_id";
    public const string CatalogSchemaVersion = "catalog_schema_version";

    /// POS cart cached so a locked sale survives an app restart.
    public const string StashedCart = "stashed_cart";

    /// Legacy keys.
    public const string LegacyCatalog = "catalog";
    /// <summary>
    /// Kept so old entries can still be found and removed; no new data belongs under these keys.
    /// </summary>
    public const string LegacyDiscountTypes = "discount_types";
}
