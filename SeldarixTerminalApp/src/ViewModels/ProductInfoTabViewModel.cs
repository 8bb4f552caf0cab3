/*
 * Builds every display string for a product's Info tab once, in the constructor. Missing text and
 * optional prices become an em dash, flags become Yes/No, and money and quantities go through
 * ProductDetailViewModel's formatters. When showTiers is set, it also fills PriceLevels with the
 * product's own price levels and their colors. After construction, none of these values change.
 */
using System.Collections.ObjectModel;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// The "Info" tab of <see cref="ProductDetailViewModel"/> — the product's own fields
/// and, when tiers are shown, its product-level price levels.
/// </summary>
public class ProductInfoTabViewModel : ProductTabBase
{
    public ProductInfoTabViewModel(Product p, bool showTiers)
    {
        Sku = Dash(p.Sku);
        Barcode = Dash(p.Barcode);
        TypeLabel = p.TypeLabel;
        CategoryName = Dash(p.Category?.Name);
        TaxRateName = Dash(p.TaxRate?.Name);
        TaxClassLabel = p.TaxClassLabel;
        // Cost and MRP are nullable and fall back to a dash, while the selling price is always
        // formatted.
        CostText = p.CostPrice is decimal cost ? ProductDetailViewModel.Money(cost) : "—";
        SellingText = ProductDetailViewModel.Money(p.SellingPrice);
        MrpText = p.Mrp is decimal mrp ? ProductDetailViewModel.Money(mrp) : "—";
        BaseUnit = Dash(p.BaseUnit);
        // A blank pack unit reads "Sold as-is". Otherwise, for unit "box", size 12 and base unit
        // "pc", the text is "1 box = " plus Qty(12) plus " pc". A missing size counts as 1.
        PackText = string.IsNullOrWhiteSpace(p.PurchasePackUnit)
            ? "Sold as-is"
            : $"1 {p.PurchasePackUnit} = {ProductDetailViewModel.Qty(p.PurchasePackSize ?? 1m)} {p.BaseUnit}";
        TrackInventoryText = p.IsTrackable ? "Yes" : "No";
        TrackBatchesText = p.TrackBatches ? "Yes" : "No";
        Description = string.IsNullOrWhiteSpace(p.Description) ? "—" : p.Description;

        // The default level takes the base color; the others cycle through the
        // palette in order.
        int i = 0;
        // With showTiers false the filter passes nothing, so PriceLevels stays empty. Entries with
        // a VariantId are also skipped.
        foreach (var pl in p.PriceLevelsData.Where(d => showTiers && d.VariantId is null))
        {
            // i advances only for non-default levels. For levels default, A and B, the colors are
            // base, CycleColor(0) and CycleColor(1).
            var (fill, stroke) = pl.IsDefault ? PriceLevelDisplayRow.BaseColor : PriceLevelDisplayRow.CycleColor(i++);
            PriceLevels.Add(new PriceLevelDisplayRow(
                string.IsNullOrWhiteSpace(pl.PriceLevelCode) ? (pl.PriceLevelName ?? "—") : pl.PriceLevelCode!,
                pl.IsDefault,
                ProductDetailViewModel.Money(pl.Price),
                fill, stroke,
                pl.PriceLevelName ?? "",
                pl.PriceLevelDescription ?? ""));
        }
    }

    public override string Title => "Info";
    public ObservableCollection<PriceLevelDisplayRow> PriceLevels { get; } = new();
    public string Sku { get; }
    public string Barcode { get; }
    public string TypeLabel { get; }
    public string CategoryName { get; }
    public string TaxRateName { get; }
    public string TaxClassLabel { get; }
    public string CostText { get; }
    public string SellingText { get; }
    public string MrpText { get; }
    public string BaseUnit { get; }
    public string PackText { get; }
    public string TrackInventoryText { get; }
    public string TrackBatchesText { get; }
    public string Description { get; }
    /// <summary>
    /// PriceLevels is only filled in the constructor, so this value is fixed once the object
    /// exists.
    /// </summary>
    public bool HasPriceLevels => PriceLevels.Count > 0;

    /// <summary>
    /// Null, empty or whitespace-only values all become an em dash.
    /// </summary>
    private static string Dash(string? v) => string.IsNullOrWhiteSpace(v) ? "—" : v!;
}
