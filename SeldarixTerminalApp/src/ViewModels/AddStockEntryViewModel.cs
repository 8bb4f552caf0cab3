using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// The receiving editor behind the receiving page's add-product modal. It opens in one of two ways:
/// <list type="bullet">
///   <item><description>with a real product picked from the catalog search (<see cref="ForProduct"/>);</description></item>
///   <item><description>with a name the operator typed for a product that doesn't exist yet (<see cref="ForNewProduct"/>).</description></item>
/// </list>
/// A new product is created through the API before the line is committed. If its name matches an existing product, a
/// warning is shown inline and the operator confirms with a second "Add" tap.
/// Every receipt line also needs:
/// <list type="bullet">
///   <item><description>a selling price for each tier, seeded from the base cost and each tier's markup;</description></item>
///   <item><description>cost, qty and unit mode (base/pack);</description></item>
///   <item><description>optional batch/expiry tracking (Lot #, Expiry date).</description></item>
/// </list>
/// For a brand-new product (<see cref="IsNew"/>) the modal also shows the product-details block: Name (pre-filled with
/// whatever the operator typed), SKU, barcode, Category, the Track Inventory / Track Batches toggles and the base/pack unit
/// builder. Changed tier prices of an existing product are flagged on the committed line so that they can be pushed back.
/// </summary>
public sealed class AddStockEntryViewModel : ViewModelBase
{
    private static readonly decimal DefaultMarkupPct = 20m;
    private static readonly decimal DefaultStepDownPct = 5m;

    private readonly SeldarixApiClient _api;
    private readonly IReadOnlyList<PriceLevelRef> _levels;
    private readonly Product? _product; // null: new-product mode
    private readonly decimal _oldCost;  // the product's cost before this edit (baseline for its markup%), 0 when new

    public event Action<ReceiptDraftItem>? Committed;
    public event Action? Cancelled;

    /// <param name="editing">A draft row to prefill (edit path). The modal re-opens with the row's current
    /// cost/qty/unit/lot/expiry/tier prices carried over.</param>
    public static AddStockEntryViewModel ForProduct(SeldarixApiClient api, Product product,
        IReadOnlyList<PriceLevelRef> levels,
        IReadOnlyList<CategoryRef> categories, IReadOnlyList<UnitOption> units,
        ReceiptDraftItem? editing = null)
        => new(api, product, levels, categories, units, editing);

    public static AddStockEntryViewModel ForNewProduct(SeldarixApiClient api, string initialName,
        IReadOnlyList<PriceLevelRef> levels,
        IReadOnlyList<CategoryRef> categories, IReadOnlyList<UnitOption> units)
        => new(api, null, levels, categories, units, null)
        {
            _npName = initialName, IsNew = true,
        };

    private AddStockEntryViewModel(SeldarixApiClient api, Product? product,
        IReadOnlyList<PriceLevelRef> levels,
        IReadOnlyList<CategoryRef> categories, IReadOnlyList<UnitOption> units,
        ReceiptDraftItem? editing)
    {
        _api = api;
        _product = product;
        _levels = levels;
        IsEdit = editing is not null;

        Categories = new ObservableCollection<CategoryRef>(categories);
        // Product's fixed unit — no-unit option filtered out (every product gets a base unit).
        BaseUnitOptions = new ObservableCollection<UnitOption>(units.Where(u => u.Value.Length > 0));
        PackUnitOptions = new ObservableCollection<UnitOption>(units);

        // The task is not awaited. AddAsync catches its own exceptions and reports them through
        // ErrorMessage.
        AddCommand = new RelayCommand(_ => _ = AddAsync(), _ => CanAdd);
        CancelCommand = new RelayCommand(_ => Cancelled?.Invoke(), _ => !IsBusy);
        ResetTiersCommand = new RelayCommand(_ => { RecalcTiers(); RecalcSellingPrice(); });

        // ---- inventory toggles (product level) -------------------------------------------------- //
        _trackInventory = true;
        _trackBatches = true;

        // ---- new-product fields ---------------------------------------------------------------- //
        _npName = "";
        _npSku = "";
        _npCategoryId = "";
        _npBarcode = "";
        _qty = "1";
        _unitMode = "base";
        _lot = "";

        Tiers = new ObservableCollection<TierEntryRow>();
        _sellingMarkup = DefaultMarkupPct;
        _sellingPrice = "0";
        _duplicateWarning = "";
        _errorMessage = "";
        // This is the baseline for markup inference and for the "cost unchanged" test. It is 0 for
        // a new product, and that turns both checks off.
        _oldCost = product?.CostPrice ?? 0m;

        if (product is not null)
        {
            // When editing, the line's stored cost wins over the catalog cost. It is in the line's
            // own unit mode, which is restored below.
            _cost = FormatNum(editing?.Cost ?? product.CostPrice ?? 0m);
            _npBaseUnit = string.IsNullOrWhiteSpace(product.BaseUnit) ? "pcs" : product.BaseUnit!;
            _npPackUnit = product.PurchasePackUnit ?? "none";
            _npUnitsPerPack = FormatNum(product.PurchasePackSize ?? 1m);
        }
        else
        {
            _npBaseUnit = "pcs";
            _npPackUnit = "none";
            _npUnitsPerPack = "1";
            _cost = FormatNum(editing?.Cost ?? 0m);
        }

        if (editing is not null)
        {
            // Prefill — edit path: reopens with the existing line so the operator just corrects it.
            _qty = FormatNum(editing.Qty);
            _unitMode = editing.UnitMode;
            _lot = editing.Lot ?? "";
            // A missing or unparseable stored expiry leaves the field empty rather than failing
            // the open.
            _expiry = editing.Expiry is not null && DateTime.TryParse(editing.Expiry, out var ex) ? ex : null;
        }

        // Tiers go first because BuildSellingPrice reads ShowSellingPrice, which depends on
        // Tiers.Count. Both read BaseCostValue, so _cost and _unitMode must already be set.
        BuildTiers(editing);
        BuildSellingPrice(editing);

        RaiseDerived();
    }

