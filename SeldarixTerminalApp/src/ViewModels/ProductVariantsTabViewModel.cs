/*
 * Builds the Variants tab once, in the constructor, turning each variant on the product into a row
 * of pre-formatted display text. Blank text fields and a missing cost become an em dash, and each
 * row carries a status token for styling plus a visible label.
 */
using System.Collections.ObjectModel;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// The Variants tab — the product's SKU variants straight off the detail payload, no
/// fetch of its own. A single-SKU product has none and the tab reads empty.
/// </summary>
public class ProductVariantsTabViewModel : ProductTabBase
{
    public ObservableCollection<VariantRow> Rows { get; } = new();

    public ProductVariantsTabViewModel(Product p)
    {
        foreach (var v in p.Variants) Rows.Add(new VariantRow(v));
    }

    public override string Title => "Variants";

    public bool HasRows => Rows.Count > 0;
    public bool IsEmpty => Rows.Count == 0;
    public string CountText => Rows.Count == 1 ? "1 variant" : $"{Rows.Count} variants";

    public class VariantRow
    {
        public VariantRow(ProductVariant v)
        {
            Name = string.IsNullOrWhiteSpace(v.Name) ? "—" : v.Name;
            Sku = string.IsNullOrWhiteSpace(v.Sku) ? "—" : v.Sku;
            Barcode = string.IsNullOrWhiteSpace(v.Barcode) ? "—" : v.Barcode;
            // Cost is optional and falls back to an em dash, while the selling price is always
            // formatted.
            CostText = v.CostPrice is { } cost ? ProductDetailViewModel.Money(cost) : "—";
            PriceText = ProductDetailViewModel.Money(v.SellingPrice);
            // The token and label both come from IsActive, so they always agree.
            StatusToken = v.IsActive ? "active" : "inactive";
            StatusLabel = v.IsActive ? "Active" : "Inactive";
        }

        public string Name { get; }
        public string Sku { get; }
        public string Barcode { get; }
        public string CostText { get; }
        public string PriceText { get; }
        public string StatusToken { get; }
        public string StatusLabel { get; }
    }
}
