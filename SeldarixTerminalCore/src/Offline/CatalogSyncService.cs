using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.Core.Offline;

/// <summary>
/// Keeps the local catalog replica current: seeds from the offline cache instantly,
/// then reconciles products/variants/batches and discount types against the server
/// incrementally (cursor-based) whenever the terminal is online.
/// </summary>
public class CatalogSyncService
{
    /// <summary>
    /// Upper bound on pages fetched in one pass, so a server that keeps reporting more pages cannot
    /// loop forever; at 100 rows a page this caps a pass at 20,000 rows.
    /// </summary>
    private const int MaxPages = 200;
    private readonly SeldarixApiClient _api;
    private readonly OfflineStore _store;
    /// <summary>
    /// Serialises SyncAsync, ForceResyncAsync and RefreshProductsAsync so two passes never
    /// interleave store writes or cursor updates.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    // Swapped atomically so readers never see a half-updated list.
    private IReadOnlyList<PosProduct> _products = System.Array.Empty<PosProduct>();
    private IReadOnlyList<PosDiscountType> _discounts = System.Array.Empty<PosDiscountType>();

    /// <summary>
    /// Bumping this value makes EnsureSchemaConsistency wipe cached products and their cursor on
    /// the next load or sync.
    /// </summary>
    private const string CatalogSchemaVersion = "2";

    /// <summary>
    /// Used when no discount cursor is stored, so the first discount pull asks for every change
    /// since the Unix epoch.
    /// </summary>
    private const string EpochCursor = "1970-01-01T00:00:00+00:00";

    public CatalogSyncService(SeldarixApiClient api, OfflineStore store)
    {
        _api = api;
        _store = store;
    }

    public IReadOnlyList<PosProduct> Products => System.Threading.Volatile.Read(ref _products);
    public IReadOnlyList<PosDiscountType> DiscountTypes => System.Threading.Volatile.Read(ref _discounts);

    public event System.Action? CatalogChanged;
    public event System.Action? DiscountsChanged;

    /// <summary>Loads the last known catalog state from disk (offline-capable).</summary>
    public void LoadFromDisk()
    {
        // Branch check runs before the schema check and before reading the cache, so rows from
        // another branch are cleared and never swapped in.
        EnsureBranchConsistency();
        EnsureSchemaConsistency();
        // Rows that fail to deserialize are dropped rather than failing the load, so one corrupt
        // cached row does not blank the catalog.
        SwapProducts(_store.LoadAllProducts()
            .Select(json => TryDeserialize<PosProduct>(json))
            .Where(p => p != null)
            .Select(p => p!));
        SwapDiscounts(_store.LoadAllDiscountTypes()
            .Select(json => TryDeserialize<PosDiscountType>(json))
            .Where(d => d != null)
            .Select(d => d!));
    }