    public bool IsEdit { get; }

    public bool IsNew
    {
        get => _isNew;
        private set { if (SetProperty(ref _isNew, value)) { OnPropertyChanged(nameof(ShowProductInfo)); OnPropertyChanged(nameof(IsExistingProduct)); } }
    }

    /// <summary>True for a brand-new product. The product-details block (name/SKU/barcode/category/toggles/unit
    /// builder) is shown then.</summary>
    public bool ShowProductInfo => IsNew;
    /// <summary>True for an existing product. The header then shows read-only info (SKU, barcode, stock).</summary>
    public bool IsExistingProduct => !IsNew;

    private bool _trackInventory;
    /// <summary>Track stock &amp; inventory (new products). Turning it off disables batch tracking, and submits
    /// <c>isTrackable: false</c>.</summary>
    public bool TrackInventory
    {
        get => _trackInventory;
        set
        {
            // Switching inventory off also switches batch tracking off. Switching it back on
            // leaves batches off.
            if (SetProperty(ref _trackInventory, value) && !value)
                 TrackBatches = false;
        }
    }

    private bool _trackBatches;
    /// <summary>Track batch (lot &amp; expiry). Only meaningful with TrackInventory on: submitted as
    /// <c>isTrackable: true, trackBatches: true</c>.</summary>
    public bool TrackBatches { get => _trackBatches; set => SetProperty(ref _trackBatches, value); }

    // ---- Product identity (header) ------------------------------------------------------------ //

    /// <summary>The typed name for a new product, otherwise the existing product's name.</summary>
    public string ProductName => IsNew ? (string.IsNullOrWhiteSpace(_npName) ? "New Product" : _npName.Trim()) : _product?.Name ?? "Product";

    public string ProductMeta
    {
        get
        {
            if (IsNew) return "Fill in the product details, then set batch & costing";
            var p = _product!;
            var bits = new List<string>();
            if (!string.IsNullOrWhiteSpace(p.Sku)) bits.Add(p.Sku);
            if (!string.IsNullOrWhiteSpace(p.Barcode)) bits.Add(p.Barcode);
            bits.Add($"{FormatNum(p.TotalStock ?? 0)} {BaseUnitLabel} on hand");
            if (UnitMode == "pack" && HasPack) bits.Add($"1 {PackLabel} = {FormatNum(PackSize)} {BaseUnitLabel}");
            return string.Join("  ·  ", bits);
        }
    }

    // ---- Unit builder (base/pack), part of the new-product block -------------------------------- //

    public ObservableCollection<CategoryRef> Categories { get; }

    /// <summary>The product's fixed unit — no-unit option excluded, every product gets one.</summary>
    public ObservableCollection<UnitOption> BaseUnitOptions { get; }

    /// <summary>Pack unit. It includes the "no pack" option for products that have no unit conversion.</summary>
    public ObservableCollection<UnitOption> PackUnitOptions { get; }

    private string _npName;
    public string NpName
    {
        get => _npName;
        set { if (!SetProperty(ref _npName, value)) return; _dupAcknowledged = false; DuplicateWarning = ""; OnPropertyChanged(nameof(ProductName)); RaiseAdd(); }
    }

    private string _npSku;
    public string NpSku { get => _npSku; set => SetProperty(ref _npSku, value); }
    private string _npCategoryId;
    public string NpCategoryId { get => _npCategoryId; set => SetProperty(ref _npCategoryId, value); }
    private string _npBarcode;
    public string NpBarcode { get => _npBarcode; set => SetProperty(ref _npBarcode, value); }
    // ---- unit system ---------------------------------------------------------------------------- //

