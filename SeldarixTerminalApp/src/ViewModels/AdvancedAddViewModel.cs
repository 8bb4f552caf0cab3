using System.Collections.ObjectModel;
using Seldarix.Terminal.Core.Api;
using Seldarix.Terminal.Core.Cart;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// Drives the Advanced add dialog. This only ADJUSTS a
/// product — the cart routes the result into the SAME standard line a
/// plain add produces.
///
/// Price, stock, variants, pack and packing are read off the already-built
/// <see cref="ProductRow"/>; the dialog never derives a price on its own.
/// The caller hands in the live policy flags
/// (<paramref name="allowOversell"/>, <paramref name="discountTypes"/>,
/// the price and batch override permissions and the offline state). In
/// offline mode only the offline-capable line discounts are offered
/// and the custom price and lot override are unavailable. Every flag
/// defaults to the conservative side — an ungated caller keeps the stock
/// ceiling, no discount presets, and a read-only price.
/// </summary>
public class AdvancedAddViewModel : ViewModelBase
{
    private readonly SeldarixApiClient _api;
    private readonly ProductRow _row;
    private readonly bool _allowOversell;
    private readonly bool _allowCustomPrice;
    private readonly bool _customPriceNeedsConnection;
    private readonly bool _allowBatchOverride;
    private readonly bool _batchOverrideNeedsConnection;
    private readonly bool _isEdit;

    /// <summary>
    /// The product's own price tiers, as the API provides them — priced for
    /// the BASE unit. Pack pricing rescales off this exact set, never off the
    /// previous output, so switching unit back and forth ends where it
    /// started instead of drifting on rounding.
    /// </summary>
    private readonly IReadOnlyList<PosPriceTier> _baseTiers;

    public Action<AdvancedAddResult>? Applied;

    public Action? Cancelled;

    public Action<string>? BatchCreated;

    private bool _isCustomDiscount;
    private UnitChoice _selectedUnit;
    private string _priceEntryText;
    private PosBatch? _selectedBatch;
    private DateTime? _expiryDate;
    private bool _isResolvingBatch;
    private DiscountChoice? _selectedDiscount;

    public ObservableCollection<PosPriceTier> Tiers { get; } = [];

    /// <summary>Table order, freshest first. Selection defaults to the first batch with stock.</summary>
    public ObservableCollection<PosBatch> Batches { get; } = [];

    public ObservableCollection<DiscountChoice> DiscountChoices { get; } = [];

    public ObservableCollection<UnitChoice> UnitChoices { get; } = [];

    private LineDiscountKind _discountKind = LineDiscountKind.Percent;

    private string _discountValueText = "0";

    private string _quantityText = "1";

    private string _lotNumberText = "";

    /// <summary>The reason the keyed lot can't be used, as reported while resolving it.</summary>
    private string? _serverBatchError;

    /// <summary>Authoritative record of what the server did.</summary>
    private string? _batchNotice;

    /// <summary>
    /// Builds the dialog over one product. <paramref name="edit"/> seeds every
    /// control from an already-sold line so the whole dialog opens as that line
    /// rather than as a fresh product — used both for editing a cart line
    /// and for re-opening a pulled-out activity line to re-dispatch.
    /// Absent, it's the normal brand-new add.
    /// </summary>
    public AdvancedAddViewModel(
        ProductRow row,
        SeldarixApiClient api,
        bool allowOversell = false,
        IReadOnlyList<PosDiscountType>? discountTypes = null,
        bool isOffline = false,
        bool canOverridePrice = false,
        bool isOrderChannel = false,
        string? customerPriceLevelId = null,
        bool canOverrideBatch = false,
        string? channelDefaultPriceLevelId = null,
        AdvancedAddEdit? edit = null)
    {
        _api = api;
        _row = row;
        _allowOversell = allowOversell;
        // The custom price is off offline even when the permission is granted. The NeedsConnection
        // flags record exactly that case so the view can explain it.
        _allowCustomPrice = PriceOverrideRules.IsAvailable(canOverridePrice, isOffline);
        _customPriceNeedsConnection = canOverridePrice && isOffline;
        // The lot override also requires the product to track batches.
        _allowBatchOverride = BatchOverrideRules.IsAvailable(canOverrideBatch, isOffline, row.TrackBatches);
        _batchOverrideNeedsConnection = canOverrideBatch && row.TrackBatches && isOffline;
        _isEdit = edit is not null;
        _baseTiers = row.Tiers;

        foreach (var t in row.Tiers) Tiers.Add(t);
        // Newest first by CreatedAt. Lots inserted later go to the front to keep this order.
        foreach (var b in row.Batches.OrderByDescending(b => b.CreatedAt)) Batches.Add(b);

        UnitChoices.Add(new UnitChoice("base", row.Unit ?? ""));
        if (row.HasPack) UnitChoices.Add(new UnitChoice("pack", row.PackUnit));
        _selectedUnit = UnitChoices[0];

        // Index 0 is always the null-Type "No discount" entry. EnterCustomDiscount and the
        // constructor rely on that position.
        DiscountChoices.Add(new DiscountChoice(null));
        foreach (var t in (discountTypes ?? [])
            .ForScope("line_item", isOffline))
            DiscountChoices.Add(new DiscountChoice(t));

        // With no tiers, or no default tier, the text starts empty. Price then resolves as
        // invalid, which keeps Add disabled unless a custom price is keyed.
        _priceEntryText = PriceTierSelection
            .Default(Tiers, customerPriceLevelId, channelDefaultPriceLevelId)?.Display ?? "";
        // Defaults to the freshest lot with stock. If every lot is empty or negative, it uses the
        // freshest lot anyway. With no lots at all, it is null.
        _selectedBatch = Batches.FirstOrDefault(b => b.RemainingQuantity > 0) ?? Batches.FirstOrDefault();
        _selectedDiscount = DiscountChoices[0];
        // With only the "No discount" entry there is no preset to pick, so the custom keypad
        // starts active.
        _isCustomDiscount = !HasDiscountChoice;

        // The order matters. Seeding sets the batch field directly, then the sync copies that
        // batch's lot and expiry into the editable fields. The previews are refreshed last,
        // against the seeded quantity and price.
        if (edit is not null) SeedFrom(edit);
        SyncBatchFieldsFromSelection();
        RefreshDiscountPreviews();

        // The task is discarded. ApplyAsync catches its own lookup failures so nothing escapes
        // unobserved.
        AddCommand = new RelayCommand(_ => _ = ApplyAsync(), _ => CanAdd);
        CancelCommand = new RelayCommand(_ => Cancelled?.Invoke());
    }

