using Seldarix.Terminal.Core.Cart;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>Order line with item-level quantity controls and line-discount display.</summary>
public class CartLineViewModel : ViewModelBase
{
    private readonly Seldarix.Terminal.Core.Cart.CartLine _line;
    public Seldarix.Terminal.Core.Cart.CartLine Line => _line;

    public CartLineViewModel(Seldarix.Terminal.Core.Cart.CartLine line)
    {
        _line = line;
    }

    public ProductRow? Source { get; set; }

    public string Name => _line.Name;
    public string UnitLabel => _line.Unit ?? "";
    public decimal UnitPrice => _line.UnitPrice;
    public string PriceText => _line.UnitPrice.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);
    // Compact price shown alongside the quantity. Carries the unit only when there is one.
    public string UnitPriceText => string.IsNullOrWhiteSpace(UnitLabel) ? PriceText : $"{PriceText} / {UnitLabel}";
    // Tags the price as a manual override; empty when the line carries a catalogue price.
    public string NoteText => HasPriceOverride ? "custom price" : "";

    // Bare discount amount for the column — "—" when zero, else ₱x.xx.
    public string DiscAmountText => _line.DiscountAmount <= 0 ? "—" : $"₱{_line.DiscountAmount.ToString("N2", System.Globalization.CultureInfo.InvariantCulture)}";

    // Stock available for the product is below the base quantity on this line.
    public bool IsOversold => Source is { } s && s.AvailableStock < _line.BaseQuantity;

    /// <summary>Compact batch summary (lot · expiry) for the selected batch, or "" when untracked.</summary>
    public string BatchInfo
    {
        get
        {
            var parts = new List<string>();
            if (!string.IsNullOrEmpty(_line.LotNumber)) parts.Add($"Lot {_line.LotNumber}");
            if (_line.ExpiryDate is { } exp) parts.Add($"Exp {exp:MM/dd/yyyy}");
            return string.Join(" · ", parts);
        }
    }

    public string QtyText
    {
        get => _line.Qty.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        set
        {
            if (!decimal.TryParse(value, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var q) || q <= 0)
            {
                OnPropertyChanged(nameof(QtyText));
                return;
            }
            // The typed quantity is held to the line's MaxQty cap.
            SetQty(Seldarix.Terminal.Core.Cart.CartMath.CapQty(q, _line.MaxQty));
            OnPropertyChanged(nameof(QtyText));
        }
    }

    public string LineTotalText => _line.LineTotal.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);

    // Raised whenever the line's quantity or pricing changes.
    public event Action? QtyChanged;

    public void Increment() => Add(1m);

    public void Add(decimal qty)
    {
        SetQty(Seldarix.Terminal.Core.Cart.CartMath.CapQty(_line.Qty + qty, _line.MaxQty));
        OnPropertyChanged(nameof(QtyText));
    }

    /// Merge repeat-scans of this item into one line at a tier price (qty rolls up, price may
    /// re-tier), so a price break re-prices the whole line.
    public void AddAt(decimal qty, decimal unitPrice, string? priceLevelId, string? priceLevelName,
        bool isPriceOverride = false)
    {
        // Tier, tier name and override flag are set before SetQty so the repriced line carries
        // matching labels.
        _line.PriceLevelId = priceLevelId;
        _line.PriceLevelName = priceLevelName;
        _line.IsPriceOverride = isPriceOverride;
        SetQty(Seldarix.Terminal.Core.Cart.CartMath.CapQty(_line.Qty + qty, _line.MaxQty), unitPrice);
        OnPropertyChanged(nameof(QtyText));
        OnPropertyChanged(nameof(UnitPrice));
        OnPropertyChanged(nameof(PriceText));
        OnPropertyChanged(nameof(UnitPriceText));
        OnPropertyChanged(nameof(HasPriceOverride));
        OnPropertyChanged(nameof(NoteText));
    }

    // The line re-bases onto another sellable unit: a new batch and its packs, with the given
    // price tier and unit price.
    public void ReplaceWith(decimal qty, decimal unitPrice, string batchId, string unit, string? sellUom,
        decimal packSize, string? lotNumber, DateTime? expiryDate, string? priceLevelId,
        string? priceLevelName, decimal? maxQty, bool isPriceOverride)
    {
        // Gross is read before the line changes, as the base the discount is rescaled from.
        var oldGross = _line.Gross;
        _line.BatchId = batchId;
        _line.Unit = unit;
        _line.SellUom = sellUom;
        _line.PackSize = packSize;
        _line.LotNumber = lotNumber;
        _line.ExpiryDate = expiryDate;
        _line.PriceLevelId = priceLevelId;
        _line.PriceLevelName = priceLevelName;
        _line.MaxQty = maxQty;
        _line.IsPriceOverride = isPriceOverride;
        // The fresh unit carries a fresh cap.
        _line.Qty = Seldarix.Terminal.Core.Cart.CartMath.CapQty(qty, maxQty);

        _line.UnitPrice = unitPrice;
        _line.DiscountAmount = Seldarix.Terminal.Core.Cart.CartMath.RescaleDiscount(
            _line.DiscountAmount, oldGross, _line.Gross);
        OnPropertyChanged(nameof(QtyText));
        OnPropertyChanged(nameof(UnitPrice));
        OnPropertyChanged(nameof(PriceText));
        OnPropertyChanged(nameof(UnitPriceText));
        OnPropertyChanged(nameof(UnitLabel));
        OnPropertyChanged(nameof(BatchInfo));
        OnPropertyChanged(nameof(HasPriceOverride));
        OnPropertyChanged(nameof(NoteText));
        RaiseLineTotals();
        // RaiseLineTotals runs before QtyChanged, so the row is refreshed before any listener
        // recomputes cart totals.
        QtyChanged?.Invoke();
    }

    /// Re-price the line to the customer's new tier without changing its quantity.
    public void RepriceTo(decimal unitPrice, string? priceLevelId, string? priceLevelName)
    {
        _line.PriceLevelId = priceLevelId;
        _line.PriceLevelName = priceLevelName;
        // The quantity stays the same while SetQty still rescales the discount to the new unit
        // price.
        SetQty(_line.Qty, unitPrice);
        OnPropertyChanged(nameof(UnitPrice));
        OnPropertyChanged(nameof(PriceText));
        OnPropertyChanged(nameof(UnitPriceText));
    }

    /// <summary>True when the cashier re-priced the line in the picker.</summary>
    public bool HasPriceOverride => _line.IsPriceOverride;

    /// <summary>
    /// Every quantity or price change goes through here so the discount follows the new gross; for
    /// example, a 10.00 discount on a gross of 100.00 that becomes 200.00 is rescaled by
    /// CartMath.RescaleDiscount.
    /// </summary>
    private void SetQty(decimal qty, decimal? unitPrice = null)
    {
        // Gross has to be read before Qty or UnitPrice change, because it is the base the discount
        // is rescaled from.
        var oldGross = _line.Gross;
        _line.Qty = qty;
        if (unitPrice.HasValue) _line.UnitPrice = unitPrice.Value;

        // Rescale the discount to the new line gross.
        _line.DiscountAmount = Seldarix.Terminal.Core.Cart.CartMath.RescaleDiscount(
            _line.DiscountAmount, oldGross, _line.Gross);
        // Refresh everything the line row binds to.
        RaiseLineTotals();
        QtyChanged?.Invoke();
    }

    // Line-discount display
    public bool HasLineDiscount => _line.DiscountAmount > 0m;
    public string GrossText => _line.Gross.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);
    public string LineDiscountText
    {
        get
        {
            var amt = _line.DiscountAmount.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);
            return string.IsNullOrWhiteSpace(_line.DiscountCode) ? $"−{amt}" : $"−{amt} ({_line.DiscountCode})";
        }
    }

    /// <summary>Assign a computed discount and refresh line totals.</summary>
    public void ApplyDiscount(decimal amount, string typeId, string? code, string? name, string? idNumber)
    {
        // The discount is capped at the line gross so the line total cannot go below zero; for
        // example, 150 off a gross of 120 stores 120.
        _line.DiscountAmount = Math.Min(amount, _line.Gross);
        _line.DiscountTypeId = typeId;
        _line.DiscountCode = code;
        _line.DiscountName = name;
        _line.DiscountIdNumber = idNumber;
        // A discount from the registry clears any stored percent, so later display reads it as an
        // amount.
        _line.DiscountPercent = null;
        RaiseLineTotals();
    }

    /// <summary>Percentage-off, independent of the discount-type registry. Stores the % and the
    /// resulting amount.</summary>
    public void ApplyPercentDiscount(decimal percent)
    {
        // Percent is held between 0 and 100; for example, 12.5% of a gross of 199.99 is 24.99875,
        // which rounds half away from zero to 25.00.
        var p = Math.Clamp(percent, 0m, 100m);
        _line.DiscountPercent = p;
        _line.DiscountAmount = Math.Round(_line.Gross * p / 100m, 2, MidpointRounding.AwayFromZero);
        _line.DiscountTypeId = null;
        _line.DiscountName = "Discount";
        _line.DiscountCode = $"{p.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)}%";
        _line.DiscountIdNumber = null;
        RaiseLineTotals();
    }

    /// <summary>Fixed-amount discount, capped at the line gross.</summary>
    public void ApplyFixedDiscount(decimal amount)
    {
        // A negative amount becomes 0, and an amount above the gross is capped at the gross.
        var capped = Math.Max(0m, Math.Min(amount, _line.Gross));
        _line.DiscountAmount = capped;
        _line.DiscountPercent = null;
        _line.DiscountTypeId = null;
        _line.DiscountName = "Discount";
        _line.DiscountCode = $"₱{capped.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)}";
        _line.DiscountIdNumber = null;
        RaiseLineTotals();
    }

    /// <summary>Remove the line discount.</summary>
    public void RemoveDiscount()
    {
        _line.ClearDiscount();
        RaiseLineTotals();
    }

    private void RaiseLineTotals()
    {
        OnPropertyChanged(nameof(LineTotalText));
        OnPropertyChanged(nameof(GrossText));
        OnPropertyChanged(nameof(HasLineDiscount));
        OnPropertyChanged(nameof(LineDiscountText));
        OnPropertyChanged(nameof(DiscAmountText));
        OnPropertyChanged(nameof(IsOversold));
    }
}
