using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.Core.Cart;

/// <summary>Local catalog search — every whitespace-separated word of the term must appear in
/// name, sku or barcode, matching at a product or variant level.</summary>
public static class CatalogSearch
{
    /// <summary>
    /// Null separator splits on any whitespace, and empty entries are dropped, so a blank term
    /// yields no tokens.
    /// </summary>
    public static string[] Tokenize(string term)
        => term.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);

    /// <summary>A missing field cannot satisfy a token, and an empty token list matches nothing.</summary>
    public static bool Matches(PosProduct p, string[] tokens)
        => tokens.Length > 0
           && (AllIn(tokens, p.Name, p.Sku, p.Barcode)
               || p.Variants.Any(v => AllIn(tokens, v.Name, v.Sku, v.Barcode)));

    /// <summary>
    /// Every token must hit one of the fields of the same product or the same variant; tokens are
    /// not combined across levels.
    /// </summary>
    private static bool AllIn(string[] tokens, string? name, string? sku, string? barcode)
        => tokens.All(t => name?.Contains(t, StringComparison.OrdinalIgnoreCase) == true
                           || sku?.Contains(t, StringComparison.OrdinalIgnoreCase) == true
                           || barcode?.Contains(t, StringComparison.OrdinalIgnoreCase) == true);
}