    /// <summary>
    /// Lays a prior line's choices over the freshly-derived defaults. Unit and
    /// batch are matched against the option lists built above; the line's
    /// discount is given back as its ORIGINAL preset when that preset is still
    /// offered here (so a redispatch re-resolves it against the server), or as
    /// a plain custom discount otherwise — a line with no discount leaves the
    /// "no discount" preset selected.
    /// </summary>
    private void SeedFrom(AdvancedAddEdit edit)
    {
        _quantityText = edit.Quantity.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

        // This goes through the SelectedUnit setter, not the field, so the tiers are rescaled to
        // the pack unit. It has to happen before the price text is seeded below, because rescaling
        // overwrites PriceEntryText.
        if (edit.SellUom == "pack" &&
            UnitChoices.FirstOrDefault(u => u.SellUom == "pack") is { } pack)
            SelectedUnit = pack;

        // A custom price wins over a tier. A saved tier that is no longer offered falls back to
        // the default tier chosen in the constructor.
        _priceEntryText = edit.CustomPrice is { } custom
            ? custom.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
            : edit.PriceLevelId is { } level
                ? Tiers.FirstOrDefault(t => t.PriceLevelId == level)?.Display ?? _priceEntryText
                : _priceEntryText;

        // A saved batch missing from this product's list leaves the default batch selected.
        if (edit.BatchId is { } batchId &&
            Batches.FirstOrDefault(b => b.Id == batchId) is { } batch)
            _selectedBatch = batch;

        if (edit.DiscountTypeId is { } typeId &&
            DiscountChoices.FirstOrDefault(d => d.Type?.Id == typeId) is { } preset)
        {
            _selectedDiscount = preset;
            _isCustomDiscount = false;
        }
        else if (edit.DiscountPercent is > 0m and var pct)
        {
            _isCustomDiscount = true;
            _discountKind = LineDiscountKind.Percent;
            _discountValueText = pct.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }
        else if (edit.DiscountFixed is > 0m and var fixedAmount)
        {
            _isCustomDiscount = true;
            _discountKind = LineDiscountKind.Fixed;
            _discountValueText = fixedAmount.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    public string Title => _row.Display;

    public string ConfirmLabel => _isEdit ? "Save changes" : "Add to cart";

    /// <summary>
    /// The flat base price, formatted — the "Priced at" line the dialog
    /// reinstated so the seller can see the number under the tier
    /// choice without hunting the picker. Read off the SAME
    /// <see cref="ProductRow"/> the rest of the dialog uses.
    /// </summary>
    public string BasePriceText => _row.Price.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// The line-discount picker — always offered so the operator can choose
    /// "no discount" or pick a configured preset. Kept as a named
    /// property rather than a bare `true` so the gate is greppable.
    /// </summary>
    public bool CanDiscountLine => true;

    /// <summary>
    /// True once the loaded discount list (no-discount + presets) holds more
    /// than the bare "No discount" entry. With exactly one entry the picker
    /// would only ever offer "No discount", so it's hidden as pointless
    /// chrome.
    /// </summary>
    public bool HasDiscountChoice => DiscountChoices.Count > 1;

    /// <summary>
    /// Whether the line discount is the keypad-entered CUSTOM value rather than
    /// a configured preset. Starts false whenever presets are on offer,
    /// so the cashier lands on the preset picker; the ✎ toggle flips it to the
    /// keypad and "Presets" flips it back. With no presets on offer it starts
    /// true and the keypad is the only way to discount a line. Going back to
    /// presets resets the keyed value; either flip recomputes.
    /// </summary>
    public bool IsCustomDiscount
    {
        get => _isCustomDiscount;
        private set
        {
            if (!SetProperty(ref _isCustomDiscount, value)) return;
            OnPropertyChanged(nameof(ShowDiscountPicker));
            OnPropertyChanged(nameof(ShowCustomDiscount));
            RaiseTotalDependents();
        }
    }

    /// <summary>The preset combo: shown while presets are selectable and custom isn't.</summary>
    public bool ShowDiscountPicker => HasDiscountChoice && !IsCustomDiscount;

    /// <summary>The keypad + ▲▼ row: shown while the custom discount is in force.</summary>
    public bool ShowCustomDiscount => IsCustomDiscount;

    /// <summary>"Presets" chip visibility — only when there are presets to go back to.</summary>
    public bool CanReturnToPresets => HasDiscountChoice;

    public void EnterCustomDiscount()
    {
        // Reset the preset to "No discount". The result sends no preset while custom is on, and
        // the picker should not come back showing a stale choice.
        if (SelectedDiscount != DiscountChoices[0]) SelectedDiscount = DiscountChoices[0];
        SetDiscountKind(LineDiscountKind.Percent);
        IsCustomDiscount = true;
    }

    public void ReturnToPresets()
    {
        // The keyed value is zeroed so a later switch back to custom starts from nothing instead
        // of a hidden old number.
        DiscountValueText = "0";
        IsCustomDiscount = false;
    }

    public bool IsFixedDiscount
    {
        get => _discountKind == LineDiscountKind.Fixed;
        // False is ignored, because radio buttons send false to the one being unchecked. Only the
        // newly checked kind takes effect.
        set { if (value) SetDiscountKind(LineDiscountKind.Fixed); }
    }

    public bool IsPercentDiscount
    {
        get => _discountKind == LineDiscountKind.Percent;
        set { if (value) SetDiscountKind(LineDiscountKind.Percent); }
    }

    private void SetDiscountKind(LineDiscountKind kind)
    {
        if (_discountKind == kind) return;
        _discountKind = kind;
        OnPropertyChanged(nameof(IsFixedDiscount));
        OnPropertyChanged(nameof(IsPercentDiscount));
        RaiseTotalDependents();
    }

    /// <summary>
    /// The number the custom discount kind is read with — a percentage or a
    /// fixed per-line amount, interpreted by <see cref="_discountKind"/>.
    /// Typed via the custom keypad rather than picked from a preset;
    /// empty or "0" means no discount.
    /// </summary>
    public string DiscountValueText
    {
        get => _discountValueText;
        set { if (SetProperty(ref _discountValueText, value)) RaiseTotalDependents(); }
    }

    /// <summary>The keyed discount value, or 0 when blank/unparseable/not-positive.</summary>
    private decimal ParsedDiscountValue =>
        decimal.TryParse(DiscountValueText, System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture, out var v) && v > 0 ? v : 0m;

    public bool HasBatches => Batches.Count > 0;

    /// <summary>
    /// True when the seller can choose among more than one price tier, or key
    /// a custom price. When false the dialog collapses to just the
    /// quantity and Add.
    /// </summary>
    public bool HasTierChoice => Tiers.Count > 1 || _allowCustomPrice;

    /// <summary>
    /// True when the product can be sold in more than one unit — base plus a
    /// pack. Hides the selector otherwise: a product with no pack has
    /// only one option, so there's nothing to choose between.
    /// </summary>
    public bool HasUnitChoice => UnitChoices.Count > 1;

    public RelayCommand AddCommand { get; }

    public RelayCommand CancelCommand { get; }

    /// <summary>
    /// Selling one PACK reserves <see cref="ProductRow.PackSize"/> base units
    /// at once — one pack of bottled water is 12 bottles out of stock.
    /// The unit moves only the amounts that MEAN one unit of that unit:
    /// <see cref="_priceEntryText"/> is the price OF one (per bottle → per
    /// pack) and <see cref="_quantityText"/> is a COUNT of them (3 bottles →
    /// 3 packs). Stock is left in base units by design: the dialog's available
    /// figure is base units and every cart check compares base units, so a
    /// pack line is sent as a `sell_uom: pack` line and `PackCeiling` keeps
    /// the caps lining up.
    /// </summary>
    public UnitChoice SelectedUnit
    {
        get => _selectedUnit;
        set
        {
            // The previous unit is captured before SetProperty overwrites it, because
            // RescalePrices needs the old multiplier to convert a custom price.
            var previous = _selectedUnit;
            if (value is not null && SetProperty(ref _selectedUnit, value))
            {
                // Move the price to the new unit; quantity is the separate
                // COUNT of whole units, never rescaled.
                RescalePrices(previous);
                OnPropertyChanged(nameof(UnitLabel));
                RaiseQuantityDependents();
            }
        }
    }

    /// <summary>
    /// Base units one of the selected unit is worth — the pack size for a
    /// pack, 1 for the base unit.
    /// </summary>
    public decimal Multiplier =>
        _selectedUnit.SellUom == "pack" ? _row.PackSize : 1m;

    /// <summary>
    /// Switching unit moves the price by the unit factor. The tier
    /// list is re-derived from the BASE tiers
    /// (<see cref="PackPricing.RescaleAll"/>) rather than converted from
    /// whatever the previous unit's list held, so going back and forth
    /// doesn't drift on rounding. The previously chosen tier stays chosen by
    /// position; a custom price is converted with
    /// <see cref="PackPricing.Convert"/>. Quantity is a count and doesn't
    /// move.
    /// </summary>
    private void RescalePrices(UnitChoice previous)
    {
        var previousMultiplier = previous.SellUom == "pack" ? _row.PackSize : 1m;
        // Price is resolved here while Tiers still holds the old unit's list, so the chosen tier's
        // position is found before the list is rebuilt below.
        var price = Price;
        var selectedIndex = price.Tier is { } selected ? Tiers.IndexOf(selected) : -1;
        var custom = price.CustomPrice;

        Tiers.Clear();
        // The tiers are rebuilt from the untouched base tiers each time. Going base to pack to
        // base therefore returns the exact original prices.
        foreach (var t in PackPricing.RescaleAll(_baseTiers, Multiplier)) Tiers.Add(t);

        PriceEntryText = custom is { } c
            ? PackPricing
                .Convert(c, previousMultiplier, Multiplier)
                .ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
            : selectedIndex >= 0 && selectedIndex < Tiers.Count
                ? Tiers[selectedIndex].Display
                : Tiers.FirstOrDefault()?.Display ?? "";
        // HasTierChoice reads Tiers.Count, which was just rebuilt.
        OnPropertyChanged(nameof(HasTierChoice));
    }

    /// <summary>The quantity as the seller typed it (exposed as text for precision).</summary>
    public string QuantityText
    {
        get => _quantityText;
        set { if (SetProperty(ref _quantityText, value)) RaiseQuantityDependents(); }
    }

    private decimal? ParsedQuantity =>
        decimal.TryParse(QuantityText, System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : null;

    /// <summary>
    /// Max sellable count in the CURRENT unit, or null when unclamped. A pack
    /// costs the whole container even when a lot has only 3 bottles left.
    /// </summary>
    public decimal? MaxQty
    {
        get
        {
            // With oversell allowed there is no ceiling at all, so QuantityError and CanAdd skip
            // the stock check.
            if (_allowOversell) return null;

            var batch = SelectedBatch;
            // The ceiling comes from the selected lot's remaining quantity when a lot is chosen.
            // Otherwise it comes from the row's own maximum. Both are in base units.
            var baseMax = batch is null ? _row.MaxQty : batch.RemainingQuantity;
            return _selectedUnit.SellUom != "pack"
                ? baseMax
                : CartMath.PackCeiling(baseMax, _row.PackSize);
        }
    }

    public bool CanAdd =>
        Price.IsValid &&
        ParsedQuantity is { } q && q > 0 && (MaxQty is not { } m || q <= m) &&
        !IsResolvingBatch && BatchError is null && !HasCustomDiscountError;

    /// <summary>
    /// Cap on a cashier-typed PERCENTAGE discount: one sale cannot discount
    /// a line by more than half. A preset discount is set up by a
    /// party with authority and is exempt, but a typed number is a one-off
    /// written on the spot, so it gets a ceiling.
    ///
    /// A KEYED fixed amount is bounded by GROSS, not the net: a fixed
    /// discount could otherwise exceed the price and the order-level
    /// subtraction — clamped only at zero — would silently absorb it, so a
    /// line charged ₱5 carrying a ₱200 keyed discount would complete and
    /// record (the same unearned-cash shape as an exhausted voucher).
    /// Capping at half the gross the cashier can SEE in the
    /// dialog keeps the entry explainable as "half of the ₱X shown".
    /// </summary>
    public string? CustomDiscountError
    {
        get
        {
            if (!IsCustomDiscount || ParsedDiscountValue <= 0m)
            {
                return null;
            }

            // Percent is checked on the typed number itself, not the money amount, so 60 fails
            // whatever the gross.
            if (_discountKind == LineDiscountKind.Percent)
            {
                return ParsedDiscountValue > MaxCustomDiscountPercent
                    ? "Line discount can't be more than 50%."
                    : null;
            }

            // When gross is zero or negative there is nothing to take half of, so no cap applies.
            // For example, a gross of 200.00 with a keyed fixed 150 exceeds 100.00 and shows
            // "(₱100.00)".
            if (Gross > 0m &&
                DiscountAmount > Gross * MaxCustomDiscountPercent / 100m)
            {
                var cap = (Gross * MaxCustomDiscountPercent / 100m)
                    .ToString("N2", System.Globalization.CultureInfo.InvariantCulture);

                return $"Line discount can't be more than 50% of the line (₱{cap}).";
            }

            return null;
        }
    }

    /// <summary>
    /// Cap on a cashier-typed percentage line discount — see
    /// <see cref="CustomDiscountError"/>.
    /// </summary>
    private const decimal MaxCustomDiscountPercent = 50m;

    public bool HasCustomDiscountError => CustomDiscountError is not null;

    public string? QuantityError
    {
        get
        {
            if (ParsedQuantity is not { } q) return "Enter a number";
            if (q <= 0) return "Quantity must be more than zero";
            if (MaxQty is { } max && q > max)
                return $"Only {max.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)} in stock";
            return null;
        }
    }

    public bool HasQuantityError => QuantityError is not null;

    /// <summary>
    /// Plain-language note when the selected batch (or the product, without
    /// one) has no units on it. Offline-safe — reads only the row's own stock
    /// figures.
    /// </summary>
    public string? StockNotice
    {
        get
        {
            // The notice falls back to AvailableStock, not MaxQty, so it reflects on-hand stock
            // even when oversell removes the ceiling.
            var remaining = SelectedBatch?.RemainingQuantity ?? _row.AvailableStock;
            if (remaining > 0) return null;

            var shown = remaining.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
            // Stock is reported negative versus exactly zero, with different wording for each.
            return remaining < 0
                ? $"Oversold — {shown} on hand. Selling drives stock further negative."
                : "Out of stock — selling this drives stock negative.";
        }
    }

    public bool HasStockNotice => StockNotice is not null;

    /// <summary>
    /// The unit price as the seller sees it — a level's name or a custom
    /// amount. Empty/invalid while it can't be resolved.
    /// </summary>
    public string PriceEntryText
    {
        get => _priceEntryText;
        set
        {
            if (!SetProperty(ref _priceEntryText, value)) return;
            // The selection summary (price, override tag, validity) and every
            // total recompute off the flat PriceEntry.
            OnPropertyChanged(nameof(UnitPrice));
            OnPropertyChanged(nameof(IsCustomPrice));
            OnPropertyChanged(nameof(CanAdd));
            OnPropertyChanged(nameof(PriceError));
            OnPropertyChanged(nameof(HasPriceError));
            RaiseTotalDependents();
        }
    }

    /// <summary>
    /// This is resolved afresh on every read from the current text and tier list. Nothing is
    /// cached, so property notifications alone keep bindings current.
    /// </summary>
    private PriceEntry Price => PriceEntryResolver.Resolve(PriceEntryText, Tiers, _allowCustomPrice);

    /// <summary>
    /// Whether the field accepts a custom price — the policy check the view
    /// gates on, so a branch without the override never sees a typed value applied.
    /// </summary>
    public bool CanEnterCustomPrice => _allowCustomPrice;

    /// <summary>
    /// Explains why a permitted price entry is read-only — the permission is
    /// on, but applying a custom price needs the server. False when
    /// entry is allowed, or when the branch never permitted it.
    /// </summary>
    public bool ShowCustomPriceOfflineHint => _customPriceNeedsConnection;

    /// <summary>
    /// True when the policy disallows entering a price. Editing it is off
    /// unless the policy explicitly allows it.
    /// </summary>
    public bool IsPriceReadOnly => !_allowCustomPrice;

    /// <summary>True when the keyed amount matches no unit tier, so the line carries an override.</summary>
    public bool IsCustomPrice => Price.IsCustom;

    /// <summary>Why the entered price can't be used, or null when it's fine.</summary>
    public string? PriceError => Price.Error;

    public bool HasPriceError => PriceError is not null;

    // ── Lot selection: per-branch pick or new-lot entry ───────

    /// <summary>The selected lot, or null when none is picked.</summary>
    public PosBatch? SelectedBatch
    {
        get => _selectedBatch;
        set
        {
            if (!SetProperty(ref _selectedBatch, value)) return;
            SyncBatchFieldsFromSelection();
            RaiseQuantityDependents();
            OnPropertyChanged(nameof(SelectedBatchRemainingText));
            OnPropertyChanged(nameof(IsSelectedBatchNegative));
        }
    }

    public string SelectedBatchRemainingText =>
        SelectedBatch is null ? "" :
        $"{SelectedBatch.RemainingQuantity.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)} left";

    public bool IsSelectedBatchNegative => (SelectedBatch?.RemainingQuantity ?? 0m) < 0m;

    /// <summary>
    /// Copies the selected lot into the editable fields — the fields follow
    /// the selector. Switching lot replaces whatever was keyed; no lot blanks
    /// the fields for a fresh entry. Any server error or notice about a
    /// previously keyed lot is cleared.
    /// </summary>
    private void SyncBatchFieldsFromSelection()
    {
        // Date drops any time part, so a comparison with the keyed expiry in IsBatchOverridden is
        // by day.
        _lotNumberText = _selectedBatch?.LotNumber ?? "";
        _expiryDate = _selectedBatch?.ExpiryDate?.Date;

        ClearBatchMessages();
        OnPropertyChanged(nameof(LotNumberText));
        OnPropertyChanged(nameof(ExpiryDate));
        RaiseBatchDependents();
    }

    public string LotNumberText
    {
        get => _lotNumberText;
        set
        {
            if (!SetProperty(ref _lotNumberText, value)) return;
            // Any edit discards the last server verdict. The error or notice referred to the text
            // that was sent, not the text now in the field.
            ClearBatchMessages();
            RaiseBatchDependents();
        }
    }

    public DateTime? ExpiryDate
    {
        get => _expiryDate;
        set
        {
            if (!SetProperty(ref _expiryDate, value)) return;
            ClearBatchMessages();
            RaiseBatchDependents();
        }
    }

    /// <summary>False when this product isn't lot-tracked at all, or the branch hasn't opted in.</summary>
    public bool CanOverrideBatch => _allowBatchOverride;

    /// <summary>True when a lot override is permitted but needs the server, which is out of reach offline.</summary>
    public bool ShowBatchOfflineHint => _batchOverrideNeedsConnection;

    /// <summary>
    /// True when the keyed lot differs from the loaded selection — drives the
    /// `OVERRIDDEN` tag the same way [<see cref="IsCustomPrice"/>] drives
    /// its own.
    /// </summary>
    public bool IsBatchOverridden =>
        _allowBatchOverride && BatchOverrideRules.IsChanged(SelectedBatch, LotNumberText, ExpiryDate);

    /// <summary>True while the typed batch is being checked or recorded against the server.</summary>
    public bool IsResolvingBatch
    {
        get => _isResolvingBatch;
        private set
        {
            if (!SetProperty(ref _isResolvingBatch, value)) return;
            OnPropertyChanged(nameof(CanEditBatchFields));
            OnPropertyChanged(nameof(CanAdd));
        }
    }

    /// <summary>
    /// The lot fields lock during the lookup, while `CanAdd` goes false.
    /// </summary>
    public bool CanEditBatchFields => !IsResolvingBatch;

    /// <summary>
    /// First match wins: the server's message for the keyed lot, then — when
    /// overriding is allowed — the client-side check of the keyed lot. Keeps
    /// the dialog open so the operator can fix it.
    /// </summary>
    public string? BatchError
    {
        get
        {
            // A server error outranks local validation, and it is shown even when override is not
            // allowed.
            if (_serverBatchError is not null) return _serverBatchError;
            // Without override permission the fields are not checked locally.
            if (!_allowBatchOverride) return null;

            return BatchOverrideRules.Validate(LotNumberText, ExpiryDate);
        }
    }

    public bool HasBatchError => BatchError is not null;

    /// <summary>
    /// Non-fatal information shown after a successful keyed-lot resolution — distinct from
    /// [<see cref="BatchError"/>]'s validation red. It only tells the cashier *what
    /// happened* — "new lot created" versus "using an existing one".
    /// </summary>
    public string? BatchNotice => _batchNotice;

    public bool HasBatchNotice => _batchNotice is not null;

    private void ClearBatchMessages()
    {
        _serverBatchError = null;
        _batchNotice = null;
    }

    private void RaiseBatchDependents()
    {
        OnPropertyChanged(nameof(IsBatchOverridden));
        OnPropertyChanged(nameof(BatchError));
        OnPropertyChanged(nameof(HasBatchError));
        OnPropertyChanged(nameof(BatchNotice));
        OnPropertyChanged(nameof(HasBatchNotice));
        OnPropertyChanged(nameof(CanAdd));
    }

    /// <summary>
    /// The chosen line preset, or the null-Type "no discount" entry (default).
    /// </summary>
    public DiscountChoice? SelectedDiscount
    {
        get => _selectedDiscount;
        set { if (SetProperty(ref _selectedDiscount, value)) RaiseTotalDependents(); }
    }

    /// <summary>
    /// The unit price — a custom keyed amount, the chosen tier's price, or
    /// else the row's base price × the selected unit's multiplier.
    /// </summary>
    public decimal UnitPrice
    {
        get
        {
            var price = Price;
            // The fallback is only reached when neither a custom price nor a tier resolves. It
            // scales the flat base price by the unit's multiplier.
            var picked = price?.CustomPrice
                ?? price?.Tier?.Price
                ?? _row.Price * Multiplier;
            return picked;
        }
    }

    /// <summary>Quantity × unit price, before any line discount.</summary>
    public decimal Gross => (ParsedQuantity ?? 0m) * UnitPrice;

    /// <summary>
    /// The line discount in money — the positive amount to subtract. A keyed
    /// custom value (a percentage of the gross, or a fixed amount capped at
    /// the gross) or the preset's <see cref="DiscountChoice.Amount"/>.
    /// </summary>
    public decimal DiscountAmount
    {
        get
        {
            if (IsCustomDiscount)
            {
                if (_discountKind == LineDiscountKind.Percent)
                    return Math.Round(Gross * Math.Min(ParsedDiscountValue, 100m) / 100m, 2, MidpointRounding.AwayFromZero);
                // A fixed amount never exceeds the gross, so the shown line total never goes below
                // zero from a keyed value.
                return Math.Min(Gross, ParsedDiscountValue);
            }

            // Presets take their amount from the preview last computed by Refresh, so the previews
            // must be refreshed whenever gross changes.
            return SelectedDiscount?.Amount ?? 0m;
        }
    }

    /// <summary>Quantity × unit price, shown before the discount line.</summary>
    public string GrossTotalText => Gross.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>True when a discount (preset or custom) is actually being applied.</summary>
    public bool HasLineDiscount => DiscountAmount > 0m;

    /// <summary>
    /// Gross minus the line discount, clamped at zero — the figure the picker
    /// row owns (there is no separate "Line total" row).
    /// </summary>
    public string LineTotalText =>
        Math.Max(0m, Gross - DiscountAmount).ToString("N2", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Recomputes every preset's IN-DIALOG preview against the live gross —
    /// run from <see cref="RaiseTotalDependents"/> whenever the gross may
    /// have changed.
    /// </summary>
    private void RefreshDiscountPreviews()
    {
        foreach (var choice in DiscountChoices)
            choice.Refresh(Gross, _row.IsVatInclusive);
    }

    public string UnitLabel => _selectedUnit.Label;

    /// <summary>The caption next to quantity — drops away when the selector shows the unit.</summary>
    public string UnitSuffix => HasUnitChoice ? "" : _selectedUnit.Label;

    private void RaiseQuantityDependents()
    {
        OnPropertyChanged(nameof(MaxQty));
        OnPropertyChanged(nameof(CanAdd));
        OnPropertyChanged(nameof(QuantityError));
        OnPropertyChanged(nameof(HasQuantityError));
        OnPropertyChanged(nameof(StockNotice));
        OnPropertyChanged(nameof(HasStockNotice));
        RaiseTotalDependents();
    }

    private void RaiseTotalDependents()
    {
        // The preset previews depend on the gross, so they are recomputed
        // here before the totals are raised.
        RefreshDiscountPreviews();
        OnPropertyChanged(nameof(Gross));
        OnPropertyChanged(nameof(GrossTotalText));
        OnPropertyChanged(nameof(DiscountAmount));
        OnPropertyChanged(nameof(HasLineDiscount));
        OnPropertyChanged(nameof(LineTotalText));
        OnPropertyChanged(nameof(CustomDiscountError));
        OnPropertyChanged(nameof(HasCustomDiscountError));
        OnPropertyChanged(nameof(CanAdd));
    }

    private async Task ApplyAsync()
    {
        // Guards a second press while a lookup is already in flight, since the command's
        // CanExecute may not have been requeried yet.
        if (!CanAdd || IsResolvingBatch) return;

        // A keyed lot not in the selection is verified (or recorded) server-side
        // before the line is emitted — never trust a locally-typed value.
        if (IsBatchOverridden && !await ResolveKeyedLotAsync()) return;
        // The await above lets edits and other events run while the lot is resolving, so validity
        // is checked again before the line is emitted. An error stored by the lookup also keeps
        // CanAdd false here.
        if (!CanAdd) return;   // re-check: the await is the re-entrancy window

        Apply();
    }

    /// <summary>
    /// The keyed lot is checked or recorded server-side for the branch
    /// while both buttons are held, then the server's batch is selected.
    /// Returns whether the line may go ahead.
    /// </summary>
    private async Task<bool> ResolveKeyedLotAsync()
    {
        IsResolvingBatch = true;
        ClearBatchMessages();
        RaiseBatchDependents();

        try
        {
            var resolved = await _api.ResolveProductBatchAsync(
                _row.ProductId,
                _row.VariantId,
                BatchOverrideRules.Normalize(LotNumberText),
                ExpiryDate);

            var batch = resolved.Data;

            // Merge it into the visible table — a lot already on the list
            // mustn't appear twice.
            var isNew = Batches.All(b => b.Id != batch.Id);
            // A lot the server reports that is not yet listed goes to index 0, which keeps the
            // freshest-first order of the table.
            if (isNew) Batches.Insert(0, batch);

            // The setter returns early when this batch is already selected, so it does not re-sync
            // in that case. The explicit sync below still copies the server's lot number and
            // expiry into the fields and clears messages. Afterwards IsBatchOverridden is false,
            // because the fields now match the selection.
            SelectedBatch = Batches.First(b => b.Id == batch.Id);
            SyncBatchFieldsFromSelection();

            OnPropertyChanged(nameof(HasBatches));

            // A new lot with nothing on it can't be sold if oversell is off —
            // withholding Apply alone would end in a vague per-item rejection.
            if (!_allowOversell && batch.RemainingQuantity <= 0)
            {
                _serverBatchError =
                    $"Lot {batch.LotNumber} is recorded, but it has no stock and this branch cannot sell below stock. Receive it before selling it.";
                return false;
            }

            // This fires when the server created the lot, and also when an existing lot was merely
            // missing from this dialog's list. Either way the product's cached batch list is out
            // of date.
            if (resolved.Created || isNew) BatchCreated?.Invoke(_row.ProductId);

            _batchNotice = resolved.Created
                ? $"New lot {batch.LotNumber} created — pick it from the list next time."
                : $"Using lot {batch.LotNumber}, already on file.";

            return true;
        }
        catch (SeldarixApiException ex)
        {
            // A validation error keyed on "lot_number" is preferred because it speaks to the field
            // the cashier typed. Any other API failure shows the exception message.
            _serverBatchError = ex.ValidationErrors?.TryGetValue("lot_number", out var errors) == true
                                && errors.Length > 0
                ? errors[0]
                : ex.Message;
            return false;
        }
        catch (Exception)
        {
            // Anything else must not propagate out of the fire-and-forget
            // `_ = ApplyAsync()` as an unobserved task. Holding the line:
            // the operator stays in the dialog.
            _serverBatchError =
                "Couldn't reach the server to record this lot. Check the connection and try again.";
            return false;
        }
        finally
        {
            // This runs on success, on both failures and on the early stock refusal, so the lot
            // fields and Add never stay locked.
            IsResolvingBatch = false;
            RaiseBatchDependents();
        }
    }

    private void Apply()
    {
        if (!CanAdd) return;

        // Quantity is capped again against the ceiling. CanAdd already requires it to be within
        // the ceiling, so under normal flow this leaves it unchanged.
        var qty = CartMath.CapQty(ParsedQuantity!.Value, MaxQty);
        var price = Price;

        // Keyed custom discounts travel as their own wire fields.
        decimal? discountPercent =
            IsCustomDiscount && _discountKind == LineDiscountKind.Percent && ParsedDiscountValue > 0m
                ? Math.Min(ParsedDiscountValue, 100m)
                : null;
        decimal? discountFixed =
            IsCustomDiscount && _discountKind == LineDiscountKind.Fixed && ParsedDiscountValue > 0m
                ? ParsedDiscountValue
                : null;

        Applied?.Invoke(new AdvancedAddResult(
            _row,
            qty,
            price.Tier,
            SelectedBatch,
            IsCustomDiscount ? null : SelectedDiscount?.Type,
            price.CustomPrice,
            _selectedUnit.SellUom,
            Multiplier,
            discountPercent,
            discountFixed));
    }

    public sealed record UnitChoice(string SellUom, string Label);

    public enum LineDiscountKind { Fixed, Percent }

    /// <summary>One choice on the preset line-discount picker — carries its
    /// IN-DIALOG preview against the line's live gross.
    /// null <see cref="Type"/> is the "No discount" entry.</summary>
    public class DiscountChoice : ViewModelBase
    {
        private readonly string _label;

        private string _display;

        /// <summary>Label + value without the live amount (<see cref="Display"/>'s base).</summary>
        private string _caption;

        /// <summary>The dialog's live preview text.</summary>
        private string _previewText = "";

        public DiscountChoice(PosDiscountType? type)
        {
            Type = type;
            _label = type is null ? "No discount" : type.ShortLabel();
            _display = _label;
            _caption = _label;
        }

        public PosDiscountType? Type { get; }

        /// <summary>This preset's line amount for the in-flight gross.</summary>
        public decimal Amount { get; private set; }

        public string Display
        {
            get => _display;
            private set => SetProperty(ref _display, value);
        }

        /// <summary>The choice's identity without its number — the closed
        /// combo paints the amount in its own row. Equals
        /// the plain label for "No discount".</summary>
        public string Caption
        {
            get => _caption;
            private set => SetProperty(ref _caption, value);
        }

        /// <summary>The live money figure alone ("−₱20.00") for the separate
        /// total row, so the vertical position of the amount anchors there
        /// instead of jittering with the combo text's width.
        /// Empty for "No discount" (that row stays hidden).</summary>
        public string PreviewText
        {
            get => _previewText;
            private set => SetProperty(ref _previewText, value);
        }

        public void Refresh(decimal gross, bool isVatInclusive)
        {
            // "No discount" keeps an Amount of 0 and an empty preview, so it never shows a money
            // figure.
            if (Type is null) return;  // "No discount" stays bare

            Amount = DiscountMath.ComputePreview(Type.ToDiscountInfo(), gross, isVatInclusive);

            // The API stores percentages as whole values (20 = 20%) — shown
            // as-is, never ×100.
            var rate = string.Equals(Type.Type, "percentage", StringComparison.OrdinalIgnoreCase)
                ? $" — {Type.Value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)}%"
                : "";

            Caption = $"{_label}{rate}";
            // No × suffix in the combo face: the quantity spinbox beside it
            // already carries the number being multiplied.
            PreviewText = $"−₱{Amount.ToString("N2", System.Globalization.CultureInfo.InvariantCulture)}";
            // Display joins caption and preview. For example, "Senior — 20% (−₱20.00)" for a
            // 100.00 gross, if the preview computes 20.00.
            Display = $"{Caption} ({PreviewText})";
        }
    }
}