    private string _npBaseUnit;
    public string NpBaseUnit
    {
        get => _npBaseUnit;
        set { if (SetProperty(ref _npBaseUnit, value)) RaiseUnitDerived(); }
    }

    private string _npPackUnit;
    public string NpPackUnit
    {
        get => _npPackUnit;
        set { if (SetProperty(ref _npPackUnit, value)) RaiseUnitDerived(); }
    }

    private string _npUnitsPerPack;
    public string NpUnitsPerPack
    {
        get => _npUnitsPerPack;
        set { if (SetProperty(ref _npUnitsPerPack, value)) RaiseUnitDerived(); }
    }

    public string UomHelp
    {
        get
        {
            if (!IsNew) return "";
            if (string.Equals(NpPackUnit, "none", StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(NpPackUnit))
                return $"Base Unit = {NpBaseUnit}, sold as-is. No pack conversion.";
            return $"Base Unit = {NpBaseUnit}, Pack Unit = {NpPackUnit}, Units per Pack = {NpUnitsPerPack} → receiving or " +
                   $"selling 1 {NpPackUnit} moves {NpUnitsPerPack} {NpBaseUnit} of stock. Orders and POS can sell in either unit.";
        }
    }

    private void RaiseUnitDerived()
    {
        OnPropertyChanged(nameof(UomHelp));
        OnPropertyChanged(nameof(BaseUnitLabel));
        OnPropertyChanged(nameof(PackLabel));
        OnPropertyChanged(nameof(HasPack));
        OnPropertyChanged(nameof(ReceiveAsBaseLabel));
        OnPropertyChanged(nameof(ReceiveAsPackLabel));
        OnPropertyChanged(nameof(CanReceiveAsPack));
        OnPropertyChanged(nameof(CostUnitLabel));
        OnPropertyChanged(nameof(ProductMeta));
        RaiseAdd();
    }

    // ---- derived unit info ----------------------------------------------------------------------- //

    public string BaseUnitLabel =>
        IsNew ? (string.IsNullOrWhiteSpace(NpBaseUnit) ? "pcs" : NpBaseUnit) : (string.IsNullOrWhiteSpace(_product?.BaseUnit) ? "unit" : _product.BaseUnit!);

    public decimal PackSize
        => IsNew
            ? (decimal.TryParse(NpUnitsPerPack, NumberStyles.Number, CultureInfo.InvariantCulture, out var u) && u >= 1 ? u : 1m)
            : _product?.PurchasePackSize is { } p && p >= 1m ? p : 1m;

    public bool HasPack
        => IsNew
            ? !string.IsNullOrEmpty(NpPackUnit) && !string.Equals(NpPackUnit, "none", StringComparison.OrdinalIgnoreCase)
            : !string.IsNullOrWhiteSpace(_product?.PurchasePackUnit);

    private string PackUnitName => IsNew ? NpPackUnit : _product?.PurchasePackUnit ?? "";

    public string PackLabel => !HasPack ? BaseUnitLabel : $"{PackUnitName} of {FormatNum(PackSize)}";

    public bool CanReceiveAsPack => HasPack;

    public string ReceiveAsBaseLabel => BaseUnitLabel;
    public string ReceiveAsPackLabel => PackLabel;

    // ---- Cost / qty / mode ------------------------------------------------------------------------ //

    private string _cost;
    /// <summary>The entered cost — pack cost when receiving in pack mode, base cost otherwise.</summary>
    public string Cost
    {
        get => _cost;
        set
        {
            if (!SetProperty(ref _cost, value)) return;
            RecalcTiers();
            RecalcSellingPrice();
            RaiseCosting();
        }
    }
    /// <summary>Whatever <see cref="Cost"/> is currently entered in — drives the line row's unit label.</summary>
    public string CostUnitLabel => UnitMode == "pack" ? PackLabel : BaseUnitLabel;

    private string _qty;
    public string Qty { get => _qty; set { if (SetProperty(ref _qty, value)) RaiseCosting(); } }

    private string _unitMode;
    public string UnitMode
    {
        get => _unitMode;
        set
        {
            // Read before SetProperty, which overwrites _unitMode with the new value.
            var prevPack = _unitMode == "pack";
            if (!SetProperty(ref _unitMode, value)) return;
            var toPack = value == "pack";
            // Convert the prefilled cost to the new mode so the stored basis stays per base unit.
            if (HasPack && prevPack != toPack)
            {
                var factor = PackSize;
                var converted = toPack ? CostValue * factor : CostValue / factor;
                // This writes the field directly, bypassing the Cost setter, so tiers and selling
                // price are not re-derived. The per-base cost they use is unchanged by the
                // conversion. Four decimals keep divisions such as 100 / 3 = 33.3333 close enough
                // to survive converting back.
                _cost = converted.ToString("0.####", CultureInfo.InvariantCulture);
                OnPropertyChanged(nameof(Cost));
            }
            OnPropertyChanged(nameof(CostUnitLabel));
            OnPropertyChanged(nameof(ProductMeta));
            RaiseCosting();
        }
    }

    private string _lot;
    public string Lot { get => _lot; set => SetProperty(ref _lot, value); }

    private DateTime? _expiry;
    public DateTime? Expiry { get => _expiry; set { if (SetProperty(ref _expiry, value)) RaiseExpiry(); } }

    // ---- near-expiry warning ------------------------------------------------------------------------ //

    public bool HasExpiryWarn { get { var d = ExpiryDays; return d is { } days && days <= 90; } }
    public string ExpiryWarnText
    {
        get
        {
            if (ExpiryDays is not { } days) return "";
            if (days > 0) return $"{days} days until expiry — receiving near-expiry stock";
            return "Expiry date is in the past";
        }
    }
    /// <summary>
    /// The count is in whole calendar days from today. Past dates give zero or negative values, and
    /// those take the "in the past" text below.
    /// </summary>
    private int? ExpiryDays => _expiry is { } d ? (int)Math.Ceiling((d.Date - DateTime.Today).TotalDays) : null;
    private void RaiseExpiry() { OnPropertyChanged(nameof(HasExpiryWarn)); OnPropertyChanged(nameof(ExpiryWarnText)); }

    // ---- cost / qty helpers ---------------------------------------------------------------------- //

    private decimal CostValue => decimal.TryParse(Cost, NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : 0m;
    private decimal QtyValue => decimal.TryParse(Qty, NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : 0m;
    /// <summary>
    /// Example: 3 packs of 12 give 36 base units. This is the quantity shown on the Add button.
    /// </summary>
    private decimal BaseQty => UnitMode == "pack" ? QtyValue * PackSize : QtyValue;
    /// <summary>Cost per base unit regardless of entry mode. Tier seeding and selling-price figures run through
    /// here, so they stay anchored to base cost.</summary>
    private decimal BaseCostValue => UnitMode == "pack" ? CostValue / PackSize : CostValue;

    // ---- Cost/qty/line-total summary ----------------------------------------------------------- //

    public string LineTotalText => Money(Round2(CostValue * QtyValue));

    private void RaiseCosting()
    {
        OnPropertyChanged(nameof(LineTotalText));
        OnPropertyChanged(nameof(CostUnitLabel));
        OnPropertyChanged(nameof(AddButtonLabel));
        RaiseAdd();
    }

    // ---- Price tiers ------------------------------------------------------------------------------ //

    /// <summary>One editable selling-price row per configured tier. Seeded at modal open (<see cref="BuildTiers"/>) and
    /// re-derived from cost × markup whenever the cost changes (<see cref="RecalcTiers"/>).</summary>
    public ObservableCollection<TierEntryRow> Tiers { get; }

    /// <summary>True once a tiers ladder exists — hides the plain Selling Price fallback block then.</summary>
    public bool ShowTiers => Tiers.Count > 0;

    /// <summary>Open-time seeding: the edited line's own tier prices when it has them, otherwise base cost plus
    /// the tier's markup.</summary>
    private void BuildTiers(ReceiptDraftItem? editing)
    {
        Tiers.Clear();
        foreach (var level in _levels)
        {
            // Only the product-level price row counts; rows carrying a VariantId are ignored. For
            // a new product this is null.
            var current = _product?.PriceLevelsData.FirstOrDefault(d =>
                d.VariantId is null && d.PriceLevelId == level.Id)?.Price;
            var markup = MarkupFor(level, current);
            // A price stored on the edited line for this level beats the derived one. Levels
            // without an Id never match.
            var fromEditing = editing?.TierPrices is { } prices && level.Id is { } levelId && prices.TryGetValue(levelId, out var cp) ? cp : (decimal?)null;
            // Example: base cost 10 with a 20% markup seeds 12.00.
            var seeded = fromEditing ?? Round2(BaseCostValue * (1m + markup / 100m));
            // PreviousPrice is passed only for an existing product.
            Tiers.Add(new TierEntryRow(level, markup, _product is null ? (decimal?)null : current, seeded, OnTierEdited));
        }
        OnPropertyChanged(nameof(ShowTiers));
    }

    /// <summary>A level's own configured <c>markupPercent</c> comes first. Failing that, it is inferred from the product's
    /// pre-existing tier price against its pre-existing cost. A brand-new product, or one where that inference isn't
    /// possible, falls back to +20% stepping down by 5% per tier.</summary>
    private decimal MarkupFor(PriceLevelRef level, decimal? currentTierPrice)
    {
        // A negative configured markup is treated as not configured.
        if (level.MarkupPercent is { } configured && configured >= 0m) return configured;
        // Example: old cost 50 and old tier price 65 give a markup of 30. This runs only when both
        // figures are positive.
        if (_oldCost > 0 && currentTierPrice > 0) return Round2((currentTierPrice.Value / _oldCost - 1m) * 100m);
        // This is the level's position in the list. Example: the third level gets 20 − 2 × 5 = 10.
        // From the fifth level on the result is held at 0.
        var step = _levels.TakeWhile(l => l.Id != level.Id).Count();
        return Math.Max(DefaultMarkupPct - step * DefaultStepDownPct, 0m);
    }

    /// <summary>Recompute every tier's price from the current <see cref="BaseCostValue"/> and each row's own markup %.</summary>
    private void RecalcTiers()
    {
        var baseCost = BaseCostValue;
        foreach (var t in Tiers)
            t.Price = FormatNum(Round2(baseCost * (1m + t.Markup / 100m)));
    }

    /// <summary>Called whenever a tier row's price changes; currently does nothing.</summary>
    private void OnTierEdited()
    {
    }

    // ---------- Selling price (retail), used when no tiers are configured ------------------------ //

    /// <summary>True when no tiers ladder is configured — falls back to the plain retail Selling Price field.</summary>
    public bool ShowSellingPrice => !ShowTiers;

    private decimal _sellingMarkup;
    private decimal? _sellingWas;

    private string _sellingPrice;
    /// <summary>The figure shown/edited — <see cref="SellingPriceValue"/> feeds the Margin readout and the submit
    /// payload's retail price.</summary>
    public string SellingPrice
    {
        get => _sellingPrice;
        set { if (SetProperty(ref _sellingPrice, value)) { OnPropertyChanged(nameof(SellingMarginText)); OnPropertyChanged(nameof(IsBelowCost)); } }
    }

    public string SellingWasText => _sellingWas is { } w ? Money(w) : "—";
    public string SellingMarkupText => "+" + FormatNum(_sellingMarkup) + "% markup";
    /// <summary>"Margin ₱X (Y%)" when selling above the entered cost, or the "Below cost by ₱X" warning.</summary>
    public string SellingMarginText
    {
        get
        {
            var sp = BaseCostValue;
            var price = SellingPriceValue;
            if (price <= 0) return "";
            var margin = Round2(price - sp);
            if (sp <= 0) return $"Margin {Money(margin)}";
            // Example: cost 10 and price 12 give a margin of ₱2.00 (20%). A zero cost skips the
            // percentage to avoid dividing by zero.
            var pct = Round2(margin / sp * 100m);
            return margin < 0 ? $"Below cost by {Money(-margin)}" : $"Margin {Money(margin)} ({FormatNum(pct)}%)";
        }
    }
    /// <summary>
    /// An empty or zero price never counts as below cost.
    /// </summary>
    public bool IsBelowCost => SellingPriceValue > 0 && SellingPriceValue < BaseCostValue;

    private decimal SellingPriceValue =>
        decimal.TryParse(SellingPrice, NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : 0m;

    /// <summary>Open-time seeding: the edited line's own base tier price when it has one and no tier prices, otherwise
    /// the product's saved price while the entered cost still matches its pre-existing one, otherwise cost × markup.</summary>
    private void BuildSellingPrice(ReceiptDraftItem? editing)
    {
        if (_product is not null && _product.SellingPrice > 0)
        {
            _sellingWas = _product.SellingPrice;
            // The markup is inferred from the saved price against the old cost. Example: 50 → 60
            // gives 20. With no old cost the default of 20 stays.
            if (_oldCost > 0) _sellingMarkup = Round2((_product.SellingPrice / _oldCost - 1m) * 100m);
        }
        // Prefill when editing a line — its own BaseTierPrice wins.
        _sellingPrice = editing is { BaseTierPrice: > 0 } && editing.TierPrices.Count == 0
            ? FormatNum(editing.BaseTierPrice)
            // An existing product keeps its current selling price while the cost is unchanged;
            // otherwise the price is derived from cost and markup.
            : FormatNum(_product is not null && _product.SellingPrice > 0 && BaseCostValue == _oldCost
                ? _product.SellingPrice
                : Round2(BaseCostValue * (1m + _sellingMarkup / 100m)));
        OnPropertyChanged(nameof(ShowSellingPrice));
        OnPropertyChanged(nameof(SellingPrice));
    }

    /// <summary>Cost moved: re-derive the selling price from cost × markup% when the plain Selling Price field is shown.</summary>
    private void RecalcSellingPrice()
    {
        if (ShowSellingPrice)
            // Cost moved: the markup is kept, so the price rides the cost delta.
            SellingPrice = FormatNum(Round2(BaseCostValue * (1m + _sellingMarkup / 100m)));
        OnPropertyChanged(nameof(SellingMarginText));
        OnPropertyChanged(nameof(IsBelowCost));
    }

    // ---------- Add button / duplicate warning ---------------------------------------------------- //

    public string AddButtonLabel
    {
        get
        {
            if (IsEdit) return "Update Line";
            if (_dupAcknowledged) return "Create anyway";
            return $"Add to Receipt · {FormatNum(BaseQty)} {BaseUnitLabel}";
        }
    }

    private bool _dupAcknowledged;

    private string _duplicateWarning;
    public string DuplicateWarning { get => _duplicateWarning; private set { if (SetProperty(ref _duplicateWarning, value)) OnPropertyChanged(nameof(HasDuplicateWarning)); } }
    public bool HasDuplicateWarning => !string.IsNullOrEmpty(_duplicateWarning);

    // ---- state ---------------------------------------------------------------------------------- //

    private bool _isNew;

    private bool _isBusy;
    public bool IsBusy { get => _isBusy; private set { if (SetProperty(ref _isBusy, value)) RaiseAdd(); } }

    private string _errorMessage;
    public string ErrorMessage { get => _errorMessage; set { if (SetProperty(ref _errorMessage, value)) OnPropertyChanged(nameof(HasError)); } }
    public bool HasError => !string.IsNullOrEmpty(_errorMessage);

    /// <summary>
    /// A new product needs a non-blank name. Zero or unparseable quantities block adding in both
    /// modes.
    /// </summary>
    public bool CanAdd => !IsBusy && QtyValue > 0 && (!IsNew || !string.IsNullOrWhiteSpace(NpName));

    private void RaiseAdd()
    {
        OnPropertyChanged(nameof(CanAdd));
        OnPropertyChanged(nameof(AddButtonLabel));
        // WPF re-queries command CanExecute only on demand. This makes AddCommand's button re-read
        // CanAdd.
        CommandManager.InvalidateRequerySuggested();
    }

    private void RaiseDerived()
    {
        RaiseUnitDerived();
        RaiseCosting();
        RaiseExpiry();
    }

    public RelayCommand AddCommand { get; }
    public RelayCommand CancelCommand { get; }

    /// <summary>Re-derive every Tiers row (and the plain selling price) from the current cost and markup. Cost and qty
    /// are not reset.</summary>
    public RelayCommand ResetTiersCommand { get; }

    // ---- submit ---------------------------------------------------------------------------------- //

    private async Task AddAsync()
    {
        if (!CanAdd) return;
        ErrorMessage = "";
        IsBusy = true;
        try
        {
            var productId = _product?.Id ?? "";
            var name = ProductName;
            var sku = _product?.Sku ?? NpSku;
            var barcode = _product?.Barcode ?? NpBarcode;

            if (IsNew)
            {
                // Before committing the line, check whether the typed name already exists so a quick-add
                // doesn't silently create a duplicate. A match surfaces an inline warning; the operator's
                // second Add tap commits anyway.
                if (!_dupAcknowledged)
                {
                    // A null result means no match or a failed lookup. Either way creation
                    // continues.
                    if (await FindDuplicateAsync(name) is { } existing)
                    {
                        DuplicateWarning = $"A product named “{name}” already exists ({existing}). " +
                                           "Press Add again to create a separate product with the same name, or go back and add stock to the existing one.";
                        _dupAcknowledged = true;
                        RaiseAdd();
                        // IsBusy is cleared before returning so the button can be tapped again.
                        // The finally block clears it a second time.
                        IsBusy = false;
                        return;
                    }
                }
                // Create the real Product first, with its tier prices in the same request.
                var created = await _api.CreateProductAsync(BuildNewProductRequest());
                // The server's values replace the typed ones on the line. A missing SKU or barcode
                // becomes empty.
                productId = created.Id; name = created.Name; sku = created.Sku ?? ""; barcode = created.Barcode ?? "";
            }

            // Rows whose level has no Id are skipped. Two rows sharing a level Id would make
            // ToDictionary throw.
            var tierPrices = Tiers.Where(t => !string.IsNullOrEmpty(t.Level.Id)).ToDictionary(t => t.Level.Id, t => t.PriceValue);
            var existingRetail = _product?.PriceLevelsData.FirstOrDefault(d =>
                d.VariantId is null && d.PriceLevelId == (_levels.FirstOrDefault(l => l.IsDefault) ?? _levels.FirstOrDefault())?.Id)?.Price;
            // A new product never pushes, because its prices went out in the create request. An
            // existing one pushes when any tier differs, or, without tiers, when a positive
            // selling price differs after rounding to cents.
            var pushTiers = !IsNew
                        && (tierPrices.Count > 0 ? TiersChanged() : SellingPriceValue > 0 && Round2(SellingPriceValue) != Round2(_product?.SellingPrice ?? 0m));

            var item = new ReceiptDraftItem
            {
                ProductId = productId, Name = name, Sku = sku,
                Barcode = string.IsNullOrWhiteSpace(barcode) ? null : barcode,
                BaseUnit = BaseUnitLabel, PackLabel = PackLabel, PackSize = PackSize,
                Cost = CostValue, Qty = QtyValue, UnitMode = UnitMode,
                UnitLabel = UnitMode == "pack" ? PackLabel : BaseUnitLabel,
                Lot = string.IsNullOrWhiteSpace(Lot) ? "" : Lot.Trim(),
                Expiry = _expiry?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                BaseQty = BaseQty,
                LineTotal = Round2(CostValue * QtyValue),
                TierPrices = tierPrices,
                BaseTierPrice = tierPrices.Count > 0
                        ? (_levels.FirstOrDefault(l => l.IsDefault)?.Id is { } defId && tierPrices.TryGetValue(defId, out var dp) ? dp : tierPrices.Values.First())
                        : (SellingPriceValue > 0 ? SellingPriceValue : existingRetail ?? 0m),
                RetailPriceText = tierPrices.Count > 0 ? FormatRetail(tierPrices) : (SellingPriceValue > 0 ? Money(SellingPriceValue) : "—"),
                TierCountText = tierPrices.Count > 0 ? $"{tierPrices.Count} tier{(tierPrices.Count == 1 ? "" : "s")}" : "selling price",
                PushTiers = pushTiers,
            };
            // Subscribers get the finished line. The modal itself neither closes nor resets here.
            Committed?.Invoke(item);
        }
        catch (SeldarixApiException ex)
        {
            // Field validation messages are flattened into one line. Otherwise the exception's own
            // message is shown.
            ErrorMessage = ex.ValidationErrors is { Count: > 0 } errs
                ? string.Join(" ", errs.SelectMany(e => e.Value))
                : ex.Message;
        }
        catch (Exception)
        {
            // Any other failure, including one from the duplicate path, shows this fixed text.
            ErrorMessage = "Couldn't reach the server to create the product.";
        }
        finally { IsBusy = false; }
    }

    /// <summary>True when any tier row's price differs from the product's existing price-level row (or has none).</summary>
    private bool TiersChanged()
    {
        foreach (var t in Tiers)
        {
            var cur = _product?.PriceLevelsData.FirstOrDefault(d =>
                d.VariantId is null && d.PriceLevelId == t.Level.Id)?.Price;
            // A tier with no existing row counts as changed. Prices are compared at two decimals.
            if (cur is null || Round2(cur.Value) != Round2(t.PriceValue)) return true;
        }
        return false;
    }

    /// <summary>Server-side name check: the first page of the products search, matched case-insensitively on the
    /// trimmed name.</summary>
    private async Task<string?> FindDuplicateAsync(string name)
    {
        var trimmed = name.Trim();
        if (trimmed.Length == 0) return null;
        try
        {
            // Only the first five search results are examined. An exact name match beyond them is
            // not reported.
            var page = await _api.ListProductsAsync(
                search: trimmed, page: 1, perPage: 5);
            // The match is exact after trimming, ignoring case. A partial match does not count.
            var match = page.Data.FirstOrDefault(p =>
                string.Equals(p.Name?.Trim(), trimmed, StringComparison.OrdinalIgnoreCase));
            return match is null
                ? null
                : $"{(string.IsNullOrWhiteSpace(match.Sku) ? "" : match.Sku + "  ·  ")}{FormatNum(match.TotalStock ?? 0)} {(string.IsNullOrWhiteSpace(match.BaseUnit) ? "unit" : match.BaseUnit)} on hand";
        }
        catch
        {
            return null; // a server hiccup on the pre-check must never block committing the line
        }
    }

    private UpsertProductRequest BuildNewProductRequest()
    {
        // Pack unit: "none" = no pack unit, falls back to base unit selling (null + size 1).
        string? packUnit = string.Equals(NpPackUnit, "none", StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(NpPackUnit)
            ? null
            : NpPackUnit;

        // The product's retail price = default (or first) tier's price, falling back to the plain
        // selling price when no tiers are configured.
        var firstTier = Tiers.FirstOrDefault(t => t.Level.IsDefault) ?? Tiers.FirstOrDefault();
        // With tiers, the default or first tier's price wins even when the plain selling price is
        // filled in.
        var retailPrice = firstTier?.PriceValue ?? SellingPriceValue;

        var req = new UpsertProductRequest
        {
            Name = NpName.Trim(),
            Sku = string.IsNullOrWhiteSpace(NpSku) ? null : NpSku.Trim(),
            Barcode = string.IsNullOrWhiteSpace(NpBarcode) ? null : NpBarcode.Trim(),
            // Always submitted as a physical product.
            Type = "physical",
            CategoryId = string.IsNullOrEmpty(NpCategoryId) ? null : NpCategoryId,
            CostPrice = BaseCostValue,
            SellingPrice = retailPrice,
            BaseUnit = string.IsNullOrWhiteSpace(NpBaseUnit) ? "pcs" : NpBaseUnit.Trim(),
            PurchasePackUnit = packUnit,
            PurchasePackSize = packUnit is null ? 1m : PackSize,
            // Inventory toggles. Untracked = pure selling product (service/digital).
            IsTrackable = TrackInventory,
            TrackBatches = TrackInventory && TrackBatches,
            IsActive = true,
        };
        // The tiers straight off the modal rows — an empty Tiers (no configured levels) omits the array entirely.
        var tiers = Tiers
            .Where(t => !string.IsNullOrEmpty(t.Level.Id))
            .Select(t => new PriceLevelInput { PriceLevelId = t.Level.Id, Price = t.PriceValue })
            .ToList();
        // With no tiers, PriceLevels is left unset rather than sent as an empty list.
        if (tiers.Count > 0) req.PriceLevels = tiers;
        return req;
    }

    /// <summary>The default (or first) tier's price from a tiers dictionary, falling back to any tier's price.</summary>
    private string FormatRetail(Dictionary<string, decimal> tierPrices)
    {
        if (tierPrices.Count == 0) return "—";
        // The lookup falls back to the first level when none is default. When that level has no
        // entry, the first price in the dictionary is shown.
        var defaultId = _levels.FirstOrDefault(l => l.IsDefault)?.Id ?? _levels.FirstOrDefault()?.Id;
        return defaultId is not null && tierPrices.TryGetValue(defaultId, out var dp)
            ? Money(dp)
            : Money(tierPrices.Values.First());
    }

    /// <summary>
    /// Halves round away from zero, for example 2.345 becomes 2.35 and −2.345 becomes −2.35.
    /// </summary>
    private static decimal Round2(decimal n) => Math.Round(n, 2, MidpointRounding.AwayFromZero);
    /// <summary>
    /// This prints at most two decimals and no trailing zeros, for example 12.50 becomes "12.5".
    /// The invariant culture keeps the dot that the parsers above expect.
    /// </summary>
    private static string FormatNum(decimal n) => n.ToString("0.##", CultureInfo.InvariantCulture);
    /// <summary>
    /// This always shows two decimals with group separators, for example 1234.5 becomes ₱1,234.50.
    /// </summary>
    private static string Money(decimal n) => "₱" + n.ToString("N2", CultureInfo.InvariantCulture);
}

/// <summary>One selling-price tier row backing <see cref="AddStockEntryViewModel.Tiers"/>. The level comes from the configured
/// price levels, <see cref="Markup"/> from the tier's markup, and <see cref="Price"/> is seeded by the view model and
/// operator-editable.</summary>
public sealed class TierEntryRow : ViewModelBase
{
    private readonly Action _onCommit;

    /// <param name="previousPrice">The pre-existing tier price of an existing product; null for a new product.</param>
    public TierEntryRow(PriceLevelRef level, decimal markup, decimal? previousPrice, decimal initialPrice, Action onCommit)
    {
        Level = level;
        Markup = markup;
        PreviousPrice = previousPrice;
        _price = FormatNum(initialPrice);
        _onCommit = onCommit;
    }

    public PriceLevelRef Level { get; }
    public decimal Markup { get; }
    public decimal? PreviousPrice { get; }
    public bool IsDefaultTier => Level.IsDefault;

    private string _price;
    /// <summary>The row's price, written by the inline field's binding and by the view model's cost re-derivation.</summary>
    public string Price
    {
        get => _price;
        // The callback fires for every change, whether typed or written by cost re-derivation.
        set { if (SetProperty(ref _price, value)) _onCommit(); }
    }
    /// <summary>
    /// Unparseable text reads as 0, so an empty row is submitted at price 0.
    /// </summary>
    public decimal PriceValue => decimal.TryParse(Price, NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : 0m;

    /// <summary>Marks a row whose price the operator set manually; drives the "Padded" badge in the row template.</summary>
    public bool IsCustom { get; set; }

    private static string FormatNum(decimal n) => n.ToString("0.##", CultureInfo.InvariantCulture);
}
