using System.Globalization;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// One row in the products list. A wrapper rather than a bare <see cref="Product"/>,
/// because the rows need their own selection state (driving the bulk delete and merge
/// actions) that the service model has no reason to carry.
/// </summary>
public class ProductListRow : ViewModelBase
{
    public ProductListRow(Product product)
    {
        Product = product;
        // A blank name is shown as "—" so the row never renders empty.
        Name = string.IsNullOrWhiteSpace(product.Name) ? "—" : product.Name;

        // The barcode wins when it is present; otherwise the SKU is used, and HasSku is false when
        // both are blank.
        var code = string.IsNullOrWhiteSpace(product.Barcode) ? product.Sku : product.Barcode;
        Sku = code ?? "";
        HasSku = !string.IsNullOrWhiteSpace(code);

        CategoryName = string.IsNullOrWhiteSpace(product.Category?.Name) ? "—" : product.Category!.Name;
        // Invariant formatting gives a fixed two-decimal layout whatever the machine's culture;
        // for example 1234.5 shows as ₱1,234.50.
        PriceText = "₱" + product.SellingPrice.ToString("N2", CultureInfo.InvariantCulture);

        IsTracked = product.IsTrackable;
        // A null stock counts as 0, so a tracked product with no stock figure reads as out of
        // stock.
        decimal stock = product.TotalStock ?? 0m;
        if (!product.IsTrackable)
        {
            StockIsUntracked = true;
            StockText = "Not tracked";
        }
        else if (stock <= 0m)
        {
            StockHasBadge = true;
            StockBadgeToken = "red";
            StockBadgeText = "Out of Stock";
        }
        else if (stock < 10m)
        {
            StockHasBadge = true;
            StockBadgeToken = "amber";
            StockBadgeText = stock.ToString("0.##", CultureInfo.InvariantCulture) + " low";
        }
        else
        {
            StockIsPlain = true;
            StockText = stock.ToString("0.##", CultureInfo.InvariantCulture);
        }
        TracksBatches = product.TrackBatches;

        StatusToken = product.StatusToken;
        StatusLabel = product.StatusLabel;
    }

    public Product Product { get; }

    private bool _isSelected;
    public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }

    public string Name { get; }
    public string Sku { get; }
    public bool HasSku { get; }
    public string CategoryName { get; }
    public string PriceText { get; }
    public string StockText { get; } = "";

    /// <summary>Mutually exclusive with <see cref="StockIsPlain"/> and
    /// <see cref="StockHasBadge"/> — exactly one branch of the constructor sets one.</summary>
    public bool StockIsUntracked { get; }
    public bool StockIsPlain { get; }
    public bool StockHasBadge { get; }
    public string StockBadgeToken { get; } = "";
    public string StockBadgeText { get; } = "";

    /// <summary>Whether the row's stock value counts at all. Untracked products show a
    /// caption instead, so they don't read as "out of stock".</summary>
    public bool IsTracked { get; }

    /// <summary>Whether the server flags this product as batch-tracked.</summary>
    public bool TracksBatches { get; }

    public string StatusToken { get; }
    public string StatusLabel { get; }
}
