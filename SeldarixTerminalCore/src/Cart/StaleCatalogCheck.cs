namespace Seldarix.Terminal.Core.Cart;

using Seldarix.Terminal.Core.Api;

/// <summary>
/// The stale-catalog check: after a stock refusal the cart's
/// (productId, variantId, batchId) lines are re-resolved against a refreshed
/// catalog. Products or variants that no longer exist are reported as missing;
/// pinned batches that no longer exist are reported as batch ids to clear.
/// Pure — the caller supplies the refreshed catalog and the lines. Drop
/// <c>MissingProductIds</c> from the cart before retrying.
/// </summary>
public static class StaleCatalogCheck
{
    /// <summary>
    /// Both lists hold each id at most once, in first-seen line order.
    /// </summary>
    public readonly record struct Result(
        IReadOnlyList<string> MissingProductIds,
        IReadOnlyList<string> BatchIdsToClear)
    {
        /// <summary>No cart product vanished — a plain retry is meaningful.</summary>
        public bool CanRetry => MissingProductIds.Count == 0;
    }

    public static Result Classify(
        IEnumerable<(string ProductId, string VariantId, string BatchId)> lines,
        IReadOnlyList<PosProduct> catalog)
    {
        // ToDictionary throws on duplicate product ids in the catalog.
        var byId = catalog.ToDictionary(p => p.Id);
        var missing = new List<string>();
        var clear = new List<string>();

        foreach (var (productId, variantId, batchId) in lines)
        {
            // A vanished product skips the batch check, so its batch is not listed to clear.
            if (!byId.TryGetValue(productId, out var product)) { AddOnce(missing, productId); continue; }

            PosVariant? variant = null;
            // An empty variant id means the line is on the product itself, so batches come from
            // the product.
            if (!string.IsNullOrEmpty(variantId))
            {
                variant = product.Variants.FirstOrDefault(v => v.Id == variantId);
                // A missing variant reports the product id, not the variant id.
                if (variant is null) { AddOnce(missing, productId); continue; }
            }

            // A stale batch alone still allows a retry once the pin is cleared.
            if (!string.IsNullOrEmpty(batchId) && !BatchStillExists(product, variant, batchId))
                AddOnce(clear, batchId);
        }

        return new Result(missing, clear);
    }

    private static bool BatchStillExists(PosProduct product, PosVariant? variant, string batchId)
    {
        // A variant's batches replace the product's; product batches are never consulted for a
        // variant line.
        var batches = variant?.Batches ?? product.Batches;
        var poolBatchId = variant?.PoolBatchId ?? product.PoolBatchId;
        // The pool batch counts as existing even when it is absent from the batch list.
        return batchId == poolBatchId || batches.Any(b => b.Id == batchId);
    }

    private static void AddOnce(List<string> list, string value)
    {
        // Linear lookup keeps insertion order; fine for cart-sized lists.
        if (!list.Contains(value)) list.Add(value);
    }
}