    /// <summary>Reconciles with the server. Full initial pull, then incremental.</summary>
    public async Task<bool> SyncAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            EnsureBranchConsistency();
            EnsureSchemaConsistency();
            await SyncProductsAsync(ct).ConfigureAwait(false);
            await SyncDiscountsAsync(ct).ConfigureAwait(false);
            return true;
        }
        catch
        {
            // Any failure, including cancellation, is reported as false; cursors are only advanced
            // after their pages are applied, so a failed pass resumes from the previous cursor.
            return false;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Drops the sync cursors and pulls the entire catalog + discount types fresh
    /// from the server.
    /// </summary>
    public async Task<bool> ForceResyncAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            EnsureBranchConsistency();
            EnsureSchemaConsistency();
            // With both cursors gone, products take the full-pull path, which clears the table
            // first, and discounts restart from the epoch cursor.
            _store.RemoveValue("catalog_cursor");
            _store.RemoveValue("discount_cursor");
            await SyncProductsAsync(ct).ConfigureAwait(false);
            await SyncDiscountsAsync(ct).ConfigureAwait(false);
            return true;
        }
        catch
        {
            return false;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Fetches the latest figures for specific products directly from the server and
    /// upserts them into the local cache without waiting for the next full incremental
    /// sync. No-op when empty.
    /// </summary>
    public async Task RefreshProductsAsync(IReadOnlyCollection<string> ids, CancellationToken ct = default)
    {
        // Returns before taking the gate, so an empty request never waits on a running sync.
        if (ids.Count == 0)
        {
            return;
        }

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Duplicates are removed and ids are sent 100 at a time; 250 distinct ids become three
            // requests of 100, 100 and 50.
            foreach (var chunk in ids.Distinct().Chunk(100))
            {
                var page = await _api.GetCatalogByIdsAsync(chunk, ct).ConfigureAwait(false);
                ApplyProductPage(page);
            }
        }
        catch
        {
            // Best effort - a stale figure is corrected on the next background sync.
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Optimistically deducts just-sold quantities from the in-memory replica and the
    /// local cache so the UI reflects the sale immediately, with no server round-trip.
    /// Clamped at zero; the next real sync reconciles to the authoritative figure.
    /// </summary>
    public void ApplyLocalStockDecrement(IEnumerable<(string ProductId, string? VariantId, string? BatchId, decimal Qty)> lines)
    {
        var updated = new List<PosProduct>();
        foreach (var (productId, variantId, batchId, qty) in lines)
        {
            // Mutates the shared product object in place, so current readers of Products see the
            // new figure without a swap and no CatalogChanged is raised.
            var product = Products.FirstOrDefault(p => p.Id == productId);
            if (product == null)
            {
                continue;
            }

            // Every line lowers the product total, even when it also names a variant or batch;
            // values clamp at zero.
            product.TotalStock = System.Math.Max(0, product.TotalStock - qty);

            if (variantId != null && product.Variants.FirstOrDefault(v => v.Id == variantId) is { } variant)
            {
                variant.AvailableStock = System.Math.Max(0, variant.AvailableStock - qty);
            }

            if (batchId != null)
            {
                // A batch id is looked up on the product first, then across all its variants'
                // batches.
                var batch = product.Batches.FirstOrDefault(b => b.Id == batchId)
                            ?? product.Variants.SelectMany(v => v.Batches).FirstOrDefault(b => b.Id == batchId);
                if (batch != null)
                {
                    batch.RemainingQuantity = System.Math.Max(0, batch.RemainingQuantity - qty);
                }
            }

            updated.Add(product);
        }

        if (updated.Count == 0)
        {
            return;
        }

        try
        {
            // Only the local cache is written; a failed write leaves the in-memory figures lowered
            // until the next sync replaces them.
            _store.UpsertProducts(updated.Select(p => (p.Id, JsonSerializer.Serialize(p, ApiJson.Options))));
        }
        catch
        {
            // Best effort; the authoritative figure will reconcile on the next sync.
        }
    }

    private async Task SyncProductsAsync(CancellationToken ct)
    {
        var cursor = _store.GetValue("catalog_cursor");
        if (cursor == null)
        {
            // No cursor means no trusted baseline, so the whole catalog is replaced rather than
            // merged.
            await FullProductSyncAsync(ct).ConfigureAwait(false);
            return;
        }

        string? nextCursor = null;
        var page = 1;
        var changed = false;
        CatalogSyncPage result;
        do
        {
            result = await _api.GetCatalogSyncPageAsync(cursor, page, 100, ct).ConfigureAwait(false);
            // The server's clock at start of this pass. Products committed after this
            // instant may sort to already-passed positions on the updated_at index, so
            // the next delta must re-scan from here, not from the last row seen.
            nextCursor ??= result.ServerTime;
            // The event is held back per page and raised once after the whole pass, so listeners
            // see one change instead of one per page.
            changed |= ApplyProductPage(result, raiseEvent: false);
            page++;
        } while (result.CurrentPage < result.LastPage && page <= MaxPages);

        // A missing server time leaves the old cursor in place, so the next pass re-scans the same
        // window instead of skipping it.
        if (!string.IsNullOrEmpty(nextCursor))
        {
            _store.SetValue("catalog_cursor", nextCursor);
        }

        if (changed)
        {
            CatalogChanged?.Invoke();
        }
    }

    private async Task FullProductSyncAsync(CancellationToken ct)
    {
        // Rows are collected across all pages and the table is cleared only after every page
        // arrived, so a failure midway keeps the old cache.
        var rows = new List<(string id, string json)>();
        var models = new List<PosProduct>();
        string? nextCursor = null;
        var page = 1;
        CatalogSyncPage result;
        do
        {
            result = await _api.GetCatalogSyncPageAsync(null, page, 100, ct).ConfigureAwait(false);
            nextCursor ??= result.ServerTime;
            foreach (var element in result.Data)
            {
                if (ParseRow<PosProduct>(element) is { } parsed)
                {
                    rows.Add((parsed.Id, parsed.Json));
                    models.Add(parsed.Model);
                }
            }

            page++;
        } while (result.CurrentPage < result.LastPage && page <= MaxPages);

        _store.ClearProducts();
        _store.UpsertProducts(rows);
        // Records which branch this snapshot belongs to; a null branch is stored as empty to match
        // EnsureBranchConsistency.
        _store.SetValue("catalog_branch_id", _api.Context.BranchId ?? "");
        if (!string.IsNullOrEmpty(nextCursor))
        {
            _store.SetValue("catalog_cursor", nextCursor);
        }

        SwapProducts(models);
        CatalogChanged?.Invoke();
    }

    /// <summary>Applies a sync page; returns true when anything changed.</summary>
    private bool ApplyProductPage(CatalogSyncPage page, bool raiseEvent = true)
    {
        // Rows without a non-empty id or that fail to parse are skipped silently.
        var upserts = page.Data
            .Select(element => ParseRow<PosProduct>(element))
            .Where(r => r != null)
            .Select(r => r!.Value)
            .ToList();

        if (upserts.Count == 0 && page.RemovedIds.Count == 0)
        {
            return false;
        }

        _store.UpsertProducts(upserts.Select(r => (r.Id, r.Json)));
        if (page.RemovedIds.Count > 0)
        {
            _store.DeleteProducts(page.RemovedIds);
        }

        // Builds a new list from the current one and swaps it, so readers holding the old list are
        // unaffected.
        var merged = Products.ToDictionary(p => p.Id);
        foreach (var upsert in upserts)
        {
            merged[upsert.Id] = upsert.Model;
        }

        // Removals are applied after upserts, so an id present in both ends up removed.
        foreach (var removed in page.RemovedIds)
        {
            merged.Remove(removed);
        }

        SwapProducts(merged.Values);
        if (raiseEvent)
        {
            CatalogChanged?.Invoke();
        }

        return true;
    }

    private async Task SyncDiscountsAsync(CancellationToken ct)
    {
        var cursor = _store.GetValue("discount_cursor");
        var result = await _api.GetDiscountTypesSyncAsync(cursor ?? EpochCursor, ct).ConfigureAwait(false);

        var upserts = result.Data
            .Select(element => ParseRow<PosDiscountType>(element))
            .Where(r => r != null)
            .Select(r => r!.Value)
            .ToList();

        var changed = upserts.Count > 0 || result.RemovedIds.Count > 0;
        if (changed)
        {
            _store.UpsertDiscountTypes(upserts.Select(r => (r.Id, r.Json)));
            if (result.RemovedIds.Count > 0)
            {
                _store.DeleteDiscountTypes(result.RemovedIds);
            }

            var merged = DiscountTypes.ToDictionary(d => d.Id);
            foreach (var upsert in upserts)
            {
                merged[upsert.Id] = upsert.Model;
            }

            foreach (var removed in result.RemovedIds)
            {
                merged.Remove(removed);
            }

            SwapDiscounts(merged.Values);
        }

        // The discount cursor advances even when nothing changed, so later pulls only ask for
        // newer changes.
        if (!string.IsNullOrEmpty(result.ServerTime))
        {
            _store.SetValue("discount_cursor", result.ServerTime);
        }

        if (changed)
        {
            DiscountsChanged?.Invoke();
        }
    }

    /// <summary>
    /// The replica is a per-branch snapshot. If the branch changed since the last run,
    /// discard it so the terminal never sells stock from a branch it no longer operates in.
    /// </summary>
    private void EnsureBranchConsistency()
    {
        var branchId = _api.Context.BranchId ?? "";
        var cachedBranch = _store.GetValue("catalog_branch_id");
        // A missing stored branch means first run or a fresh store, which keeps whatever is cached
        // instead of wiping it.
        if (cachedBranch == null || cachedBranch == branchId)
        {
            return;
        }

        _store.ClearProducts();
        _store.ClearDiscountTypes();
        _store.RemoveValue("catalog_cursor");
        _store.RemoveValue("discount_cursor");
        _store.SetValue("catalog_branch_id", branchId);
        SwapProducts(System.Array.Empty<PosProduct>());
        SwapDiscounts(System.Array.Empty<PosDiscountType>());
    }

    /// <summary>
    /// When the stored product schema version differs (e.g. a field was added to
    /// PosProduct), the cached products were stored without it and would deserialize as
    /// zero/false. Wipe and resync so the new fields are always populated correctly.
    /// </summary>
    private void EnsureSchemaConsistency()
    {
        if (_store.GetValue("catalog_schema_version") == CatalogSchemaVersion)
        {
            return;
        }

        // Discount types are not cleared here; only products depend on this schema version.
        _store.ClearProducts();
        _store.RemoveValue("catalog_cursor");
        _store.SetValue("catalog_schema_version", CatalogSchemaVersion);
        SwapProducts(System.Array.Empty<PosProduct>());
    }

    private void SwapProducts(IEnumerable<PosProduct> products)
    {
        // Products are always published sorted by name, ignoring case, so UI order stays stable
        // across merges.
        System.Threading.Volatile.Write(ref _products, products.OrderBy(p => p.Name, System.StringComparer.OrdinalIgnoreCase).ToList());
    }

    private void SwapDiscounts(IEnumerable<PosDiscountType> discounts)
    {
        // Discounts are ordered by SortOrder, with name as a case-insensitive tie-breaker.
        System.Threading.Volatile.Write(ref _discounts, discounts
            .OrderBy(d => d.SortOrder)
            .ThenBy(d => d.Name, System.StringComparer.OrdinalIgnoreCase)
            .ToList());
    }

    private static (string Id, string Json, T Model)? ParseRow<T>(JsonElement element) where T : class
    {
        try
        {
            // A missing, non-string or empty id rejects the row; a non-string id throws
            // InvalidOperationException from GetString, which this catch does not handle.
            if (!element.TryGetProperty("id", out var idElement) || idElement.GetString() is not { Length: > 0 } id)
            {
                return null;
            }

            // The raw server JSON is stored as is, so fields the model does not know about are
            // still kept in the cache.
            var json = element.GetRawText();
            var model = JsonSerializer.Deserialize<T>(json, ApiJson.Options);
            return model == null ? null : (id, json, model);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static T? TryDeserialize<T>(string json) where T : class
    {
        try
        {
            return JsonSerializer.Deserialize<T>(json, ApiJson.Options);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
