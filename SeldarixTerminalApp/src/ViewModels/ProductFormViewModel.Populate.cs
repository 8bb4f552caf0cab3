using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.ViewModels;

public partial class ProductFormViewModel
{
    /// <summary>
    /// The footer checklist: one line per thing a save needs. Lines for units and packs
    /// appear only when the product is stocked or bought in packs.
    /// </summary>
    public IReadOnlyList<ChecklistItem> Checklist
    {
        get
        {
            var list = new List<ChecklistItem> { new("Product name", !NameMissing && !IsDuplicate, IsSubmitted) };
            if (IsStocked) list.Add(new("Unit", !BaseUnitMissing, IsSubmitted));
            if (PacksOn) list.Add(new("Pack size", !PackUnitMissing && !PackSizeInvalid, IsSubmitted));
            list.Add(new("Cost price", !CostInvalid, IsSubmitted));
            list.Add(new("Selling price", !SellInvalid, IsSubmitted));
            return list;
        }
    }

    /// <summary>
    /// Loads a saved product into the form. Backing fields are written directly so no name
    /// check or price sync runs on the loaded values; the caller raises the change notices.
    /// </summary>
    private void Populate(Product p)
    {
        // An unknown type falls back to a physical item, since every type shown must be a choice.
        _type = TypeChoices.Any(c => c.Value == p.Type) ? p.Type : "physical";
        _name = p.Name ?? "";
        // The saved name, lower-cased, is what the duplicate check skips for this product.
        _savedNameKey = _name.Trim().ToLowerInvariant();
        _sku = p.Sku ?? "";
        _barcode = p.Barcode ?? "";
        _description = p.Description ?? "";
        _imageUrl = p.ImageUrl ?? "";
        _showExtras = !string.IsNullOrWhiteSpace(_description) || !string.IsNullOrWhiteSpace(_imageUrl);

        _selectedCategoryId = p.CategoryId ?? p.Category?.Id ?? "";
        // A category outside the active list (inactive, or past the first page) still shows.
        if (_selectedCategoryId != "" && Categories.All(c => c.Id != _selectedCategoryId))
        {
            Categories.Add(new CategoryRef { Id = _selectedCategoryId, Name = p.Category?.Name ?? "—" });
        }

        _taxClass = TaxChoices.Any(c => c.Value == p.TaxClass) ? p.TaxClass : "vatable";

        _baseUnit = string.IsNullOrWhiteSpace(p.BaseUnit) ? "pcs" : p.BaseUnit;
        _purchasePackUnit = p.PurchasePackUnit ?? "";
        _inPacks = !string.IsNullOrWhiteSpace(p.PurchasePackUnit);
        _purchasePackSize = (p.PurchasePackSize ?? 1m).ToString("0.##", Inv);
        _isTrackable = p.IsTrackable;
        _trackBatches = p.TrackBatches;
        _isActive = p.IsActive;

        _costPrice = PriceString(p.CostPrice);
        _sellingPrice = PriceString(p.SellingPrice);
        _mrp = PriceString(p.Mrp);
        _showPriceExtras = p.Mrp is not null;
        // A saved product's price was set by the user, so later cost edits move the markup
        // rather than the price. The markup shown is the one the saved prices imply.
        _sellTouched = true;
        _markupInput = ImpliedMarkup(p.CostPrice, p.SellingPrice) is { } m ? FormatMarkup(m) : null;

        // Product-level tier prices; the default tier shows the selling price instead.
        foreach (var row in PriceLevels.Where(r => !r.IsDefault))
        {
            var saved = p.PriceLevelsData.FirstOrDefault(d => d.VariantId is null && d.PriceLevelId == row.LevelId);
            row.SetPriceSilently(saved is null ? "" : PriceString(saved.Price));
        }

        RefreshChoices();
    }
}
