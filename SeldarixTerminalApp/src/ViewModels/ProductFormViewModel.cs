/*
 * Backs a create-or-edit product form: it loads reference data and any existing product, keeps the
 * typed fields as strings, and derives every label, hint, tier row and issue from them on demand.
 * Each edit goes through a property setter that stores the value and then calls RefreshAll.
 * RefreshAll recomputes the tier rows and raises change notifications for every name in Derived.
 * Cost, markup and selling price are kept in step by the On*Edited handlers, which use the
 * _syncing flag and the _auto snapshot of tier prices. SaveAsync checks IsValid again, builds one
 * request from the current fields, and then either hands the new id to Applied or clears the form
 * for the next entry.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.ViewModels;

public partial class ProductFormViewModel : ViewModelBase
{
    /// <summary>
    /// API client used for loading reference data, the duplicate-name lookup and the final create
    /// or update call.
    /// </summary>
    private readonly SeldarixApiClient _api;
    /// <summary>
    /// When false, InitializeAsync never asks for price levels, so PriceLevels stays empty and the
    /// tier grid is hidden.
    /// </summary>
    private readonly bool _hasPriceLevels;
    public ProductFormViewModel(SeldarixApiClient api, string productId, bool hasPriceLevels)
    {
        _api = api; _hasPriceLevels = hasPriceLevels;
        // An empty or null product id means a new product; any other id switches every caption and
        // the save call to edit mode.
        Id = productId; IsEdit = !string.IsNullOrEmpty(productId);

        // Both save commands are disabled while loading or saving. SaveAsync repeats the same
        // check, because a command can still be invoked while its state is changing.
        SaveCommand = new RelayCommand(async _ => await SaveAsync(false), _ => !IsSaving && !IsLoading);
        SaveAndAddCommand = new RelayCommand(async _ => await SaveAsync(true), _ => !IsSaving && !IsLoading);
        CancelCommand = new RelayCommand(_ => Cancelled?.Invoke());

        // Each choice captures its own loop variable, so every row's command selects its own
        // value.
        foreach (var choice in TypeChoices)
        {
            choice.SelectCommand = new RelayCommand(_ => SelectType(choice.Value));
        }

        foreach (var choice in TaxChoices)
        {
            choice.SelectCommand = new RelayCommand(_ => TaxClass = choice.Value);
        }

        ToggleExtrasCommand = new RelayCommand(_ => ShowExtras = !ShowExtras);
        TogglePriceExtrasCommand = new RelayCommand(_ => ShowPriceExtras = !ShowPriceExtras);

        // Coming-soon types start locked. RefreshChoices then unlocks whichever one is currently
        // selected.
        foreach (var t in TypeChoices) t.IsLocked = t.ComingSoon;
        RefreshChoices();
    }

    public string Id { get; }
    public bool IsEdit { get; }
    public bool IsNew => !IsEdit;
    public string Title => IsEdit ? "Edit Product" : "New Product";
    public string PrimaryActionText => IsEdit ? "Save Changes" : "Create Product";
    public string BusyActionText => IsEdit ? "Saving…" : "Creating…";
    public string SecondaryActionText => IsEdit ? "" : "Save & add another";

    public RelayCommand SaveCommand { get; }
    public RelayCommand SaveAndAddCommand { get; }
    public RelayCommand CancelCommand { get; }
    public RelayCommand ToggleExtrasCommand { get; }
    public RelayCommand TogglePriceExtrasCommand { get; }

    /// <summary>
    /// Every computed property the view binds to and that can change after an edit must be listed
    /// here. RefreshAll raises these names and nothing else, so a new derived property left off
    /// this list would not refresh on screen.
    /// </summary>
    private static readonly string[] Derived = [nameof(TypeLabel), nameof(IsStocked), nameof(ShowNotStockedNote), nameof(NotStockedText), nameof(UnitWord), nameof(ImagePreviewUri), nameof(HasImagePreview), nameof(IsDuplicate), nameof(DuplicateText), nameof(OnlyBaseText), nameof(ActivePackUnit), nameof(HasPackUnit), nameof(ShowPackRow), nameof(ShowTrackBatches), nameof(UnitsPlural), nameof(PackSentence), nameof(PackSentenceBad), nameof(MarkupHelp), nameof(CostLabel), nameof(SellLabel), nameof(CostHint), nameof(SellHintText), nameof(SellHintTone), nameof(SellBelowCost), nameof(PackStripTitle), nameof(PackStripCost), nameof(PackStripSell), nameof(PackStripNote), nameof(TierUnitHeader), nameof(TierPackHeader), nameof(AboveMrp), nameof(MrpHint), nameof(NameError), nameof(HasNameError), nameof(CostPriceError), nameof(HasCostPriceError), nameof(HasCostHint), nameof(SellingPriceError), nameof(HasSellingPriceError), nameof(HasSellHint), nameof(MrpError), nameof(HasMrpError), nameof(PackSizeError), nameof(HasPackSizeError), nameof(PackUnitError), nameof(HasPackUnitError), nameof(ImageUrlError), nameof(HasImageUrlError), nameof(Issues), nameof(HasIssues), nameof(ShowFooterHint), nameof(PreviewName), nameof(HasPreviewName), nameof(PreviewInitials), nameof(PreviewSku), nameof(PreviewChips), nameof(PreviewPrices), nameof(Checklist), nameof(ChecklistSummary), nameof(ChecklistReady), nameof(ChecklistPct), nameof(AvailabilityHint)];

    /// <summary>
    /// Only refreshed when the list is rebuilt in InitializeAsync, not through RefreshAll.
    /// </summary>
    public bool ShowPriceLevels => PriceLevels.Count > 0;

    // --- reference data + load ---------------------------------------

    public event Action FocusNameRequested;
    /// <summary>
    /// Receives the saved product's id after a plain save. Save &amp; add another does not raise
    /// it.
    /// </summary>
    public Action<string> Applied;
    public Action Cancelled;

    public ObservableCollection<CategoryRef> Categories { get; } = new();
    public ObservableCollection<UnitOption> BaseUnitOptions { get; } = new();
    public ObservableCollection<UnitOption> PackUnitOptions { get; } = new();
    public ObservableCollection<PriceLevelInputRow> PriceLevels { get; } = new();

    // Values are the strings the API stores.
    public IReadOnlyList<ChoiceRow> TypeChoices { get; } = new[]
    {
        new ChoiceRow("physical", "Physical item", "Something you keep on the shelf and count.", "tablets, syringes, gauze"),
        new ChoiceRow("service", "Service", "Work you charge for. Never stocked.", "consultation, injection fee", comingSoon: true),
        new ChoiceRow("digital", "Digital", "Delivered electronically. Never stocked.", "e-voucher, subscription", comingSoon: true),
        new ChoiceRow("bundle", "Bundle", "A set of items sold together at one price.", "first-aid kit, promo pack", comingSoon: true),
    };

    /// <summary>
    /// The first value of each choice row is what gets sent as TaxClass. The title is also shown as
    /// a preview chip.
    /// </summary>
    public IReadOnlyList<ChoiceRow> TaxChoices { get; } = new[]
    {
        new ChoiceRow("vatable", "VAT inclusive", "12% is already inside the selling price", null),
        new ChoiceRow("vat_exempt", "VAT-exempt", "e.g. medicines for listed illnesses", null),
        new ChoiceRow("zero_rated", "Zero-rated", "Export or PEZA sales at 0%", null),
    };

    public async Task InitializeAsync()
    {
        IsLoading = true;
        try
        {
            // The categories, units and price-level requests are started together. Only the
            // product fetch is awaited before the others finish.
            var categoriesTask = _api.GetCategoriesAsync(200);
            var unitsTask = _api.GetUnitsAsync();
            var levelsTask = _hasPriceLevels ? _api.GetPriceLevelsAsync() : Task.FromResult(new List<PriceLevelRef>());
            // Awaiting this first can let a failed reference call surface later; any exception
            // lands in the single catch below.
            Product existing = IsEdit ? await _api.GetProductAsync(Id) : null;

            var categories = await categoriesTask;
            var units = await unitsTask;
            var tiers = await levelsTask;

            Categories.Clear();
            Categories.Add(new CategoryRef { Id = "", Name = "No category" });
            foreach (var c in categories) Categories.Add(c);

            // Unit lists are built before the product is applied, so a saved base or pack unit
            // missing from the org list is added and can still be selected.
            BuildUnitOptions(units, existing?.BaseUnit, existing?.PurchasePackUnit);

            PriceLevels.Clear();
            foreach (var t in tiers)
            {
                var row = new PriceLevelInputRow(t.Id, t.Name ?? "—", t.Code, t.IsDefault, t.MarkupPercent);
                row.Edited = OnTierEdited;
                row.ResetRequested = ResetTier;
                PriceLevels.Add(row);
            }
            // The default tier's own markup becomes the starting markup when it is zero or more.
            // Example: a default tier at 30 gives 30. With no default tier, or a negative value
            // meaning no markup, it falls back to 20.
            _defaultMarkup = PriceLevels.FirstOrDefault(r => r.IsDefault)?.MarkupPercent is >= 0 and var m ? m : DefaultMarkupPct;
            OnPropertyChanged(nameof(ShowPriceLevels));

            if (existing is not null)
            {
                Populate(existing);
            }
            else
            {
                _selectedCategoryId = "";
                // A new product starts on "pcs" when that unit exists, otherwise on the first
                // option. The backing fields are written directly so no setter side effects fire
                // during load.
                _baseUnit = BaseUnitOptions.Any(o => o.Value == "pcs") ? "pcs" : BaseUnitOptions.FirstOrDefault()?.Value ?? "pcs";
                _purchasePackUnit = "";
            }
            // The auto tier snapshot has to reflect the loaded cost and markup. Otherwise the
            // first cost edit would treat loaded tier prices as manual overrides.
            RecomputeAuto();
            RefreshAll();
            // An empty property name tells bindings that every property may have changed, covering
            // the non-derived fields written directly above.
            OnPropertyChanged(string.Empty);
            // Reset last, so any base-unit writes during loading don't count as a user choice and
            // the base unit keeps following the pack unit.
            _baseUnitTouched = false;
        }
        catch (Exception)
        {
            ErrorMessage = "Couldn't load the product form. Check the connection and try again.";
        }
        finally
        {
            IsLoading = false;
            // CanSave is raised here as well, because IsLoading may already have been false when
            // loading failed early.
            OnPropertyChanged(nameof(CanSave));
        }
    }

    /// <summary>
    /// Inactive units and units with blank names are skipped. Each remaining unit is offered both
    /// as a base unit and as a pack unit, with its default content unit.
    /// </summary>
    private void BuildUnitOptions(List<UnitRef> units, string savedBase, string savedPack)
    {
        BaseUnitOptions.Clear();
        PackUnitOptions.Clear();
        foreach (var u in units.Where(u => u.IsActive))
        {
            var name = u.Name ?? "";
            if (string.IsNullOrWhiteSpace(name)) continue;
            BaseUnitOptions.Add(new UnitOption(name, name, u.DefaultContentUnit));
            PackUnitOptions.Add(new UnitOption(name, name, u.DefaultContentUnit));
        }
        // Make sure a saved value that isn't in the org's unit list still shows.
        EnsureUnitPresent(BaseUnitOptions, "pcs");
        // Extra entries added here carry no default content unit, so choosing one as a pack unit
        // never moves the base unit.
        EnsureUnitPresent(BaseUnitOptions, savedBase);
        EnsureUnitPresent(PackUnitOptions, savedPack);
    }

    /// <summary>
    /// Adds the value as its own option only when it is non-blank and not already listed, so
    /// nothing is ever duplicated.
    /// </summary>
    private static void EnsureUnitPresent(ObservableCollection<UnitOption> options, string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        if (options.Any(o => o.Value == value)) return;
        options.Add(new UnitOption(value, value));
    }

    // --- product type ------------------------------------------------

    public string Type => _type;

    /// <summary>
    /// Unknown or locked values are ignored, so a coming-soon type can only be selected if it was
    /// already the current type.
    /// </summary>
    private void SelectType(string value)
    {
        var choice = TypeChoices.FirstOrDefault(c => c.Value == value);
        if (choice is null || choice.IsLocked) return;
        _type = choice.Value;
        RefreshChoices();
        RefreshAll();
    }

    private void RefreshChoices()
    {
        foreach (var t in TypeChoices)
        {
            t.IsSelected = t.Value == _type;
            t.IsLocked = t.ComingSoon && t.Value != _type;
        }
        foreach (var t in TaxChoices) t.IsSelected = t.Value == _taxClass;
    }

    /// <summary>
    /// Uses First, so _type must always match one of the TypeChoices values.
    /// </summary>
    public string TypeLabel => TypeChoices.First(c => c.Value == _type).Title;
    /// <summary>
    /// Bundles count as stocked alongside physical goods; services and digital items do not.
    /// </summary>
    public bool IsStocked => _type is "physical" or "bundle";
    public bool ShowNotStockedNote => !IsStocked;
    public string NotStockedText => $"{TypeLabel} products aren’t stocked — no units, stock count or expiry needed. Skipping to pricing.";

    // --- identity ----------------------------------------------------

    private string _type = "physical";
    /// <summary>
    /// Lowercased trimmed name of the product as loaded. Used so that keeping an unchanged name
    /// while editing never triggers the duplicate lookup.
    /// </summary>
    private string _name = "";
    private string _savedNameKey = "";
    private string _sku = "";
    private string _barcode = "";
    private string _description = "";
    private string _imageUrl = "";
    private string _selectedCategoryId = "";
    private bool _showExtras;

    public string Name
    {
        get => _name;
        // ScheduleNameCheck runs synchronously up to its first await. Its clearing of the old
        // duplicate is therefore already in place when RefreshAll runs next.
        set { if (SetProperty(ref _name, value)) { ScheduleNameCheck(); RefreshAll(); } }
    }
    public string Sku { get => _sku; set { if (SetProperty(ref _sku, value)) RefreshAll(); } }
    public string Barcode { get => _barcode; set { if (SetProperty(ref _barcode, value)) RefreshAll(); } }
    public string Description { get => _description; set => SetProperty(ref _description, value); }
    public string ImageUrl { get => _imageUrl; set { if (SetProperty(ref _imageUrl, value)) RefreshAll(); } }
    public string SelectedCategoryId
    {
        get => _selectedCategoryId;
        set { if (SetProperty(ref _selectedCategoryId, value ?? "")) RefreshAll(); }
    }

    public bool ShowExtras
    {
        get => _showExtras;
        set { if (SetProperty(ref _showExtras, value)) OnPropertyChanged(nameof(ExtrasToggleText)); }
    }
    public string ExtrasToggleText => ShowExtras ? "Hide photo & description" : "Add photo & description";

    /// <summary>
    /// Only absolute http or https addresses get a preview. Other absolute URIs still pass
    /// ImageInvalid but show no image.
    /// </summary>
    public Uri ImagePreviewUri =>
        Uri.TryCreate(ImageUrl?.Trim(), UriKind.Absolute, out var u) && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps)
            ? u
            : null;
    public bool HasImagePreview => ImagePreviewUri is not null;

    public bool IsDuplicate => _duplicateName is not null;
    public string DuplicateText => _duplicateName is null ? "" : $"“{_duplicateName}” already exists{(string.IsNullOrWhiteSpace(_duplicateSku) ? "" : " (" + _duplicateSku + ")")} — names must be unique.";

    /// <summary>
    /// Cancellation source of the pending name lookup. Each new keystroke cancels the previous
    /// lookup.
    /// </summary>
    private CancellationTokenSource _nameCts;
    private string _duplicateName;
    private string _duplicateSku;

    /// <summary>
    /// Debounced duplicate check: it waits 300 ms after the last change, then searches by the
    /// trimmed name and keeps only an exact case-insensitive match on a different product.
    /// </summary>
    private async void ScheduleNameCheck()
    {
        _nameCts?.Cancel();
        _duplicateName = _duplicateSku = null;
        var trimmed = Name.Trim();
        // A blank name needs no lookup. In edit mode, a name equal to the saved one (case aside)
        // is the product itself.
        if (trimmed.Length == 0 || (IsEdit && trimmed.ToLowerInvariant() == _savedNameKey)) return;
        var cts = _nameCts = new CancellationTokenSource();
        try
        {
            // A newer keystroke cancels this delay, throwing OperationCanceledException, which is
            // swallowed below.
            await Task.Delay(300, cts.Token);
            // `Search` is a substring match, so this may return near-misses (e.g. "Para 500").
            // Only an exact, case-insensitive match is a real duplicate.
            var result = await _api.ListProductsAsync(search: trimmed, perPage: 5, ct: cts.Token);
            // Guards against a lookup that completed just as a newer edit cancelled it, so stale
            // results never overwrite newer state.
            if (cts.IsCancellationRequested) return;
            // In edit mode, the product's own record is excluded by id, so renaming back to a case
            // variant isn't flagged.
            var hit = result.Data.FirstOrDefault(p => string.Equals(p.Name?.Trim(), trimmed, StringComparison.OrdinalIgnoreCase) && p.Id != Id);
            _duplicateName = hit?.Name;
            _duplicateSku = hit?.Sku;
            RefreshAll();
        }
        catch (OperationCanceledException) { }
        catch (Exception) { /* a failed name check shouldn't block saving */ }
    }

    // --- stocking ----------------------------------------------------

    private string _baseUnit = "pcs";
    /// <summary>
    /// Empty means no pack unit chosen. BuildRequest sends it as an empty string to clear the pack.
    /// </summary>
    private string _purchasePackUnit = "";
    private string _purchasePackSize = "1";
    private bool _isTrackable = true;
    private bool _trackBatches = true;
    private bool _isActive = true;
    /// <summary>
    /// Set only by the BaseUnit setter. PurchasePackUnit writes _baseUnit directly, so following
    /// the pack never counts as a user choice.
    /// </summary>
    private bool _baseUnitTouched;   // followed the pack until the user picked one themselves
    private bool _inPacks;

    public string BaseUnit
    {
        get => _baseUnit;
        // A null from the view, for example a cleared selection, is ignored rather than stored.
        set { if (value is not null && SetProperty(ref _baseUnit, value)) { _baseUnitTouched = true; RefreshAll(); } }
    }

    /// <summary>
    /// Whether the product is bought or sold in packs. Turning packs on blanks a pack size
    /// of 1 or less, so the user types how many the pack really holds.
    /// </summary>
    public bool InPacks
    {
        get => _inPacks;
        set
        {
            if (!SetProperty(ref _inPacks, value)) return;
            OnPropertyChanged(nameof(NotInPacks));
            // Example: switching packs on while the size is "1" or blank clears it, while "12" is
            // kept. The backing field is written directly, so RefreshAll runs only once.
            if (value && ParseNullable(PurchasePackSize) is not > 1) _purchasePackSize = "";
            OnPropertyChanged(nameof(PurchasePackSize));
            RefreshAll();
        }
    }
    /// <summary>
    /// Setting it to false does nothing; packs are only turned on through InPacks.
    /// </summary>
    public bool NotInPacks
    {
        get => !_inPacks;
        set { if (value) InPacks = false; }
    }
    public string OnlyBaseText => "No, only per " + BaseUnit;
    public string PurchasePackUnit
    {
        get => _purchasePackUnit;
        set
        {
            if (!SetProperty(ref _purchasePackUnit, value ?? "")) return;
            // Until the user picks a base unit, follow the pack's usual content unit —
            // but only when that unit is already in the list.
            var content = PackUnitOptions.FirstOrDefault(o => o.Value == value)?.DefaultContentUnit;
            // Example: picking "box" whose content unit is "tablet" moves the base unit to tablet,
            // but only if tablet is already a base option and the user hasn't chosen a base unit.
            if (!_baseUnitTouched && !string.IsNullOrWhiteSpace(content) && BaseUnitOptions.Any(o => o.Value == content))
            {
                _baseUnit = content;
                OnPropertyChanged(nameof(BaseUnit));
            }
            RefreshAll();
        }
    }
    public string PurchasePackSize { get => _purchasePackSize; set { if (SetProperty(ref _purchasePackSize, value)) RefreshAll(); } }
    public bool IsTrackable { get => _isTrackable; set { if (SetProperty(ref _isTrackable, value)) RefreshAll(); } }
    public bool TrackBatches { get => _trackBatches; set { if (SetProperty(ref _trackBatches, value)) RefreshAll(); } }
    public bool IsActive { get => _isActive; set { if (SetProperty(ref _isActive, value)) RefreshAll(); } }

    // Packs are only real for goods that are stocked AND that the user didn't switch off.
    private bool PacksOn => IsStocked && _inPacks;
    /// <summary>
    /// Falls back to 1 for blank, zero, negative or unparsable sizes, so pack totals never become
    /// zero. Example: "" gives 1, and "10" gives 10.
    /// </summary>
    private decimal PackSizeNum => ParseNullable(PurchasePackSize) is > 0 and var n ? n : 1;
    public string ActivePackUnit => PacksOn ? PurchasePackUnit : "";
    public bool HasPackUnit => !string.IsNullOrEmpty(ActivePackUnit);
    public bool ShowPackRow => PacksOn;
    public bool ShowTrackBatches => IsTrackable;
    public string UnitsPlural => Plural(2, BaseUnit);

    /// <summary>
    /// A pack must hold strictly more than one base unit; "1" and "1.0" both fail.
    /// </summary>
    private bool PackSizeOk => ParseNullable(PurchasePackSize) is > 1;
    public bool PackSentenceBad => !string.IsNullOrEmpty(PurchasePackUnit) && !PackSizeOk;
    public string PackSentence
    {
        get
        {
            if (string.IsNullOrEmpty(PurchasePackUnit)) return "Pick the pack you buy or sell it in";
            // Example: pack "box", size "10", base "tablet" gives "Receiving 1 box adds 10 tablets
            // to stock".
            var n = ParseNullable(PurchasePackSize) ?? 0;
            if (!PackSizeOk) return $"Enter how many {Plural(2, BaseUnit)} a {PurchasePackUnit} holds — more than 1";
            return $"Receiving 1 {PurchasePackUnit} adds {n:0.##} {Plural(n, BaseUnit)} to stock";
        }
    }
    /// <summary>
    /// Non-stocked types have no base unit, so the labels say per service or per item instead.
    /// </summary>
    public string UnitWord => IsStocked ? BaseUnit : _type == "service" ? "service" : "item";

    // --- pricing -----------------------------------------------------

    // What a selling price is marked up from when no markup is given.
    private decimal _defaultMarkup = DefaultMarkupPct;
    /// <summary>
    /// Prices are kept as typed text and parsed with the invariant culture whenever a value is
    /// needed.
    /// </summary>
    private string _costPrice = "";
    private string _sellingPrice = "";
    private string _markupInput;           // null → shows the default markup
    private string _mrp = "";
    private string _taxClass = "vatable";

    /// <summary>
    /// The last auto-derived values, one per tier. A tier still at its auto value rides
    /// along when the cost or headline price changes; a manual override is left alone.
    /// Defined is true where the tier carries its own markup.
    /// </summary>
    private Dictionary<string, (decimal? Price, decimal Markup, bool Defined)> _auto = new();
    /// <summary>
    /// The cost-edit handler checks this flag: when set, markup follows the cost; when clear, the
    /// selling price follows the markup.
    /// </summary>
    private bool _sellTouched;             // the user set the headline price themselves
    private bool _syncing;                 // one keystroke mustn't cascade pass-over-pass

    public string CostPrice
    {
        get => _costPrice;
        // An edit made by SetSellSilently skips the handler, so an automatic fill never marks the
        // price as user-set.
        set { if (SetProperty(ref _costPrice, value)) { if (!_syncing) OnCostEdited(); RefreshAll(); } }
    }
    public string SellingPrice
    {
        get => _sellingPrice;
        set { if (SetProperty(ref _sellingPrice, value)) { if (!_syncing) OnSellEdited(); RefreshAll(); } }
    }

    /// <summary>What was typed, or the default markup until something is.</summary>
    public string Markup
    {
        get => _markupInput ?? FormatMarkup(_defaultMarkup);
        set
        {
            // Compared against the displayed value, so retyping the current default (for example
            // "20") does not pin it as an explicit input.
            if (value == Markup) return;
            _markupInput = value;
            OnPropertyChanged(nameof(Markup));
            if (!_syncing) OnMarkupEdited();
            RefreshAll();
        }
    }

    /// <summary>
    /// Once the user has typed a selling price, the markup shown is derived from that price, so the
    /// help text changes.
    /// </summary>
    public string MarkupHelp => _sellTouched ? "From your price" : "Your default is " + FormatMarkup(_defaultMarkup) + "%";
    private decimal MarkupNum => ParseNullable(Markup) ?? 0m;

    public string Mrp { get => _mrp; set { if (SetProperty(ref _mrp, value)) RefreshAll(); } }

    private bool _showPriceExtras;
    public bool ShowPriceExtras
    {
        get => _showPriceExtras;
        set { if (SetProperty(ref _showPriceExtras, value)) OnPropertyChanged(nameof(PriceExtrasToggleText)); }
    }
    public string PriceExtrasToggleText =>
        ShowPriceExtras ? "Hide price ceiling" : "Price ceiling (MRP) — only if it applies";

    /// <summary>
    /// Tax choices are highlighted through RefreshChoices, so it must run on every change of tax
    /// class.
    /// </summary>
    public string TaxClass { get => _taxClass; set { if (SetProperty(ref _taxClass, value)) { RefreshChoices(); RefreshAll(); } } }

    // --- pricing sync ---

    /// <summary>Markup used when the default tier sets none.</summary>
    private static readonly decimal DefaultMarkupPct = 20;
    /// <summary>
    /// Markup points removed per tier after the default when a tier has no markup of its own.
    /// </summary>
    private static readonly decimal DefaultStepDownPct = 5;

    /// <summary>
    /// Example without a typed price: markup 20 and a new cost of 50 fill the selling price with
    /// "60.00". With a typed price of 100 and cost 80, the markup becomes 25 instead.
    /// </summary>
    private void OnCostEdited()
    {
        var cost = ParseNullable(CostPrice);
        var markup = MarkupNum;
        if (_sellTouched)
        {
            // Margin is what the user asked for: cost moves, markup follows.
            var sell = ParseNullable(SellingPrice);
            // The implied markup is pushed into the tier refill as well, so the tiers follow the
            // new ratio and not the old markup.
            if (ImpliedMarkup(cost, sell) is { } m) { markup = m; SetMarkupSilently(m); }
        }
        else SetSellSilently(SellFromMarkup(cost, markup));
        RefillTiers(cost, markup);
    }

    /// <summary>
    /// Typing a markup gives control back to the markup, so later cost edits recompute the selling
    /// price again.
    /// </summary>
    private void OnMarkupEdited()
    {
        _sellTouched = false;
        var cost = ParseNullable(CostPrice);
        var markup = ParseNullable(Markup) ?? 0m;
        // Without a usable cost there is no price to fill in, so the typed one stays.
        var sell = SellFromMarkup(cost, markup);
        // SellFromMarkup returns an empty string when the cost is missing or not positive.
        if (sell != "") SetSellSilently(sell);
        RefillTiers(cost, markup);
    }

    /// <summary>
    /// Example: cost 3 and a typed price of 4 set the markup to 33.3, rounded to one decimal by
    /// ImpliedMarkup.
    /// </summary>
    private void OnSellEdited()
    {
        _sellTouched = true;
        var cost = ParseNullable(CostPrice);
        // Without a usable cost and price there is no implied markup; the markup stays as it was.
        if (ImpliedMarkup(cost, ParseNullable(SellingPrice)) is { } m) SetMarkupSilently(m);
        // Reads MarkupNum after the update above, so the tiers are refilled from the markup the
        // price implies.
        RefillTiers(cost, MarkupNum);
    }

    /// <summary>
    /// Sets _syncing around the assignment so the SellingPrice setter skips OnSellEdited but still
    /// runs RefreshAll.
    /// </summary>
    private void SetSellSilently(string value)
    {
        _syncing = true;
        SellingPrice = value;
        _syncing = false;
    }

    /// <summary>
    /// Writes the backing field instead of going through Markup, so OnMarkupEdited does not run and
    /// the user-set price is not cleared.
    /// </summary>
    private void SetMarkupSilently(decimal value)
    {
        _markupInput = FormatMarkup(value);
        OnPropertyChanged(nameof(Markup));
    }

    /// <summary>What each price tier is worth at the given cost: a tier's own markup where it has one,
    /// else the markup stepped down by a fixed amount for each tier after the default.</summary>
    private Dictionary<string, (decimal? Price, decimal Markup, bool Defined)> ComputeAuto(decimal? cost, decimal markup)
    {
        var auto = new Dictionary<string, (decimal?, decimal, bool)>();
        // The default tier is placed first, so it takes step 0 and the others step down in list
        // order.
        var rows = PriceLevels.Where(r => r.IsDefault).Concat(PriceLevels.Where(r => !r.IsDefault)).ToList();
        for (int i = 0; i < rows.Count; i++)
        {
            // A negative MarkupPercent means the tier has no markup of its own.
            var pref = rows[i].MarkupPercent >= 0 ? (decimal?)rows[i].MarkupPercent : null;
            // Example with markup 20: the default tier uses 20, the next tiers 15 and 10, and so
            // on. The value is clamped at 0 instead of going negative.
            var m = pref ?? Math.Max(markup - i * DefaultStepDownPct, 0m);
            auto[rows[i].LevelId] = (MarkupPrice(cost, m), m, pref != null);
        }
        return auto;
    }

    private void RecomputeAuto() => _auto = ComputeAuto(ParseNullable(CostPrice), MarkupNum);

    /// <summary>
    /// Refill every tier that still holds its auto value (or is empty). A typed override survives.
    /// The tier is compared by value, within half a cent, rather than by its text.
    /// </summary>
    private void RefillTiers(decimal? cost, decimal markup)
    {
        var fresh = ComputeAuto(cost, markup);
        foreach (var row in PriceLevels.Where(r => !r.IsDefault))
        {
            // The default tier is skipped here because its price is always the selling price.
            var entered = ParseNullable(row.Price);
            _auto.TryGetValue(row.LevelId, out var was);
            // Blank tiers and tiers still matching their previous auto price (within half a cent)
            // take the new auto price. Any other typed value counts as manual and is kept.
            if (string.IsNullOrWhiteSpace(row.Price) || SamePrice(entered, was.Price))
                row.SetPriceSilently(PriceString(fresh.TryGetValue(row.LevelId, out var f) ? f.Price : null));
        }
        _auto = fresh;
    }

    private void OnTierEdited() => RefreshAll();

    /// <summary>Back to the number this would be if it were left blank.</summary>
    private void ResetTier(PriceLevelInputRow row)
    {
        // Restores the auto price from the current snapshot. A blank string results when the cost
        // gives no price.
        row.SetPriceSilently(PriceString(_auto.TryGetValue(row.LevelId, out var a) ? a.Price : null));
        RefreshAll();
    }

    // Per-unit vs per-pack display for the pricing screen.
    public string CostLabel => "COST PER " + UnitWord.ToUpperInvariant() + " *";
    public string SellLabel => "SELLING PRICE PER " + UnitWord.ToUpperInvariant() + " *";
    /// <summary>
    /// Example: with 10 tablets a box, the hint reads "Divide by 10".
    /// </summary>
    public string CostHint => HasPackUnit ? $"Paying per {ActivePackUnit}? Divide by {PackSizeNum:0.##}" : "What you pay your supplier";

    public string SellHintText
    {
        get
        {
            var cost = ParseNullable(CostPrice) ?? 0m;
            var sell = ParseNullable(SellingPrice) ?? 0m;
            // Example: cost 80 and price 100 give "Profit ₱20.00 each · 20% margin". Margin is
            // measured on the selling price, unlike markup.
            if (cost > 0 && sell > 0 && sell < cost) return "Below cost — you lose " + Money(cost - sell) + " each";
            if (cost > 0 && sell > 0) return $"Profit {Money(sell - cost)} each · {Math.Round(MarginPct(sell, cost) ?? 0, 0, MidpointRounding.AwayFromZero)}% margin";
            return "Retail price customers pay";
        }
    }

    /// <summary>"bad" | "good" | "plain" — the hint's colour, so the XAML doesn't have to re-derive it.</summary>
    public string SellHintTone
    {
        get
        {
            var cost = ParseNullable(CostPrice) ?? 0m;
            var sell = ParseNullable(SellingPrice) ?? 0m;
            if (cost > 0 && sell > 0 && sell < cost) return "bad";
            return cost > 0 && sell > 0 ? "good" : "plain";
        }
    }

    /// <summary>
    /// Derived from the tone string so that the flag and the colour can never disagree.
    /// </summary>
    public bool SellBelowCost => SellHintTone == "bad";

    /// <summary>The per-pack breakdown above the tier grid.</summary>
    public string PackStripTitle => $"PER {ActivePackUnit.ToUpperInvariant()} OF {PackSizeNum:0.##}";
    /// <summary>
    /// Example: cost 2.50 with 10 per pack shows ₱25.00.
    /// </summary>
    public string PackStripCost => Money((ParseNullable(CostPrice) ?? 0m) * PackSizeNum);
    public string PackStripSell => Money((ParseNullable(SellingPrice) ?? 0m) * PackSizeNum);
    public string PackStripNote => "Calculated for you — used when receiving or selling by the " + ActivePackUnit;

    public string TierUnitHeader => "PER " + UnitWord.ToUpperInvariant();
    public string TierPackHeader => "PER " + ActivePackUnit.ToUpperInvariant();

    /// <summary>
    /// An MRP that is blank, zero or unparsable never triggers the warning. Example: MRP 100 with a
    /// price of 105 is above.
    /// </summary>
    public bool AboveMrp => (ParseNullable(Mrp) ?? 0m) > 0 && (ParseNullable(SellingPrice) ?? 0m) > ParseNullable(Mrp);
    public string MrpHint => AboveMrp ? "Your selling price is above this ceiling" : "The most this may be sold for";

    /// <summary>
    /// Recompute each tier row's derived display. Called from RefreshAll so it runs on every edit.
    /// </summary>
    private void RefreshTierRows()
    {
        var cost = ParseNullable(CostPrice) ?? 0m;
        var baseSell = ParseNullable(SellingPrice);
        var baseMarkup = ImpliedMarkup(ParseNullable(CostPrice), baseSell);
        foreach (var row in PriceLevels)
        {
            _auto.TryGetValue(row.LevelId, out var auto);
            // The default tier mirrors the selling price, while other tiers use their own typed
            // text.
            var price = row.IsDefault ? baseSell : ParseNullable(row.Price);
            // A tier counts as manual only when its text is present and differs from its auto
            // price by half a cent or more.
            var manual = !row.IsDefault && !string.IsNullOrWhiteSpace(row.Price) && !SamePrice(price, auto.Price);
            var margin = MarginPct(price, cost);
            row.ShowPack = HasPackUnit;
            row.IsManual = manual;
            row.MarkupText = TierMarkupText(row.IsDefault, manual, auto, price, cost, baseMarkup);
            // A missing, zero or negative price shows a dash instead of a pack total.
            row.PackPriceText = price is > 0 and var p ? Money(p * PackSizeNum) : "—";
            row.MarginText = margin is null ? "—" : $"{Math.Round(margin.Value, 0, MidpointRounding.AwayFromZero)}%";
            // The margin colour: below zero is red, 0 to under 10 is amber, 10 and up is green.
            row.MarginTone = margin is null ? "muted" : margin < 0 ? "red" : margin < 10 ? "amber" : "green";
        }
    }

    /// <summary>
    /// Builds the markup column text: the default row shows its implied markup, manual rows show
    /// their effective markup, and auto rows show the markup used, tagged as preferred when the
    /// tier has its own.
    /// </summary>
    private static string TierMarkupText(bool isBase, bool manual, (decimal? Price, decimal Markup, bool Defined) auto,
        decimal? price, decimal cost, decimal? baseMarkup)
    {
        if (isBase) return baseMarkup is { } m ? FormatMarkup(m) + "%" : "—";
        // Example: cost 80 and a manual tier price of 100 show "25% (manual)". With no positive
        // cost, only "manual" is shown.
        if (manual) return cost > 0 && price is > 0 ? $"{Math.Round(((price.Value / cost) - 1) * 100, 0, MidpointRounding.AwayFromZero)}% (manual)" : "manual";
        // An auto row with a preferred markup still shows it when there is no cost yet. Stepped
        // rows show a dash until a cost exists.
        return auto.Price is null ? auto.Defined ? FormatMarkup(auto.Markup) + "% preferred" : "—"
            : !auto.Defined ? FormatMarkup(auto.Markup) + "%" : FormatMarkup(auto.Markup) + "% preferred";
    }

    // --- validation --------------------------------------------------

    // Field errors show only once a save has been attempted.
    public bool IsSubmitted { get => _isSubmitted; private set { if (SetProperty(ref _isSubmitted, value)) RefreshAll(); } }

    private bool NameMissing => string.IsNullOrWhiteSpace(Name);
    /// <summary>
    /// A blank or unparsable cost counts as invalid, so a cost is required. A cost of 0 is
    /// accepted.
    /// </summary>
    private bool CostInvalid => (ParseNullable(CostPrice) ?? -1) < 0;
    private bool SellInvalid => (ParseNullable(SellingPrice) ?? -1) < 0;
    /// <summary>
    /// MRP is optional: blank passes, but text that isn't a number of 0 or more fails.
    /// </summary>
    private bool MrpInvalid => !string.IsNullOrWhiteSpace(Mrp) && (ParseNullable(Mrp) ?? -1) < 0;
    private bool BaseUnitMissing => IsStocked && string.IsNullOrWhiteSpace(BaseUnit);
    private bool PackUnitMissing => PacksOn && string.IsNullOrEmpty(PurchasePackUnit);
    private bool PackSizeInvalid => PacksOn && !PackSizeOk;
    /// <summary>
    /// Checks only that the URL is absolute, which is looser than the http or https rule used for
    /// the preview.
    /// </summary>
    private bool ImageInvalid => !string.IsNullOrWhiteSpace(ImageUrl) && !Uri.TryCreate(ImageUrl.Trim(), UriKind.Absolute, out _);
    /// <summary>
    /// A tier left blank is fine. One with text must be a number ≥ 0. The default tier uses the selling price.
    /// </summary>
    private bool TierPriceInvalid => PriceLevels.Any(r => !r.IsDefault && !string.IsNullOrWhiteSpace(r.Price) && (ParseNullable(r.Price) ?? -1) < 0);

    /// <summary>The one gate. Saving re-reads it — disabling the button alone is not validation.</summary>
    private bool IsValid => !NameMissing && !IsDuplicate && !CostInvalid && !SellInvalid && !MrpInvalid
        && !BaseUnitMissing && !PackUnitMissing && !PackSizeInvalid && !ImageInvalid && !TierPriceInvalid;

    /// <summary>
    /// Every field error is null until the first save attempt, so a fresh form shows no red text.
    /// </summary>
    public string NameError => IsSubmitted && NameMissing ? "Give the product a name so staff can find it" : null;
    public bool HasNameError => NameError is not null;
    // These flip the "Needed to work out your margin" hint, so they must notify too.
    public string CostPriceError => IsSubmitted && CostInvalid ? "Needed to work out your margin" : null;
    public bool HasCostPriceError => CostPriceError is not null;
    public bool HasCostHint => !HasCostPriceError;
    public string SellingPriceError => IsSubmitted && SellInvalid ? "Enter what customers pay" : null;
    public bool HasSellingPriceError => SellingPriceError is not null;
    public bool HasSellHint => !HasSellingPriceError;
    public string MrpError => IsSubmitted && MrpInvalid ? "Enter a valid price" : null;
    public bool HasMrpError => MrpError is not null;
    public string PackSizeError => IsSubmitted && PackSizeInvalid ? "A pack must hold more than 1" : null;
    public bool HasPackSizeError => PackSizeError is not null;
    public string PackUnitError => IsSubmitted && PackUnitMissing ? "Pick a pack unit" : null;
    public bool HasPackUnitError => PackUnitError is not null;
    public string ImageUrlError => IsSubmitted && ImageInvalid ? "Enter a valid URL." : null;
    public bool HasImageUrlError => ImageUrlError is not null;

    public IReadOnlyList<IssueChip> Issues
    {
        get
        {
            var list = new List<IssueChip>();
            // The duplicate chip and both amber warnings show before any save attempt. The amber
            // ones never block saving.
            if (IsDuplicate) list.Add(new IssueChip("red", "Product name already exists"));
            if (IsSubmitted)
            {
                if (NameMissing) list.Add(new IssueChip("red", "Product name is missing"));
                if (BaseUnitMissing) list.Add(new IssueChip("red", "Pick a unit"));
                if (PackUnitMissing) list.Add(new IssueChip("red", "Pick a pack unit"));
                // Hidden while the pack unit itself is missing, so only one pack chip shows at a
                // time.
                if (PackSizeInvalid && !PackUnitMissing) list.Add(new IssueChip("red", "Pack must hold more than 1"));
                if (CostInvalid) list.Add(new IssueChip("red", "Enter the cost"));
                if (SellInvalid) list.Add(new IssueChip("red", "Enter a selling price"));
                if (MrpInvalid) list.Add(new IssueChip("red", "Enter a valid MRP"));
                if (ImageInvalid) list.Add(new IssueChip("red", "Enter a valid image URL"));
                if (TierPriceInvalid) list.Add(new IssueChip("red", "Enter valid tier prices"));
            }
            var cost = ParseNullable(CostPrice) ?? 0m;
            var sell = ParseNullable(SellingPrice) ?? 0m;
            if (cost > 0 && sell > 0 && sell < cost) list.Add(new IssueChip("amber", "Selling below cost"));
            if (AboveMrp) list.Add(new IssueChip("amber", "Price is above the MRP"));
            return list;
        }
    }
    public bool HasIssues => Issues.Count > 0;
    /// <summary>
    /// Hidden after Save &amp; add another because SavedName is set then, and the saved banner
    /// takes its place.
    /// </summary>
    public bool ShowFooterHint => IsNew && IsStocked && !HasIssues && string.IsNullOrEmpty(SavedName);
    public string FooterHint => "You can add opening stock after saving, from Goods Receipt.";

    // --- preview pane ------------------------------------------------

    public string PreviewName => string.IsNullOrWhiteSpace(Name) ? "Product name" : Name.Trim();
    public bool HasPreviewName => !string.IsNullOrWhiteSpace(Name);
    /// <summary>
    /// Example: "paracetamol 500 mg" gives "P5". A blank name gives "?".
    /// </summary>
    public string PreviewInitials =>
        string.Concat(Name.Trim().Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries).Take(2).Select(w => w[0])).ToUpperInvariant() is { Length: > 0 } ini ? ini : "?";

    public string PreviewSku
    {
        get
        {
            var sku = string.IsNullOrWhiteSpace(Sku) ? "SKU auto-generated" : Sku.Trim();
            return sku + (string.IsNullOrWhiteSpace(Barcode) ? "" : " · " + Barcode.Trim());
        }
    }

    public IReadOnlyList<ChipRow> PreviewChips
    {
        get
        {
            var chips = new List<ChipRow> { new ChipRow("muted", TypeLabel) };
            // The "No category" placeholder row has an empty id, so it never produces a chip.
            var cat = Categories.FirstOrDefault(c => c.Id == SelectedCategoryId && c.Id != "")?.Name;
            if (!string.IsNullOrEmpty(cat)) chips.Add(new ChipRow("accent", cat));
            chips.Add(new ChipRow("muted", TaxChoices.FirstOrDefault(t => t.Value == TaxClass)?.Title ?? "VAT inclusive"));
            // Batch tracking is only shown when stock tracking is on, which matches how
            // BuildRequest combines the two flags.
            if (IsStocked && IsTrackable) chips.Add(new ChipRow("green", TrackBatches ? "Lot & expiry tracked" : "Stock tracked"));
            if (!IsActive) chips.Add(new ChipRow("amber", "Hidden from sales"));
            return chips;
        }
    }

    public IReadOnlyList<PreviewPrice> PreviewPrices
    {
        get
        {
            var sell = ParseNullable(SellingPrice);
            // The per-unit price always comes first and is marked as the main entry. A per-pack
            // line is added only while packs are active.
            var list = new List<PreviewPrice> { new("Per " + UnitWord, sell is { } p ? Money(p) : "—", true) };
            if (HasPackUnit) list.Add(new($"Per {ActivePackUnit} of {PackSizeNum:0.##}", sell is { } q ? Money(q * PackSizeNum) : "—", false));
            return list;
        }
    }

    public string ChecklistSummary
    {
        get
        {
            var done = Checklist.Count(i => i.Done);
            return done == Checklist.Count ? "Ready to save" : $"{done} of {Checklist.Count} done";
        }
    }

    public bool ChecklistReady => Checklist.All(i => i.Done);
    public double ChecklistPct => Checklist.Count(i => i.Done) * 100.0 / Checklist.Count;

    public string AvailabilityHint => IsActive ? "Shows in POS, orders and search" : "Saved but hidden from sales";

    // --- result state ------------------------------------------------

    private string _savedName = "";

    public string SavedName { get => _savedName; private set { if (SetProperty(ref _savedName, value)) { OnPropertyChanged(nameof(HasSavedName)); OnPropertyChanged(nameof(SavedText)); OnPropertyChanged(nameof(ShowFooterHint)); } } }
    public bool HasSavedName => !string.IsNullOrEmpty(SavedName);
    public string SavedText => "“" + SavedName + "” saved — ready for the next one";

    private bool _isSubmitted;
    private bool _isLoading;
    private bool _isSaving;

    /// <summary>
    /// Both flags feed CanSave, so each setter raises it whenever its value changes.
    /// </summary>
    public bool IsLoading { get => _isLoading; private set { if (SetProperty(ref _isLoading, value)) OnPropertyChanged(nameof(CanSave)); } }
    public bool IsSaving { get => _isSaving; private set { if (SetProperty(ref _isSaving, value)) OnPropertyChanged(nameof(CanSave)); } }
    public bool CanSave => !IsSaving && !IsLoading;

    private string _errorMessage = "";
    public string ErrorMessage
    {
        get => _errorMessage;
        set { if (SetProperty(ref _errorMessage, value)) OnPropertyChanged(nameof(HasError)); }
    }

    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    // One nudge for everything derived, so a keystroke updates the preview, the checklist,
    // the margin strip, every tier row and the issues list without each being wired on its own.
    private void RefreshAll()
    {
        RefreshTierRows();
        foreach (var name in Derived) OnPropertyChanged(name);
    }

    // --- save --------------------------------------------------------

    private async Task SaveAsync(bool another)
    {
        // Entering during a save or a load is ignored, so a double click can't send two requests.
        if (IsSaving || IsLoading) return;
        IsSubmitted = true;
        ErrorMessage = "";
        // IsSubmitted is set before the check so that every field error appears even when nothing
        // is sent.
        if (!IsValid) return;
        IsSaving = true;
        SavedName = "";
        try
        {
            var payload = BuildRequest();
            var product = IsEdit ? await _api.UpdateProductAsync(Id, payload) : await _api.CreateProductAsync(payload);
            // Save & add another keeps the screen open and clears it for the next product. A plain
            // save hands the product id to the host through Applied.
            if (another) ResetForNext(payload.Name);
            else Applied?.Invoke(product.Id);
        }
        catch (SeldarixApiException dex)
        {
            // Server validation messages from all fields are joined with spaces into one line.
            // Without any, the exception's own message is shown.
            var vs = dex.ValidationErrors;
            ErrorMessage = vs is { Count: > 0 }
                ? string.Join(" ", vs.SelectMany(e => e.Value))
                : dex.Message;
        }
        catch (Exception)
        {
            ErrorMessage = "Couldn't reach the server to save this product.";
        }
        finally { IsSaving = false; }
    }

    private void ResetForNext(string savedName)
    {
        // Cancels a pending duplicate lookup so it cannot flag the product that was just saved.
        _nameCts?.Cancel();
        _duplicateName = _duplicateSku = null;
        // Backing fields are cleared directly so setters don't start a name check or cost sync.
        // Type, category, units, pack, tax class and toggles carry over to the next product.
        _name = _sku = _barcode = _description = _imageUrl = _costPrice = _sellingPrice = _mrp = "";
        _markupInput = null;
        _sellTouched = false;
        // The tier overrides are cleared too. With no cost, RecomputeAuto yields empty auto
        // prices, so later edits refill every tier.
        foreach (var r in PriceLevels) r.SetPriceSilently("");
        _isSubmitted = false;
        // Recomputed after the reset, so the snapshot matches the blank tiers.
        RecomputeAuto();
        foreach (var p in new[] { nameof(Name), nameof(Sku), nameof(Barcode), nameof(Description), nameof(ImageUrl), nameof(CostPrice), nameof(SellingPrice), nameof(Mrp), nameof(Markup), nameof(IsSubmitted) })
            OnPropertyChanged(p);
        SavedName = savedName;
        RefreshAll();
        // Raised last, after all notifications, so the view can put the cursor back in the name
        // box.
        FocusNameRequested?.Invoke();
    }

    private UpsertProductRequest BuildRequest()
    {
        var stocked = IsStocked;
        var packOn = PacksOn;
        // Pack data is sent only while packs are active. Otherwise PurchasePackUnit becomes an
        // empty string and the size becomes 1.
        var pack = packOn ? Trimmed(PurchasePackUnit) : null;
        // Blank optional text fields become null through Trimmed. CostPrice and SellingPrice parse
        // to 0 if they can't be read, though IsValid has already rejected that case.
        var request = new UpsertProductRequest
        {
            Name = Name.Trim(),
            Sku = Trimmed(Sku),
            Barcode = Trimmed(Barcode),
            Type = _type,
            CategoryId = string.IsNullOrEmpty(SelectedCategoryId) ? null : SelectedCategoryId,
            TaxClass = _taxClass,
            Description = Trimmed(Description),
            ImageUrl = Trimmed(ImageUrl),
            CostPrice = ParseDecimal(CostPrice),
            SellingPrice = ParseDecimal(SellingPrice),
            Mrp = !string.IsNullOrWhiteSpace(Mrp) ? ParseDecimal(Mrp) : null,
            BaseUnit = string.IsNullOrWhiteSpace(BaseUnit) ? "pcs" : BaseUnit.Trim(),
            // Always sent (blank = none): an edit that drops the pack must reach the server.
            PurchasePackUnit = pack ?? "",
            PurchasePackSize = pack is null ? 1m : ParseDecimal(PurchasePackSize, 1m),
            // A product that isn't stocked is never trackable and never tracks batches,
            // whatever the two toggles say.
            IsTrackable = stocked && IsTrackable,
            TrackBatches = stocked && IsTrackable && TrackBatches,
            IsActive = IsActive,
        };
        // A tier left blank means "don't set it" and stays out of the payload.
        // The default tier takes the selling price.
        var levels = PriceLevels
            .Select(r => (r.LevelId, Price: r.IsDefault ? SellingPrice : r.Price))
            .Where(t => !string.IsNullOrWhiteSpace(t.Price))
            .Select(t => new PriceLevelInput { PriceLevelId = t.LevelId, Price = ParseDecimal(t.Price) })
            .ToList();
        // PriceLevels on the request is only assigned when at least one tier, including the
        // default from the selling price, has text.
        if (levels.Count > 0) request.PriceLevels = levels;
        return request;
    }

    // --- helpers -----------------------------------------------------

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Parses with the invariant culture, so "1,234.50" reads as 1234.50. Text such as "₱10" or
    /// "abc" gives null.
    /// </summary>
    private static decimal? ParseNullable(string value) =>
        decimal.TryParse(value, NumberStyles.Number, Inv, out var d) ? d : null;
    /// <summary>
    /// Used where a number is required. The fallback covers text that won't parse.
    /// </summary>
    private static decimal ParseDecimal(string value, decimal fallback = 0m) => ParseNullable(value) ?? fallback;
    /// <summary>
    /// Blank or whitespace-only text becomes null, so it is omitted rather than sent as empty.
    /// </summary>
    private static string Trimmed(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    private static string FormatMarkup(decimal v) => v.ToString("0.##", Inv);
    /// <summary>
    /// Always two decimals in the invariant culture, so 12.5 becomes "12.50". Null becomes an empty
    /// string, which the tier code treats as blank.
    /// </summary>
    private static string PriceString(decimal? v) => v is { } ? v.Value.ToString("0.00", Inv) : "";
    /// <summary>Prices within half a cent of each other count as the same.</summary>
    private static bool SamePrice(decimal? a, decimal? b) => a is { } x && b is { } y && Math.Abs(x - y) < 0.005m;
    /// <summary>
    /// Example: 1234.5 becomes "₱1,234.50".
    /// </summary>
    private static string Money(decimal v) => "₱" + v.ToString("N2", Inv);

    /// <summary>Cost marked up by the given percent, rounded to cents away from zero; null without a positive cost.</summary>
    private static decimal? MarkupPrice(decimal? cost, decimal markupPct)
        => cost is { } c && c > 0 ? Math.Round(c * (1 + markupPct / 100), 2, MidpointRounding.AwayFromZero) : null;

    /// <summary>
    /// Example: cost 100 at 20% gives "120.00"; a missing cost gives "".
    /// </summary>
    private static string SellFromMarkup(decimal? cost, decimal markupPct) => PriceString(MarkupPrice(cost, markupPct));

    /// <summary>
    /// Markup in percent to one decimal, computed in tenths before dividing. Example: cost 80 and
    /// price 100 give 25; cost 3 and price 4 give 33.3.
    /// </summary>
    private static decimal? ImpliedMarkup(decimal? cost, decimal? sell)
        => cost is { } c && c > 0 && sell is { } s && s > 0 ? Math.Round((s / c - 1) * 1000, 0, MidpointRounding.AwayFromZero) / 10 : null;
    /// <summary>
    /// Profit as a share of the price. Example: price 100 and cost 80 give 20. A missing or
    /// non-positive price gives null.
    /// </summary>
    private static decimal? MarginPct(decimal? price, decimal cost) => price is { } p && p > 0 ? (p - cost) / p * 100 : null;

    /// <summary>
    /// Adds "s" unless the count is exactly 1 or the word already ends in s. Example: "tablet"
    /// becomes "tablets", and "pcs" stays "pcs".
    /// </summary>
    private static string Plural(decimal n, string word)
        => n == 1 ? word : word.EndsWith('s') || word.EndsWith('S') ? word : word + "s";
}
