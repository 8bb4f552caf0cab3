using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.Core.Cart;

/// <summary>Exact barcode matching for POS scanning. Product and variant barcodes share one
/// namespace; beeping and adding only on an exact match stops a partial search result from
/// ringing up a wrong item.</summary>
public static class BarcodeMatch
{
    /// <summary>
    /// Blank input never matches. The term is trimmed, and case is ignored, so " abc123 " matches a
    /// stored "ABC123".
    /// </summary>
    public static bool IsExact(string? term, IEnumerable<PosProduct> catalog)
    {
        if (string.IsNullOrWhiteSpace(term))
        {
            return false;
        }
        var code = term.Trim();
        return catalog.Any(p => Matches(p.Barcode, code)
            || p.Variants.Any(v => Matches(v.Barcode, code)));
    }

    /// <summary>
    /// A product or variant with a blank barcode can never match, even against an equally blank
    /// code.
    /// </summary>
    private static bool Matches(string? barcode, string code)
        => !string.IsNullOrWhiteSpace(barcode)
           && string.Equals(barcode.Trim(), code, StringComparison.OrdinalIgnoreCase);
}
