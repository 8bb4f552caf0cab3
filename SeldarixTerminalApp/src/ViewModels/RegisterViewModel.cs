/*
 * Drives a point-of-sale register screen: it opens and closes cashier sessions, builds a cart from
 * a locally synced catalog, and completes either walk-in sales or customer orders against the API,
 * then prints receipts or invoice forms. A 15-second dispatcher timer checks that the server is
 * reachable and drains sales queued while offline. It also refreshes the catalog and tenant
 * preferences. Transient modals (advanced add, pickers, payment, completion, history) are held in
 * nullable properties, and any non-null one hides the search popup. Cart lines, the selected
 * customer, the transaction discount and _saleKey make up one sale's shared state, and ClearCart
 * resets them together. Session revocation or logout tears everything down once, optionally
 * stashing the cart so the next InitializeAsync can restore it.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using Seldarix.Terminal.App.Services;
using Seldarix.Terminal.App.Theming;
using System.Windows.Input;
using Seldarix.Terminal.Core.Cart;
using Seldarix.Terminal.Core.Documents;
using Seldarix.Terminal.Core.Api;
using Seldarix.Terminal.Core.Offline;
using Seldarix.Terminal.Core.Printing;
using Microsoft.Win32;
using System.Windows.Threading;

namespace Seldarix.Terminal.App.ViewModels;

public class RegisterViewModel : ViewModelBase
{
    private readonly SeldarixApiClient _api;
    private readonly ISettingsService _settings;
    private readonly IReceiptPrintService _printer;
    private readonly IPreprintedInvoicePrinter _formPrinter;
    private readonly IDeliveryReceiptPrinter _deliveryPrinter;
    private readonly OfflineStore _offline;
    private readonly SaleSyncService _sync;
    private readonly CatalogSyncService _catalogSync;
    private readonly IUpdateService _updates;
    private readonly Dispatcher _dispatcher;
    private readonly DispatcherTimer _syncTimer;
    /// <summary>
    /// Counts sync-timer ticks; catalog sync runs on ticks whose running count is a multiple of
    /// this value.
    /// </summary>
    private const int CatalogSyncTickInterval = 1;
    private int _syncTick;
    /// <summary>
    /// Tenant preferences and the selected customer are refreshed only on every 8th online tick,
    /// which is about every two minutes at the 15-second timer interval.
    /// </summary>
    private const int PrefsSyncTickInterval = 8;
    private int _prefsSyncTick;

    /// <summary>
    /// Id of the signed-in cashier, set in InitializeAsync; it is used to find this cashier's open
    /// session and to claim a stashed cart.
    /// </summary>
    private string _userId = "";
    private ApiUser? _user;
    /// <summary>
    /// Cash method used as the only tender while offline or without the orders module;
    /// TenderMethods returns an empty list when this is null.
    /// </summary>
    private PaymentMethod? _cashMethod;
    private List<PaymentMethod> _paymentMethods = [];
    private CancellationTokenSource? _searchCts;

    /// <summary>
    /// Idempotency key for the cart being built: it is created on the first AddRow, reused by every
    /// create/complete retry of the same sale, used as the queue key for an offline sale, and reset
    /// to null by ClearCart.
    /// </summary>
    private string? _saleKey;

    /// <summary>
    /// Id of the server price snapshot the cart was priced against; it is sent with each sale and
    /// compared when a stashed cart is restored. It is null when the snapshot could not be fetched.
    /// </summary>
    private string? _priceSnapshotId;

    /// <summary>
    /// Set once by TearDownSession, so teardown, revocation handling and ResumeSession become
    /// no-ops afterwards.
    /// </summary>
    private bool _sessionTornDown;

    private const string IdleStatusMessage = "Ready. Add items, optionally attach a customer (F9), then Complete (F12).";

    /// <summary>
    /// Raised at most once, from TearDownSession, with the teardown reason or null for a plain
    /// logout.
    /// </summary>
    public event Action<string?>? LoggedOut;

    public ObservableCollection<ProductRow> SearchResults { get; } = [];
    public ObservableCollection<CartLineViewModel> Cart { get; } = [];
    public ObservableCollection<PosTerminal> Terminals { get; } = [];
    public ObservableCollection<ApiBranch> Branches { get; } = [];

    public RegisterViewModel(SeldarixApiClient api, ISettingsService settings, IReceiptPrintService printer,
        IPreprintedInvoicePrinter formPrinter, IDeliveryReceiptPrinter deliveryPrinter,
        OfflineStore offline, SaleSyncService sync, CatalogSyncService catalogSync, IUpdateService updates)
    {
        // The constructor wires service events and the sync timer before building commands, so
        // background notifications can arrive as soon as the object exists.
        _api = api;
        _settings = settings;
        _printer = printer;
        _formPrinter = formPrinter;
        _deliveryPrinter = deliveryPrinter;
        _offline = offline;
        _sync = sync;
        _catalogSync = catalogSync;
        _updates = updates;
        // Captured here so that handlers raised on other threads (catalog, update and revocation
        // events) can marshal back to the UI thread.
        _dispatcher = Dispatcher.CurrentDispatcher;

        _catalogSync.CatalogChanged += OnCatalogSnapshotChanged;
        _catalogSync.DiscountsChanged += OnDiscountSnapshotChanged;
        _api.SessionRevoked += OnSessionRevoked;
        // When the queue drains a sale, its local history entry (found by idempotency key) is
        // marked synced and takes the server's transaction number, or keeps the offline reference
        // if the server returned none.
        _sync.SaleSynced += (queued, realTxn) => _offline.MarkTransactionSynced(queued.IdempotencyKey, realTxn.TransactionNo ?? queued.OfflineRef);

        _syncTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        // Exceptions from a tick are discarded so a failing sync pass cannot escape the
        // dispatcher; the timer keeps firing and the next tick retries.
        _syncTimer.Tick += async (_, _) => { try { await TrySyncAsync(); } catch (Exception) { } };
        _syncTimer.Start();
        // SystemEvents is a static event source, so this subscription must be removed in
        // TearDownSession or the register would stay referenced after logout.
        SystemEvents.PowerModeChanged += OnPowerModeChanged;

        OpenSessionCommand = new AsyncRelayCommand(_ => OpenSessionAsync(), _ => SelectedTerminal != null && !IsBusy);
        // Closing is blocked while offline or while queued offline sales remain, because those
        // sales must reach the server before the session is closed.
        CloseSessionCommand = new AsyncRelayCommand(_ => CloseSessionAsync(),
            _ => !IsBusy && !IsOffline && PendingSaleCount == 0);

        CompleteSaleCommand = new RelayCommand(_ => CompleteTransaction(), _ => CanCompleteTransaction());
        AddRowCommand = new RelayCommand(p => { if (p is ProductRow r) AddPicked(r); });
        RemoveLineCommand = new RelayCommand(p => { if (p is CartLineViewModel l) RemoveLine(l); });
        ClearCartCommand = new RelayCommand(_ => ClearCartRequested(), _ => Cart.Count > 0);
        OpenDiscountCommand = new RelayCommand(_ => OpenTransactionDiscount(), _ => CanOpenDiscount());
        OpenCustomerCommand = new RelayCommand(_ => OpenCustomerPicker(), _ => CanOpenCustomer());
        // Creating a customer directly needs the create permission, and no customer picker or
        // create modal can already be open.
        NewCustomerCommand = new RelayCommand(_ => OpenCreateCustomer(null, null), _ => CanOpenCustomer() && CanCreateCustomer && !HasCreateCustomer && !HasCustomerPicker);
        OpenHistoryCommand = new RelayCommand(_ => OpenHistory(), _ => CanOpenHistory());
        OpenLastTransactionCommand = new RelayCommand(_ => OpenHistory(LastCompletedRef), _ => HasLastTransaction && CanOpenHistory());
        RemoveCustomerCommand = new RelayCommand(_ => RemoveCustomer(), _ => HasCustomer);
        RemoveDiscountCommand = new RelayCommand(_ => RemoveDiscount());
        OpenLineDiscountCommand = new RelayCommand(p => { if (p is CartLineViewModel l) OpenLineDiscount(l); }, p => CanOpenLineDiscount(p as CartLineViewModel));
        RemoveLineDiscountCommand = new RelayCommand(p => { if (p is CartLineViewModel l) RemoveLineDiscount(l); });
        EditLineCommand = new RelayCommand(p => { if (p is CartLineViewModel l) OpenEditLine(l); }, p => CanEditLine(p as CartLineViewModel));
        // Logout is refused while offline sales are still queued.
        LogoutCommand = new AsyncRelayCommand(_ => LogoutAsync(), _ => PendingSaleCount == 0);
        ToggleClosePanelCommand = new RelayCommand(_ => { IsClosePanelOpen = !IsClosePanelOpen; CloseSummary = ""; });
        ToggleThemeCommand = new RelayCommand(_ => IsDarkTheme = !IsDarkTheme);
        ApplyUpdateCommand = new RelayCommand(_ => ApplyUpdate(), _ => CanApplyUpdate());
        ResyncCatalogCommand = new AsyncRelayCommand(_ => ForceResyncCatalogAsync(),
            _ => HasOpenSession && !IsOffline && !IsBusy);
        // Picks up an update that was staged before this view model existed; later ones arrive
        // through UpdateStaged.
        _updateAvailable = _updates.IsUpdatePending;
        _updates.UpdateStaged += OnUpdateStaged;

        // The search popup flags depend on the result count, so every change to the results
        // collection re-raises them.
        SearchResults.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(ShowNoResults));
            OnPropertyChanged(nameof(HasResults));
            OnPropertyChanged(nameof(ShowResultsPopup));
        };

        // Sets the initial accent to the walk-in colours, since no customer is selected yet.
        ApplyAccentForCustomer();
    }


    /// <summary>
    /// Price level used when a product has no customer-specific level: the order default once a
    /// customer is attached, otherwise the POS default.
    /// </summary>
    private string? ChannelDefaultPriceLevelId =>
        HasCustomer ? _settings.Settings.OrderDefaultPriceLevelId : _settings.Settings.PosDefaultPriceLevelId;

    private void ApplyAccentForCustomer() =>
        AccentTheme.Apply(HasCustomer);

    private CartLineViewModel? _selectedLine;
    public CartLineViewModel? SelectedLine
    {
        get => _selectedLine;
        set => SetProperty(ref _selectedLine, value);
    }

    private PosSession? _session;
    public PosSession? Session
    {
        get => _session;
        // Session changes also change whether a session is open, the header label and the catalog
        // skeleton, so those are re-raised together.
        private set { if (SetProperty(ref _session, value)) { OnPropertyChanged(nameof(HasOpenSession)); OnPropertyChanged(nameof(SessionLabel)); OnPropertyChanged(nameof(ShowCatalogSkeleton)); } }
    }

    private bool _isCatalogLoading;
    public bool IsCatalogLoading
    {
        get => _isCatalogLoading;
        private set { if (SetProperty(ref _isCatalogLoading, value)) OnPropertyChanged(nameof(ShowCatalogSkeleton)); }
    }
    /// <summary>
    /// The loading skeleton is shown only while a session is open and the first catalog sync for an
    /// empty local catalog is still running.
    /// </summary>
    public bool ShowCatalogSkeleton => HasOpenSession && IsCatalogLoading;

    public bool HasOpenSession => Session != null;

    /// <summary>
    /// For example, session "S-001" on terminal "Front" in branch "Main" shows as "S-001  ·  Front
    /// ·  Main"; a terminal without a name shows "Terminal".
    /// </summary>
    public string SessionLabel => Session == null
        ? "No open session"
        : $"{Session.SessionNo}  ·  {Session.Terminal?.Name ?? "Terminal"}  ·  {_settings.Settings.BranchName}";

    public string OpeningCashText { get => _openingCashText; set => SetProperty(ref _openingCashText, value); }
    public string ClosingCashText { get => _closingCashText; set => SetProperty(ref _closingCashText, value); }

    private PosTerminal? _selectedTerminal;
    public PosTerminal? SelectedTerminal
    {
        get => _selectedTerminal;
        set => SetProperty(ref _selectedTerminal, value);
    }

    /// <summary>
    /// The branch selector appears only when more than one branch was loaded, which also needs the
    /// branches.read permission (see LoadBranchesAsync).
    /// </summary>
    public bool ShowBranchSelector => Branches.Count > 1;

    /// <summary>
    /// True while LoadBranchesAsync selects the current branch in code, so that initial selection
    /// does not trigger SwitchBranch and reload terminals.
    /// </summary>
    private bool _suppressBranchSwitch;

    private ApiBranch? _selectedBranch;
    public ApiBranch? SelectedBranch
    {
        get => _selectedBranch;
        set
        {
            if (!SetProperty(ref _selectedBranch, value)) return;
            // A null selection or a programmatic selection only updates the property; only a
            // user-driven change switches the API context and settings.
            if (_suppressBranchSwitch || value == null) return;
            SwitchBranch(value);
        }
    }

    private bool _isClosePanelOpen;
    public bool IsClosePanelOpen { get => _isClosePanelOpen; set => SetProperty(ref _isClosePanelOpen, value); }

    private string _openingCashText = "0";

    private string _closingCashText = "";

    private string _closeSummary = "";
    public string CloseSummary { get => _closeSummary; set => SetProperty(ref _closeSummary, value); }

    private string _searchText = "";
    public string SearchText
    {
        get => _searchText;
        set
        {
            if (SetProperty(ref _searchText, value))
            {
                OnPropertyChanged(nameof(ShowNoResults));
                OnPropertyChanged(nameof(ShowResultsPopup));
                // Each keystroke starts a new debounced search and discards the returned task;
                // DebouncedSearchAsync cancels any older pending search itself.
                _ = DebouncedSearchAsync(value);
            }
        }
    }

    private bool _isSearching;
    public bool IsSearching { get => _isSearching; private set { if (SetProperty(ref _isSearching, value)) { OnPropertyChanged(nameof(ShowNoResults)); OnPropertyChanged(nameof(ShowResultsPopup)); } } }

    private const int MinSearchLength = 2;

    /// <summary>
    /// "No results" shows only once a search has finished, nothing matched, and the trimmed term
    /// has at least MinSearchLength characters, so typing "a" alone shows nothing.
    /// </summary>
    public bool ShowNoResults => !IsSearching && SearchResults.Count == 0 && SearchText.Trim().Length >= MinSearchLength;
    public bool HasResults => SearchResults.Count > 0;
    public bool ShowResultsPopup
    {
        get
        {
            // The popup needs something to show (a running search, results or the no-results
            // note), no open overlay and no busy state, and it then follows keyboard focus.
            if ((IsSearching || HasResults || ShowNoResults) && !IsOverlayOpen && !IsBusy)
                return IsSearchFocused;
            return false;
        }
    }

    private bool _isSearchFocused = true;
    public bool IsSearchFocused
    {
        get => _isSearchFocused;
        set { if (SetProperty(ref _isSearchFocused, value)) OnPropertyChanged(nameof(ShowResultsPopup)); }
    }

    /// <summary>
    /// Every modal that should hide the search popup must be listed here, and its property setter
    /// must re-raise ShowResultsPopup.
    /// </summary>
    private bool IsOverlayOpen => HasAdvancedAdd
        || HasCustomerPicker
        || HasCreateCustomer
        || HasDiscountPicker
        || HasPaymentPanel
        || HasPercentPrompt
        || HasCompleteOrder
        || HasPrinterPicker
        || HasFormPagePicker
        || HasTransactionHistory;

    public decimal Subtotal => CartMath.Subtotal(Cart.Select(c => c.Line));
    public string SubtotalText => Subtotal.ToString("N2", CultureInfo.InvariantCulture);

    public string LineCountText => Cart.Count.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Quantities are summed as decimals and formatted with up to three decimals, for example lines
    /// of 2.5 and 1 give "3.5", and 1.23456 gives "1.235".
    /// </summary>
    public string TotalQuantityText => Cart
        .Sum(c => (decimal?)c.Line.Qty)
        ?.ToString("0.###", CultureInfo.InvariantCulture) ?? "0";

    public bool HasCartLines => Cart.Count > 0;

    /// <summary>
    /// The label comes from the first line that still has its product row, resolved with the same
    /// customer and channel defaults used to price new lines; restored lines without a row are
    /// skipped, and an empty result hides the label.
    /// </summary>
    public string PricingLabel =>
        Cart.Select(c => c.Source).FirstOrDefault(s => s != null) is { } source
            ? PriceTierSelection.Default(source.Tiers, SelectedCustomer?.PreferredPriceLevelId, ChannelDefaultPriceLevelId)?.Name ?? ""
            : "";

    public bool HasPricingLabel => !string.IsNullOrEmpty(PricingLabel);

    public int OversoldCount => Cart.Count(c => c.IsOversold);
    public bool HasOversold => OversoldCount > 0;
    public string OversoldText => $"{OversoldCount} oversold";

    public decimal DiscountAmount
    {
        get
        {
            // With a VAT-exempting discount, each line is previewed with its own total and VAT
            // flag and the results are summed; any other discount is previewed once on the whole
            // subtotal, which is treated as VAT-inclusive.
            if (AppliedDiscount == null) return 0m;
            var info = ToDiscountInfo(AppliedDiscount);
            return AppliedDiscount.RequiresVatExemption
                ? Cart.Sum(c => DiscountMath.ComputePreview(info, c.Line.LineTotal, c.Line.IsVatInclusive))
                : DiscountMath.ComputePreview(info, Subtotal, isVatInclusive: true);
        }
    }

    /// <summary>
    /// Clamped at zero, so a preview larger than the subtotal (for example 120 off a subtotal of
    /// 100) yields a total of 0, not -120.
    /// </summary>
    public decimal Total => Math.Max(0m, Subtotal - DiscountAmount);
    public string TotalText => Total.ToString("N2", CultureInfo.InvariantCulture);
    public string DiscountAmountText => DiscountAmount.ToString("N2", CultureInfo.InvariantCulture);

    public bool HasDiscount => AppliedDiscount != null;
    /// <summary>
    /// For example, name "Senior" with code "SC" shows "Senior (SC)", and a blank code shows just
    /// "Senior".
    /// </summary>
    public string DiscountLabel => AppliedDiscount == null
        ? ""
        : string.IsNullOrWhiteSpace(AppliedDiscount.Code)
            ? AppliedDiscount.Name
            : $"{AppliedDiscount.Name} ({AppliedDiscount.Code})";

    public PosDiscountType? AppliedDiscount { get; private set; }

    /// <summary>
    /// ID number captured by the discount picker for the transaction discount; it is sent with the
    /// sale or order and cleared with the discount.
    /// </summary>
    public string? DiscountIdNumber { get; private set; }

    public string? DiscountApprovedBy { get; private set; }

    /// <summary>
    /// Projects only the fields the discount preview math reads, so DiscountMath can work without
    /// the full POS discount type.
    /// </summary>
    private static DiscountTypeInfo ToDiscountInfo(PosDiscountType d) => new()
    {
        Id = d.Id,
        Code = d.Code,
        Type = d.Type,
        Value = d.Value,
        RequiresVatExemption = d.RequiresVatExemption,
    };

    private DiscountPickerViewModel? _discountPicker;
    public DiscountPickerViewModel? DiscountPicker
    {
        get => _discountPicker;
        private set { if (SetProperty(ref _discountPicker, value)) { OnPropertyChanged(nameof(HasDiscountPicker)); OnPropertyChanged(nameof(ShowResultsPopup)); } }
    }
    public bool HasDiscountPicker => DiscountPicker is not null;

    private PaymentViewModel? _paymentPanel;
    public PaymentViewModel? PaymentPanel
    {
        get => _paymentPanel;
        // The payment panel also affects the busy veil, and its open state feeds command
        // availability, so requery is forced.
        private set { if (SetProperty(ref _paymentPanel, value)) { OnPropertyChanged(nameof(HasPaymentPanel)); OnPropertyChanged(nameof(ShowResultsPopup)); OnPropertyChanged(nameof(ShowBusyVeil)); CommandManager.InvalidateRequerySuggested(); } }
    }
    public bool HasPaymentPanel => PaymentPanel is not null;

    private PrinterPickerViewModel? _printerPicker;
    public PrinterPickerViewModel? PrinterPicker
    {
        get => _printerPicker;
        private set { if (SetProperty(ref _printerPicker, value)) { OnPropertyChanged(nameof(HasPrinterPicker)); OnPropertyChanged(nameof(ShowResultsPopup)); CommandManager.InvalidateRequerySuggested(); } }
    }
    public bool HasPrinterPicker => PrinterPicker is not null;

    private FormPagePickerViewModel? _formPagePicker;
    public FormPagePickerViewModel? FormPagePicker
    {
        get => _formPagePicker;
        private set { if (SetProperty(ref _formPagePicker, value)) { OnPropertyChanged(nameof(HasFormPagePicker)); OnPropertyChanged(nameof(ShowResultsPopup)); CommandManager.InvalidateRequerySuggested(); } }
    }
    public bool HasFormPagePicker => FormPagePicker is not null;

    private PercentDiscountViewModel? _percentPrompt;
    public PercentDiscountViewModel? PercentPrompt
    {
        get => _percentPrompt;
        private set { if (SetProperty(ref _percentPrompt, value)) { OnPropertyChanged(nameof(HasPercentPrompt)); OnPropertyChanged(nameof(ShowResultsPopup)); CommandManager.InvalidateRequerySuggested(); } }
    }
    public bool HasPercentPrompt => PercentPrompt is not null;

    private CompleteOrderViewModel? _completeOrder;
    public CompleteOrderViewModel? CompleteOrder
    {
        get => _completeOrder;
        // The completion modal shows its own busy state during completion, so it also changes
        // whether the full-screen busy veil is shown.
        private set { if (SetProperty(ref _completeOrder, value)) { OnPropertyChanged(nameof(HasCompleteOrder)); OnPropertyChanged(nameof(ShowResultsPopup)); OnPropertyChanged(nameof(ShowBusyVeil)); CommandManager.InvalidateRequerySuggested(); } }
    }
    public bool HasCompleteOrder => CompleteOrder is not null;

    private TransactionHistoryViewModel? _transactionHistory;
    public TransactionHistoryViewModel? TransactionHistory
    {
        get => _transactionHistory;
        private set { if (SetProperty(ref _transactionHistory, value)) { OnPropertyChanged(nameof(HasTransactionHistory)); OnPropertyChanged(nameof(ShowResultsPopup)); CommandManager.InvalidateRequerySuggested(); } }
    }
    public bool HasTransactionHistory => TransactionHistory is not null;

    private CustomerPickerViewModel? _customerPicker;
    public CustomerPickerViewModel? CustomerPicker
    {
        get => _customerPicker;
        private set { if (SetProperty(ref _customerPicker, value)) { OnPropertyChanged(nameof(HasCustomerPicker)); OnPropertyChanged(nameof(ShowResultsPopup)); CommandManager.InvalidateRequerySuggested(); } }
    }
    public bool HasCustomerPicker => CustomerPicker is not null;

    private CreateCustomerViewModel? _createCustomer;
    public CreateCustomerViewModel? CreateCustomer
    {
        get => _createCustomer;
        private set { if (SetProperty(ref _createCustomer, value)) { OnPropertyChanged(nameof(HasCreateCustomer)); OnPropertyChanged(nameof(ShowResultsPopup)); CommandManager.InvalidateRequerySuggested(); } }
    }
    public bool HasCreateCustomer => CreateCustomer is not null;

    /// <summary>
    /// Without a signed-in user, creating customers is denied.
    /// </summary>
    private bool CanCreateCustomer =>
        _user?.HasPermission("customers.create") ?? false;

    /// <summary>
    /// Without a signed-in user, customer selling is allowed; with one, it needs the orders module.
    /// </summary>
    private bool CanSellToCustomers =>
        _user?.HasModule("orders") ?? true;

    private Customer? _selectedCustomer;
    public Customer? SelectedCustomer
    {
        get => _selectedCustomer;
        private set
        {
            // Picking a customer clears any walk-in name, switches the channel labels and accent,
            // reprices the cart at the customer's levels, and starts loading that customer's
            // applicable credits in the background.
            if (SetProperty(ref _selectedCustomer, value))
            {
                if (value != null) WalkInName = "";
                OnPropertyChanged(nameof(HasCustomer));
                OnPropertyChanged(nameof(CustomerName));
                OnPropertyChanged(nameof(CustomerDisplayName));
                OnPropertyChanged(nameof(ChannelLabel));
                OnPropertyChanged(nameof(CustomerCreditText));
                RepriceCartForCustomer();
                ApplyAccentForCustomer();
                PrefetchApplicableCredits();
            }
        }
    }

    /// <summary>
    /// Default tier for a line is chosen from the product's tiers using the customer's preferred
    /// level first, then the channel default level.
    /// </summary>
    private PosPriceTier? LineOpeningTier(ProductRow row) =>
        PriceTierSelection.Default(row.Tiers, SelectedCustomer?.PreferredPriceLevelId, ChannelDefaultPriceLevelId);

    /// <summary>
    /// Reprices every line that still has its product row and no manual price override; lines
    /// restored from a stash have no row and keep their stashed price.
    /// </summary>
    private void RepriceCartForCustomer()
    {
        foreach (var line in Cart)
        {
            var source = line.Source;
            if (source == null || line.Line.IsPriceOverride) continue;

            var tier = LineOpeningTier(source);
            bool pack = line.Line.SellUom == "pack";
            decimal basePrice = tier?.Price ?? source.Price;
            // Pack lines are priced as base price times pack size, rounded to two places away from
            // zero, for example 10.125 × 3 = 30.375 becomes 30.38.
            decimal price = pack ? Math.Round(basePrice * line.Line.PackSize, 2, MidpointRounding.AwayFromZero) : basePrice;
            string? levelId = LinePriceLevel.For(tier, hasCustomPrice: false, isOrderChannel: HasCustomer);
            // The level name is only looked up when LinePriceLevel.For returned a level id for the
            // tier.
            string? levelName = levelId == null ? null : tier!.Name;

            line.RepriceTo(price, levelId, levelName);
        }

        RaiseTotals();
    }

    public bool HasCustomer => SelectedCustomer != null;
    public string CustomerName => SelectedCustomer?.DisplayName ?? "";

    private string _walkInName = "";
    public string WalkInName
    {
        get => _walkInName;
        set => SetProperty(ref _walkInName, value ?? "");
    }

    /// <summary>
    /// A walk-in name is sent only when no customer is attached and the name is not blank; it is
    /// trimmed, so "  Juan " becomes "Juan".
    /// </summary>
    private string? WalkInNameForSale => !HasCustomer && !string.IsNullOrWhiteSpace(WalkInName)
        ? WalkInName.Trim()
        : null;

    public string CustomerDisplayName => HasCustomer ? CustomerName : "WALK IN";
    public string ChannelLabel => HasCustomer ? "ORDER" : "POS";
    /// <summary>
    /// Shows the remaining credit with two decimals, for example "₱1,500.00", or "Unlimited" when
    /// the customer has no remaining-credit value; it is empty without a customer.
    /// </summary>
    public string CustomerCreditText => SelectedCustomer is { } c
        ? (c.RemainingCredit is { } remaining ? $"₱{remaining:N2}" : "Unlimited")
        : "";

    public bool CanOverridePrice => _user?.HasPermission("pos.price.override") ?? false;
    public bool CanOverrideBatch => _user?.HasPermission("pos.batch.override") ?? false;

    /// <summary>
    /// Opens at most one customer picker; onSelected is carried through the picker and the
    /// create-customer modal, so a flow that started from completion can resume after a customer is
    /// chosen.
    /// </summary>
    private void OpenCustomerPicker(Action? onSelected = null)
    {
        if (HasCustomerPicker) return;

        var picker = new CustomerPickerViewModel(_api, SelectedCustomer, CanCreateCustomer);
        picker.Applied = customer =>
        {
            SelectedCustomer = customer;
            CustomerPicker = null;
            onSelected?.Invoke();
        };
        picker.Cancelled = () => CustomerPicker = null;
        // Switching to create passes the picker's current search text as the seed for the new
        // customer form.
        picker.CreateRequested = () =>
        {
            var term = picker.SearchText;
            CustomerPicker = null;
            OpenCreateCustomer(term, onSelected);
        };
        CustomerPicker = picker;
    }

    private void OpenCreateCustomer(string? seed, Action? onSelected)
    {
        if (HasCreateCustomer) return;

        var modal = new CreateCustomerViewModel(_api, seed);
        modal.Applied = customer =>
        {
            SelectedCustomer = customer;
            CreateCustomer = null;
            onSelected?.Invoke();
        };
        // Cancelling creation returns to the picker with the same continuation instead of closing
        // the flow.
        modal.Cancelled = () =>
        {
            CreateCustomer = null;
            OpenCustomerPicker(onSelected);
        };
        CreateCustomer = modal;
    }

    private bool CanOpenCustomer() => !IsBusy && !IsOffline && HasOpenSession && CanSellToCustomers;

    private void RemoveCustomer() => SelectedCustomer = null;

    private bool CanOpenHistory() => HasOpenSession && !HasTransactionHistory;

    /// <summary>
    /// When focusReference is given, the history modal opens straight to that transaction's detail,
    /// as the last-transaction command does with LastCompletedRef.
    /// </summary>
    private void OpenHistory(string? focusReference = null)
    {
        var modal = new TransactionHistoryViewModel(_offline)
        {
            Cancelled = () => TransactionHistory = null,
            ReprintRequested = row =>
            {
                TransactionHistory = null;
                var txn = row.Transaction;
                if (txn is null) return;
                // A reprint counts as a cash sale if cash was tendered or any payment used a
                // cash-type method, which controls the cash details on the receipt.
                var cashSale = txn.CashTendered > 0m || txn.Payments.Any(p => p.PaymentMethod?.Type == "cash");
                // Orders with a stored delivery receipt reprint through the order print flow,
                // which can also offer the invoice form; everything else reprints as a POS
                // receipt.
                if (row is { IsOrder: true, Delivery: { } deliveryModel })
                    PrintOrderFlow(txn, deliveryModel, row.Invoice, txn.TransactionNo, cashSale);
                else
                    PrintReceiptIfEnabled(txn, SalesChannel.Pos, cashSale);
            },
            PrintListRequested = report =>
            {
                try
                {
                    // Any print exception is turned into its message and returned to the modal
                    // instead of being thrown.
                    return HistoryReportPrinter.Print(report,
                        _settings.Settings.CompanyName,
                        _settings.Settings.BranchName,
                        _settings.Settings.UserFullName);
                }
                catch (Exception ex)
                {
                    return ex.Message;
                }
            },
        };
        TransactionHistory = modal;
        if (focusReference != null) modal.TryOpenDetail(focusReference);
    }

    private AdvancedAddViewModel? _advancedAdd;
    public AdvancedAddViewModel? AdvancedAdd
    {
        get => _advancedAdd;
        private set { if (SetProperty(ref _advancedAdd, value)) { OnPropertyChanged(nameof(HasAdvancedAdd)); OnPropertyChanged(nameof(ShowResultsPopup)); } }
    }
    public bool HasAdvancedAdd => AdvancedAdd is not null;

    /// <summary>
    /// Ignores a null row and refuses to stack a second advanced-add modal.
    /// </summary>
    public void OpenAdvancedAdd(ProductRow row)
    {
        if (row is null || HasAdvancedAdd) return;

        var modal = new AdvancedAddViewModel(
            row,
            _api,
            allowOversell: _settings.Settings.AllowLowStockOrdering,
            discountTypes: _catalogSync.DiscountTypes,
            isOffline: IsOffline,
            canOverridePrice: CanOverridePrice,
            isOrderChannel: HasCustomer,
            customerPriceLevelId: SelectedCustomer?.PreferredPriceLevelId,
            canOverrideBatch: CanOverrideBatch,
            ChannelDefaultPriceLevelId);
        // A batch created from the modal triggers a background stock refresh of that product so
        // the new batch shows in the local catalog.
        modal.BatchCreated = RefreshProductAfterBatchKeyed;
        modal.Applied = result =>
        {
            // The line is added first and the chosen discount is applied to the returned line
            // afterwards, because AddRow may merge into an existing line.
            var addedLine = AddRow(result.Row, result.Quantity, result.Tier, result.Batch, result.CustomPrice, result.SellUom, result.PackSize);
            AdvancedAdd = null;
            ClearSearch();
            ApplyResultDiscount(addedLine, result);
        };
        modal.Cancelled = () => AdvancedAdd = null;
        AdvancedAdd = modal;
    }

    private void RefreshProductAfterBatchKeyed(string productId)
    {
        _ = TrackAsync("Refreshing stock…", () => _catalogSync.RefreshProductsAsync([productId]));
    }

    /// <summary>
    /// Editing needs the line's product row (restored stash lines have none), an open session, no
    /// busy state, and no other line-level modal open.
    /// </summary>
    private bool CanEditLine(CartLineViewModel? line) =>
        line is { Source: not null } && HasOpenSession && !IsBusy
        && !HasAdvancedAdd && !HasDiscountPicker && !HasPercentPrompt && !HasPaymentPanel;

    public void OpenEditLine(CartLineViewModel? line)
    {
        var row = line?.Source;
        if (row is null || HasAdvancedAdd) return;

        // Edit mode reuses the advanced-add modal and seeds it with the line's current quantity,
        // unit, level, batch and discount.
        var modal = new AdvancedAddViewModel(
            row,
            _api,
            allowOversell: _settings.Settings.AllowLowStockOrdering,
            discountTypes: _catalogSync.DiscountTypes,
            isOffline: IsOffline,
            canOverridePrice: CanOverridePrice,
            isOrderChannel: HasCustomer,
            customerPriceLevelId: SelectedCustomer?.PreferredPriceLevelId,
            canOverrideBatch: CanOverrideBatch,
            ChannelDefaultPriceLevelId,
            edit: new AdvancedAddEdit(
                line!.Line.Qty,
                line.Line.SellUom,
                line.Line.PriceLevelId,
                line.Line.IsPriceOverride ? line.Line.UnitPrice : null,
                line.Line.BatchId,
                line.Line.DiscountTypeId,
                line.Line.DiscountPercent,
                line.Line.DiscountTypeId == null && line.Line.DiscountPercent == null && line.Line.DiscountAmount > 0m
                    ? line.Line.DiscountAmount
                    : null));
        modal.BatchCreated = RefreshProductAfterBatchKeyed;
        modal.Applied = result =>
        {
            ApplyEdit(line, result);
            AdvancedAdd = null;
            ClearSearch();
        };
        modal.Cancelled = () => AdvancedAdd = null;
        AdvancedAdd = modal;
    }

    /// <summary>
    /// The edit replaces the line's fields in place, strips the old discount, then applies whatever
    /// discount the modal returned, so an edit without a discount leaves the line undiscounted.
    /// </summary>
    private void ApplyEdit(CartLineViewModel target, AdvancedAddResult result)
    {
        var resolved = ResolveLine(result.Row, result.Tier, result.Batch, result.CustomPrice, result.SellUom, result.PackSize);
        target.ReplaceWith(result.Quantity, resolved.UnitPrice, resolved.BatchId, resolved.Unit,
            resolved.SellUom, resolved.PackSize, resolved.LotNumber, resolved.ExpiryDate,
            resolved.PriceLevelId, resolved.PriceLevelName, resolved.MaxQty, resolved.IsPriceOverride);
        target.RemoveDiscount();
        ApplyResultDiscount(target, result);
        SelectedLine = target;
        RaiseTotals();
    }

    /// <summary>
    /// A transaction discount needs an open session, a non-empty cart, no busy state, no open
    /// discount or percent modal, and at least one synced discount type.
    /// </summary>
    private bool CanOpenDiscount() => HasOpenSession && Cart.Count > 0 && !IsBusy && !HasDiscountPicker && !HasPercentPrompt
        && _catalogSync.DiscountTypes.Count > 0;

    private void OpenTransactionDiscount() => OpenDiscountPicker();

    private void OpenDiscountPicker()
    {
        // Transaction scope: the picker gets the cart subtotal and lines, and the final argument
        // marks the amount as VAT-inclusive.
        var picker = new DiscountPickerViewModel(_api, _catalogSync.DiscountTypes, Subtotal,
            Cart.Select(c => c.Line), IsOffline, "transaction", "Apply Discount", true);
        // The discount type, ID number and approver are stored and totals are recomputed; the
        // amount itself is derived on demand in DiscountAmount.
        picker.Applied = (type, idNumber, approvedBy) =>
        {
            AppliedDiscount = type;
            DiscountIdNumber = idNumber;
            DiscountApprovedBy = approvedBy;
            OnPropertyChanged(nameof(AppliedDiscount));
            DiscountPicker = null;
            RaiseTotals();
        };
        picker.Cancelled = () => DiscountPicker = null;
        DiscountPicker = picker;
    }

    private bool CanOpenLineDiscount(CartLineViewModel? line) => line != null && HasOpenSession && !IsBusy && !HasDiscountPicker && !HasPercentPrompt
        && _catalogSync.DiscountTypes.Count > 0;

    private void OpenLineDiscount(CartLineViewModel line) => OpenLineDiscountPicker(line);

    private void OpenLineDiscountPicker(CartLineViewModel line, PosDiscountType? preselect = null)
    {
        // Line scope: the picker works on the line's gross amount with no cart lines, and the
        // line's own VAT flag.
        var picker = new DiscountPickerViewModel(_api, _catalogSync.DiscountTypes, line.Line.Gross, [], IsOffline,
            "line_item", "Apply Item Discount", line.Line.IsVatInclusive, preselect);
        // For a line discount the approver value is not used; only the type and ID number are
        // stored on the line.
        picker.Applied = (type, idNumber, _) =>
        {
            // The line discount is fixed at the amount computed now, from the line's gross at the
            // moment of applying.
            var amount = DiscountMath.ComputePreview(
                ToDiscountInfo(type), line.Line.Gross, line.Line.IsVatInclusive);
            line.ApplyDiscount(amount, type.Id, type.Code, type.Name, idNumber);
            DiscountPicker = null;
            RaiseTotals();
        };
        picker.Cancelled = () => DiscountPicker = null;
        DiscountPicker = picker;
    }

    private void ApplyChosenDiscount(CartLineViewModel line, PosDiscountType type)
    {
        // Discount types that need an ID number or an approval cannot be applied silently, so they
        // reopen the line picker with the type preselected to collect those details.
        if (type.RequiresId || type.RequiresApproval)
        {
            OpenLineDiscountPicker(line, type);
            return;
        }

        var amount = DiscountMath.ComputePreview(
            type.ToDiscountInfo(), line.Line.Gross, line.Line.IsVatInclusive);
        line.ApplyDiscount(amount, type.Id, type.Code, type.Name, null);
        RaiseTotals();
    }

    /// <summary>
    /// Applies at most one discount from the modal result, in priority order: a discount type, then
    /// a positive percentage, then a positive fixed amount.
    /// </summary>
    private void ApplyResultDiscount(CartLineViewModel line, AdvancedAddResult result)
    {
        if (result.Discount != null) ApplyChosenDiscount(line, result.Discount);
        else if (result.DiscountPercent is { } p && p > 0m) { line.ApplyPercentDiscount(p); RaiseTotals(); }
        else if (result.DiscountFixed is { } f && f > 0m) { line.ApplyFixedDiscount(f); RaiseTotals(); }
    }

    private void RemoveLineDiscount(CartLineViewModel line)
    {
        line.RemoveDiscount();
        RaiseTotals();
    }

    private void RemoveDiscount()
    {
        AppliedDiscount = null;
        DiscountIdNumber = null;
        DiscountApprovedBy = null;
        OnPropertyChanged(nameof(AppliedDiscount));
        RaiseTotals();
    }

    public string StatusMessage { get => _statusMessage; set => SetProperty(ref _statusMessage, value); }
    /// <summary>
    /// Null is stored as an empty string, so HasLastTransaction is simply whether a reference is
    /// set.
    /// </summary>
    public string LastCompletedRef { get => _lastCompletedRef; private set { if (SetProperty(ref _lastCompletedRef, value ?? "")) { OnPropertyChanged(nameof(HasLastTransaction)); CommandManager.InvalidateRequerySuggested(); } } }
    public bool HasLastTransaction => !string.IsNullOrEmpty(_lastCompletedRef);
    private string _statusMessage = "";
    private string _lastCompletedRef = "";

    private bool _isOffline;
    private int _pendingSaleCount;

    /// <summary>
    /// Offline state changes the banner, the connection indicator and which commands are enabled,
    /// so all of these are re-raised.
    /// </summary>
    public bool IsOffline { get => _isOffline; private set { if (SetProperty(ref _isOffline, value)) { OnPropertyChanged(nameof(OfflineBanner)); OnPropertyChanged(nameof(ShowOfflineBanner)); RaiseConnectionStatus(); CommandManager.InvalidateRequerySuggested(); } } }
    public int PendingSaleCount { get => _pendingSaleCount; private set { if (SetProperty(ref _pendingSaleCount, value)) { OnPropertyChanged(nameof(OfflineBanner)); OnPropertyChanged(nameof(ShowOfflineBanner)); RaiseConnectionStatus(); CommandManager.InvalidateRequerySuggested(); } } }

    /// <summary>
    /// Captions of background jobs still running; the connection indicator shows the most recently
    /// started one.
    /// </summary>
    private readonly List<string> _backgroundJobs = [];

    /// <summary>
    /// Registers the caption for the duration of the work and always removes it, even when the work
    /// throws; List.Remove drops the first equal caption, so two jobs with the same caption still
    /// leave one entry while either runs.
    /// </summary>
    private async Task<T> TrackAsync<T>(string caption, Func<Task<T>> work)
    {
        _backgroundJobs.Add(caption);
        RaiseConnectionStatus();
        try { return await work(); }
        finally { _backgroundJobs.Remove(caption); RaiseConnectionStatus(); }
    }

    /// <summary>
    /// Non-generic overload that wraps the work so it can share the generic tracking path.
    /// </summary>
    private Task TrackAsync(string caption, Func<Task> work)
        => TrackAsync<object?>(caption, async () => { await work(); return null; });

    private ConnectionStatus Connection => ConnectionStatus.For(IsOffline, PendingSaleCount, _backgroundJobs.LastOrDefault());

    public string ConnectionStatusLabel => Connection.Label;

    public bool IsSyncing => Connection.Pulse;

    public string ConnectionStatusColor => Connection.Color;

    private void RaiseConnectionStatus()
    {
        OnPropertyChanged(nameof(ConnectionStatusLabel));
        OnPropertyChanged(nameof(ConnectionStatusColor));
        OnPropertyChanged(nameof(IsSyncing));
    }

    public bool ShowOfflineBanner => IsOffline || PendingSaleCount > 0;

    public string OfflineBanner
    {
        get
        {
            // For example, offline with 3 queued sales shows "OFFLINE — cash sales only  ·  3
            // sale(s) waiting to sync"; back online with 3 left shows the syncing message; with
            // none left and online it is empty.
            if (IsOffline)
            {
                var tail = PendingSaleCount > 0 ? $"  ·  {PendingSaleCount} sale(s) waiting to sync" : "";
                return "OFFLINE — cash sales only" + tail;
            }
            return PendingSaleCount > 0
                ? $"Syncing — {PendingSaleCount} offline sale(s) left. Session close unlocks when done."
                : "";
        }
    }

    private bool _isBusy;
    public bool IsBusy { get => _isBusy; set { if (SetProperty(ref _isBusy, value)) { OnPropertyChanged(nameof(ShowBusyVeil)); OnPropertyChanged(nameof(ShowResultsPopup)); CommandManager.InvalidateRequerySuggested(); } } }

    private string _busyCaption = "Working…";
    public string BusyCaption { get => _busyCaption; set => SetProperty(ref _busyCaption, value); }

    /// <summary>
    /// The payment panel and completion modal show their own busy state, so the full veil is
    /// suppressed while either is open.
    /// </summary>
    public bool ShowBusyVeil => IsBusy && !HasPaymentPanel && !HasCompleteOrder;

    public AsyncRelayCommand OpenSessionCommand { get; }
    public AsyncRelayCommand CloseSessionCommand { get; }
    public RelayCommand CompleteSaleCommand { get; }
    public RelayCommand AddRowCommand { get; }
    public RelayCommand RemoveLineCommand { get; }
    public RelayCommand ClearCartCommand { get; }
    public RelayCommand OpenDiscountCommand { get; }
    public RelayCommand OpenCustomerCommand { get; }
    public RelayCommand NewCustomerCommand { get; }
    public RelayCommand OpenHistoryCommand { get; }
    public RelayCommand OpenLastTransactionCommand { get; }
    public RelayCommand RemoveCustomerCommand { get; }
    public RelayCommand RemoveDiscountCommand { get; }
    public RelayCommand OpenLineDiscountCommand { get; }
    public RelayCommand RemoveLineDiscountCommand { get; }
    public RelayCommand EditLineCommand { get; }
    public AsyncRelayCommand LogoutCommand { get; }
    public RelayCommand ToggleClosePanelCommand { get; }
    public RelayCommand ToggleThemeCommand { get; }

    private bool _updateAvailable;
    public bool UpdateAvailable
    {
        get => _updateAvailable;
        private set { if (SetProperty(ref _updateAvailable, value)) { OnPropertyChanged(nameof(UpdateVersionLabel)); CommandManager.InvalidateRequerySuggested(); } }
    }
    public string UpdateVersionLabel
    {
        get
        {
            // For example, staged version "2.4.0" with notes "Fixes" yields "Version 2.4.0 is
            // ready — restart to update", a blank line, then "Fixes"; with no staged version the
            // label is empty.
            var version = _updates.StagedVersion;
            if (version is null) return "";
            var label = "Version " + version + " is ready — restart to update";
            var notes = _updates.StagedNotes?.Trim();
            return string.IsNullOrEmpty(notes) ? label : label + "\n\n" + notes;
        }
    }
    public RelayCommand ApplyUpdateCommand { get; }
    public AsyncRelayCommand ResyncCatalogCommand { get; }

    /// <summary>
    /// UpdateStaged may fire off the UI thread, so the flag is set through the dispatcher.
    /// </summary>
    private void OnUpdateStaged() => _dispatcher.InvokeAsync(() => UpdateAvailable = true);

    /// <summary>
    /// Restarting is allowed only when nothing is in flight: online, no queued sales, an empty cart
    /// and no payment, completion or percent modal open.
    /// </summary>
    private bool CanApplyUpdate() => UpdateAvailable && !IsBusy && !IsOffline && PendingSaleCount == 0
        && Cart.Count == 0 && !HasPaymentPanel && !HasCompleteOrder && !HasPercentPrompt;

    private void ApplyUpdate()
    {
        // Checked again because the command's state can be stale by the time it executes.
        if (!CanApplyUpdate()) return;
        _updates.ApplyAndRestart();
    }

    /// <summary>
    /// Falls back to "User" when there is no user or the full name is empty.
    /// </summary>
    public string UserName => _user?.FullName is { Length: > 0 } n ? n : "User";
    public string UserInitials
    {
        get
        {
            var f = _user?.FirstName ?? "";
            var l = _user?.LastName ?? "";
            // Takes the first letter of the first and last names and uppercases them, so names
            // starting with "m" and "r" give "MR"; with neither name it shows "?".
            var initials = (f.Length > 0 ? f[0].ToString() : "") + (l.Length > 0 ? l[0].ToString() : "");
            return initials.Length > 0 ? initials.ToUpperInvariant() : "?";
        }
    }

    public bool IsDarkTheme
    {
        get => ThemeManager.IsDark(_settings.Settings.Theme);
        set
        {
            // Setting the current value again does nothing; otherwise the setting is saved before
            // the theme is applied so the choice survives a restart.
            var newTheme = value ? "dark" : "light";
            if (_settings.Settings.Theme == newTheme) return;
            _settings.Settings.Theme = newTheme;
            _settings.Save();
            ThemeManager.Apply(value);
            OnPropertyChanged(nameof(IsDarkTheme));
        }
    }

    /// <summary>
    /// Run once after login: it loads tender methods and this cashier's open session, caches both
    /// for offline resume, then either lists terminals (no session) or syncs prices and the
    /// catalog. A network failure falls back to the cached session, and the finally step tries to
    /// restore a stashed cart.
    /// </summary>
    public async Task InitializeAsync(ApiUser user)
    {
        _userId = user.Id;
        _user = user;
        OnPropertyChanged(nameof(UserName));
        OnPropertyChanged(nameof(UserInitials));

        BusyCaption = "Loading the register…";
        IsBusy = true;
        StatusMessage = "";
        LastCompletedRef = "";
        // Read from the local queue first, so queued offline sales show up even before the server
        // is contacted.
        PendingSaleCount = _offline.PendingCount();
        _settings.ApplyTenantPreferences(user.Tenant);

        // Loads the last saved catalog so searching works immediately, before or without a network
        // sync.
        _catalogSync.LoadFromDisk();

        try
        {
            var methods = await _api.GetPaymentMethodsAsync();
            _paymentMethods = methods.ToList();
            // Prefers an active cash method, falling back to any cash method so an inactive cash
            // method is still used for offline tender.
            _cashMethod = methods.FirstOrDefault(m => m.Type == "cash" && m.IsActive) ?? methods.FirstOrDefault(m => m.Type == "cash");

            var open = await _api.GetSessionsAsync("open");
            // Only a session owned by this cashier and still marked open is resumed; another
            // cashier's open session is ignored.
            Session = open.Data.FirstOrDefault(s => s.CashierId == _userId && s.Status == "open");
            // These cache entries are what TryResumeOffline reads if a later start cannot reach
            // the server.
            CacheKv("user", user);
            if (_cashMethod != null) CacheKv("cash_method", _cashMethod);
            CacheKv("payment_methods", _paymentMethods);
            if (Session == null)
            {
                await LoadTerminalsAsync();
            }
            else
            {
                CacheKv("session", Session);
                // The skeleton is shown only if there is no local catalog at all; with a saved
                // catalog the sync runs without blocking the screen.
                IsCatalogLoading = _catalogSync.Products.Count == 0;
                await SyncPriceSnapshotAsync();
                // If the POS or order default price levels changed since the catalog was last
                // synced, a full resync is forced so tier prices match the new defaults; otherwise
                // a normal incremental sync runs. Both are started without awaiting.
                if (PricingDefaultsChangedSinceCatalogSync())
                    _ = EnsureCatalogMatchesPricingAsync();
                else
                    _ = RunInitialCatalogSyncAsync();
                StatusMessage = IdleStatusMessage;
            }
        }
        catch (SeldarixApiException ex)
        {
            StatusMessage = ex.Message;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Without a cached session there is nothing to resume, so the network error is shown
            // instead.
            if (!TryResumeOffline())
                StatusMessage = "Cannot reach the server and no cached session to resume: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
            // Runs after IsBusy is cleared and whether or not loading failed; the stash is
            // restored only if a session ended up open.
            TryRestoreStashedCart();
        }
    }

    /// <summary>
    /// Saves the cart, customer, walk-in name and transaction discount together with the user,
    /// branch and price snapshot, so a later start can check whether the stash belongs to it; an
    /// empty cart stores nothing.
    /// </summary>
    private void StashCart()
    {
        if (Cart.Count == 0) return;
        CacheKv("stashed_cart", new StashedCart
        {
            UserId = _userId ?? "",
            BranchId = _api.Context.BranchId,
            PriceSnapshotId = _priceSnapshotId,
            Lines = Cart.Select(c => c.Line).ToList(),
            Customer = SelectedCustomer,
            WalkInName = WalkInName,
            Discount = AppliedDiscount,
            DiscountIdNumber = DiscountIdNumber,
            DiscountApprovedBy = DiscountApprovedBy,
            StashedAt = DateTimeOffset.UtcNow,
        });
    }

    private void TryRestoreStashedCart()
    {
        var stashed = ReadKv<StashedCart>("stashed_cart");
        if (stashed is null) return;
        // The stash is read but kept when no session is open, so it can still be restored after
        // the cashier opens one.
        if (!HasOpenSession) return; // no session yet — keep the stash until one is open
        // Removed before the claim check, so a stash that fails the user, branch and time check is
        // discarded rather than retried.
        _offline.RemoveValue("stashed_cart");
        if (!stashed.IsClaimableBy(_userId ?? "", _api.Context.BranchId, DateTimeOffset.UtcNow)) return;

        foreach (var line in stashed.Lines)
        {
            // Restored lines are built from the saved line alone, with no product row, so they are
            // not repriced by customer changes and cannot be opened for editing.
            var vm = new CartLineViewModel(line);
            vm.QtyChanged += RaiseTotals;
            Cart.Add(vm);
        }
        // Assigned to the backing field to skip the setter, so restoring does not reprice the
        // stashed lines or start a credits prefetch.
        _selectedCustomer = stashed.Customer;
        OnPropertyChanged(nameof(HasCustomer));
        OnPropertyChanged(nameof(CustomerName));
        OnPropertyChanged(nameof(CustomerCreditText));
        ApplyAccentForCustomer();
        WalkInName = stashed.WalkInName ?? "";
        AppliedDiscount = stashed.Discount;
        DiscountIdNumber = stashed.DiscountIdNumber;
        DiscountApprovedBy = stashed.DiscountApprovedBy;
        RaiseTotals();
        CommandManager.InvalidateRequerySuggested();
        // A different snapshot id than the current one means prices may have moved since the cart
        // was built, so the cashier is warned to check each line.
        StatusMessage = stashed.PriceSnapshotId == _priceSnapshotId
            ? $"Restored your cart from the interrupted session ({Cart.Count} line(s))."
            : $"Restored your cart ({Cart.Count} line(s)) — prices have changed since it was " +
              "built. Check each line before taking payment.";
    }

    /// <summary>
    /// Cache writes are best effort: serialization or storage errors are dropped and the value is
    /// simply not cached.
    /// </summary>
    private void CacheKv<T>(string key, T value)
    {
        try
        {
            _offline.SetValue(key, JsonSerializer.Serialize(value, ApiJson.Options));
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Returns null for a missing key, unreadable JSON or a storage error, so callers handle all
    /// three as "no cached value".
    /// </summary>
    private T? ReadKv<T>(string key) where T : class
    {
        try
        {
            var json = _offline.GetValue(key);
            return json is null ? null : JsonSerializer.Deserialize<T>(json, ApiJson.Options);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Rebuilds an offline register from the cached session, cash method, payment methods and
    /// snapshot id; it returns false when no session was cached, and then the register stays
    /// without a session.
    /// </summary>
    private bool TryResumeOffline()
    {
        var cachedSession = ReadKv<PosSession>("session");
        if (cachedSession is null)
        {
            return false;
        }

        Session = cachedSession;

        // Values loaded from the server in this run are kept; the cache only fills what is still
        // missing.
        _cashMethod ??= ReadKv<PaymentMethod>("cash_method");
        if (_paymentMethods.Count == 0)
            _paymentMethods = ReadKv<List<PaymentMethod>>("payment_methods") ?? [];

        _priceSnapshotId = _offline.GetValue("snapshot_id");

        PendingSaleCount = _offline.PendingCount();
        IsOffline = true;
        StatusMessage = "Resumed offline. Cash sales only — everything queues and syncs when the network returns.";
        return true;
    }

    /// <summary>
    /// Shared by the online and offline sale paths; both pass a transaction whose number is the
    /// server number or the offline reference.
    /// </summary>
    private void FinishSale(PosTransaction txn)
    {
        CompleteOrder?.MarkCompletedSale(txn.TransactionNo ?? "", txn.ChangeGiven);
        PrintReceiptIfEnabled(txn, SalesChannel.Pos);
    }

    private void CacheTransaction(
        PosTransaction txn,
        string kind,
        bool synced,
        string? idempotencyKey,
        string? customerName,
        DeliveryReceiptModel? delivery = null,
        Invoice? invoice = null)
    {
        try
        {
            // The transaction, and the delivery receipt and invoice if present, are saved as JSON
            // so history can reprint them later.
            _offline.SaveTransaction(
                txn.TransactionNo ?? "", kind, idempotencyKey, customerName,
                txn.TotalAmount, synced,
                JsonSerializer.Serialize(txn, ApiJson.Options),
                UserName,
                delivery is null ? null : JsonSerializer.Serialize(delivery, ApiJson.Options),
                invoice is null ? null : JsonSerializer.Serialize(invoice, ApiJson.Options));
            // Set only after the save succeeds, so "open last transaction" never points at a
            // transaction missing from history.
            LastCompletedRef = txn.TransactionNo ?? "";
        }
        catch (Exception)
        {
        }
    }

    private void PrintReceiptIfEnabled(PosTransaction txn, SalesChannel channel, bool cashSale = true)
    {
        var settings = _settings.Settings;
        if (!settings.AutoPrintReceiptOnSale) return;

        var profile = channel == SalesChannel.Order
            ? _settings.OrderReceiptPrinter
            : _settings.PosReceiptPrinter;

        // Header choice is offered only for POS receipts and only when the setting allows it.
        bool offerHeaderChoice = channel == SalesChannel.Pos && settings.OfferPosHeaderChoice;

        // A printer picker is shown when a header choice is offered, or when the cashier is asked
        // after every sale and more than one printer exists; in either case at least one printer
        // must be configured. For example, asking after sale with a single printer prints straight
        // to the POS profile.
        if ((offerHeaderChoice || (settings.AskPrinterAfterSale && settings.Printers.Count > 1)) && settings.Printers.Count > 0)
        {
            var picker = new PrinterPickerViewModel(txn.TransactionNo, settings.Printers, profile, offerHeaderChoice);
            if (offerHeaderChoice)
            {
                picker.IncludeHeader = settings.ShowReceiptHeader;
                picker.HeaderChoiceNote = "Off prints the receipt with no company or branch name at the top.";
            }

            picker.Confirmed = profile2 =>
            {
                PrinterPicker = null;
                // The header override is passed only when the picker offered the choice; otherwise
                // null leaves the printer's own header setting in effect.
                PrintReceiptTo(txn, profile2, cashSale, offerHeaderChoice ? picker.IncludeHeader : null);
            };
            picker.Skipped = () =>
            {
                PrinterPicker = null;
                StatusMessage += "  (Receipt not printed.)";
            };
            PrinterPicker = picker;
        }
        else
        {
            PrintReceiptTo(txn, profile, cashSale);
        }
    }

    private void PrintReceiptTo(PosTransaction txn, PrinterProfile? profile, bool cashSale = true,
        bool? showHeaderOverride = null)
    {
        try
        {
            // With no printer profile the receipt goes to the printer service's default target; a
            // profile routes it to that printer.
            if (profile is null)
                _printer.PrintReceipt(txn, cashSale);
            else
                _printer.PrintReceipt(txn, cashSale, profile, showHeaderOverride);
        }
        catch (Exception ex)
        {
            // Print failures are appended to the status line instead of replacing the sale's
            // completion message.
            StatusMessage += "  (Receipt not printed: " + ex.Message + ")";
        }
    }

    /// <summary>
    /// On any failure the snapshot id is cleared, so the next sale is sent without a snapshot id
    /// rather than with an old one.
    /// </summary>
    private async Task SyncPriceSnapshotAsync()
    {
        try
        {
            var snapshot = await TrackAsync("Updating prices…", () => _api.GetPriceSnapshotAsync());
            _priceSnapshotId = snapshot.Id;
            _offline.SetValue("snapshot_id", snapshot.Id);
        }
        catch (Exception)
        {
            _priceSnapshotId = null;
        }
    }

    /// <summary>
    /// Called after a price-drift rejection: it refreshes the snapshot and catalog, then returns a
    /// message naming the lines whose cart price no longer matches, or null when the cart is
    /// current and the sale can be retried as is.
    /// </summary>
    private async Task<string?> RepriceAfterDriftAsync()
    {
        await SyncPriceSnapshotAsync();
        await TrackAsync("Updating catalog…", () => _catalogSync.SyncAsync());

        var stale = PriceDriftCheck.StaleLines(Cart.Select(c => c.Line), _catalogSync.Products);
        if (stale.Count == 0) return null;

        // Names are de-duplicated, so two lines of the same product are listed once.
        var names = string.Join(", ", stale.Select(l => l.Name).Distinct());
        return $"Prices changed for {names}. Remove and re-add the line(s) at the current price, then tender again.";
    }

    private async Task ForceResyncCatalogAsync()
    {
        BusyCaption = "Re-syncing catalog…";
        IsBusy = true;
        StatusMessage = "";
        LastCompletedRef = "";
        try
        {
            // Preferences are refreshed without their own catalog sync because a forced resync
            // follows right after.
            await RefreshTenantPreferencesAsync(syncCatalogIfChanged: false);
            await RefreshSelectedCustomerAsync();
            var ok = await TrackAsync("Updating catalog…", () => _catalogSync.ForceResyncAsync());
            if (ok)
            {
                // Recording the signature after a successful resync stops the next start from
                // forcing another full resync.
                _settings.Settings.CatalogPricingSignature = CurrentPricingSignature();
                _settings.Save();
                RepriceCartForCustomer();
            }
            StatusMessage = ok
                ? $"Catalog re-synced — {_catalogSync.Products.Count} products refreshed."
                : "Catalog re-sync failed. Check the connection and try again.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// For example, POS level "L1" and order level "L2" give "L1|L2"; a missing POS level gives
    /// "|L2".
    /// </summary>
    private string CurrentPricingSignature() =>
        _settings.Settings.PosDefaultPriceLevelId + "|" + _settings.Settings.OrderDefaultPriceLevelId;

    private bool PricingDefaultsChangedSinceCatalogSync() =>
        CurrentPricingSignature() != _settings.Settings.CatalogPricingSignature;

    /// <summary>
    /// Checked again on entry because this also runs from the periodic preference refresh, where
    /// defaults often have not changed.
    /// </summary>
    private async Task EnsureCatalogMatchesPricingAsync()
    {
        if (!PricingDefaultsChangedSinceCatalogSync()) return;
        IsCatalogLoading = _catalogSync.Products.Count == 0;
        try
        {
            var ok = await TrackAsync("Updating catalog…", () => _catalogSync.ForceResyncAsync());
            if (ok)
            {
                _settings.Settings.CatalogPricingSignature = CurrentPricingSignature();
                _settings.Save();
                RepriceCartForCustomer();
            }
        }
        finally
        {
            IsCatalogLoading = false;
        }
    }

    /// <summary>
    /// Only a change in the customer's preferred price level replaces the selection, because
    /// assigning SelectedCustomer reprices the cart and restarts the credits prefetch.
    /// </summary>
    private async Task RefreshSelectedCustomerAsync()
    {
        var current = SelectedCustomer;
        if (current is null || IsOffline) return;
        try
        {
            var refreshed = (await _api.GetCustomerAsync(current.Id)).Data;
            if (refreshed.PreferredPriceLevelId != current.PreferredPriceLevelId)
                SelectedCustomer = refreshed;
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// A rejection counts as stale catalog when a validation error key points at an item's product,
    /// batch or variant id, for example "items.2.product_batch_id".
    /// </summary>
    private static bool IsStaleCatalogRejection(SeldarixApiException ex)
    {
        var errors = ex.ValidationErrors;
        return errors is { Count: > 0 } && errors.Keys.Any(k =>
            k.StartsWith("items.", StringComparison.Ordinal) &&
            (k.EndsWith(".product_id", StringComparison.Ordinal) ||
             k.EndsWith(".product_batch_id", StringComparison.Ordinal) ||
             k.EndsWith(".variant_id", StringComparison.Ordinal)));
    }

    /// <summary>
    /// After a full resync, it classifies the payload's product, variant and batch ids against the
    /// fresh catalog. It returns a message naming products that no longer exist, or clears batch
    /// ids that no longer exist from both the payload and the cart lines, returning null so the
    /// caller retries.
    /// </summary>
    private async Task<string?> ResyncAndRemapCartAsync(CreateTransactionRequest payload)
    {
        await TrackAsync("Updating catalog…", () => _catalogSync.ForceResyncAsync());

        var result = StaleCatalogCheck.Classify(
            payload.Items.Select(i => (i.ProductId, i.VariantId, i.ProductBatchId)),
            _catalogSync.Products);

        if (!result.CanRetry)
        {
            var names = string.Join(", ", Cart
                .Where(c => result.MissingProductIds.Contains(c.Line.ProductId))
                .Select(c => c.Line.Name).Distinct());
            return $"Removed from the catalog: {names}. Delete and re-add these line(s) from the product list, then tender again.";
        }

        foreach (var deadBatchId in result.BatchIdsToClear)
        {
            foreach (var item in payload.Items.Where(i => i.ProductBatchId == deadBatchId))
                item.ProductBatchId = null;
            foreach (var vm in Cart.Where(c => c.Line.BatchId == deadBatchId))
            {
                // Clearing the lot and expiry with the batch keeps the cart line from showing
                // details of a batch that no longer exists.
                vm.Line.BatchId = null;
                vm.Line.LotNumber = null;
                vm.Line.ExpiryDate = null;
            }
        }

        return null;
    }

    /// <summary>
    /// Refreshes branches first, so the API context points at the selected branch before its
    /// terminals are fetched.
    /// </summary>
    private async Task LoadTerminalsAsync()
    {
        await LoadBranchesAsync();

        var terminals = await _api.GetTerminalsAsync();
        // Open sessions are only used to mark terminals as in use; if they cannot be loaded, every
        // terminal shows as free.
        var openSessions = await GetOpenSessionsForStatusAsync();

        Terminals.Clear();
        foreach (var t in terminals.Data)
        {
            ApplyTerminalStatus(t, openSessions);
            Terminals.Add(t);
        }
        // Prefers the terminal saved from the last opened session, falling back to the first
        // terminal.
        SelectedTerminal = Terminals.FirstOrDefault(t => t.Id == _settings.Settings.TerminalId) ?? Terminals.FirstOrDefault();
    }

    private async Task<IReadOnlyList<PosSession>> GetOpenSessionsForStatusAsync()
    {
        try
        {
            return (await _api.GetSessionsAsync("open")).Data;
        }
        catch (Exception)
        {
            return [];
        }
    }

    private void ApplyTerminalStatus(PosTerminal terminal, IReadOnlyList<PosSession> openSessions)
    {
        var openSession = openSessions.FirstOrDefault(s => s.TerminalId == terminal.Id);
        terminal.IsInUse = openSession != null;
        // InUseByMe lets the screen tell the cashier's own open session apart from another
        // cashier's.
        terminal.InUseByMe = openSession != null && openSession.CashierId == _userId;
        terminal.InUseBy = openSession?.Cashier?.FullName;
    }

    /// <summary>
    /// Branches load once per view model, and only for users with the branches.read permission.
    /// </summary>
    private async Task LoadBranchesAsync()
    {
        if (_user?.HasPermission("branches.read") != true) return;

        if (Branches.Count > 0) return;

        try
        {
            var branches = await _api.GetBranchesAsync();
            Branches.Clear();
            foreach (var b in branches.Data) Branches.Add(b);
        }
        catch (SeldarixApiException)
        {
            // On an API error the branch list is left as it was, but the finally block still
            // re-raises the selector visibility.
            return;
        }
        finally
        {
            OnPropertyChanged(nameof(ShowBranchSelector));
        }

        // Selecting in code under the suppress flag keeps this initial choice from calling
        // SwitchBranch.
        _suppressBranchSwitch = true;
        SelectedBranch = Branches.FirstOrDefault(b => b.Id == _api.Context.BranchId) ?? Branches.FirstOrDefault();
        _suppressBranchSwitch = false;
    }

    /// <summary>
    /// Retargets the API context and persists the branch's name and address so printed documents
    /// and the session label follow the new branch.
    /// </summary>
    private void SwitchBranch(ApiBranch branch)
    {
        _api.Context.BranchId = branch.Id;

        var s = _settings.Settings;
        s.BranchId = branch.Id;
        s.BranchName = branch.Name;
        s.BranchAddress1 = branch.AddressLine1 ?? "";
        s.BranchAddress2 = branch.AddressLine2 ?? "";
        s.BranchCity = branch.City ?? "";
        s.BranchPhone = branch.Phone ?? "";
        _settings.Save();

        OnPropertyChanged(nameof(SessionLabel));
        _ = ReloadTerminalsForBranchAsync();
    }

    private async Task ReloadTerminalsForBranchAsync()
    {
        try
        {
            var terminals = await _api.GetTerminalsAsync();
            var openSessions = await GetOpenSessionsForStatusAsync();
            Terminals.Clear();
            foreach (var t in terminals.Data)
            {
                ApplyTerminalStatus(t, openSessions);
                Terminals.Add(t);
            }
            // After a branch switch the saved terminal id belongs to the old branch, so selection
            // simply falls back to the first terminal.
            SelectedTerminal = Terminals.FirstOrDefault();
        }
        catch (SeldarixApiException ex)
        {
            StatusMessage = ex.Message;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            StatusMessage = "Cannot reach the server: " + ex.Message;
        }
    }

    /// <summary>
    /// Opens a session on the selected terminal with the parsed opening float, saves that terminal
    /// for the next start, caches the session for offline resume, then syncs prices and starts the
    /// catalog sync.
    /// </summary>
    private async Task OpenSessionAsync()
    {
        if (SelectedTerminal is null) return;

        BusyCaption = "Opening session…";
        IsBusy = true;
        StatusMessage = "";
        LastCompletedRef = "";
        try
        {
            var opening = ParseMoney(OpeningCashText);
            var session = await _api.OpenSessionAsync(SelectedTerminal.Id, opening);
            Session = session;
            _settings.Settings.TerminalId = SelectedTerminal.Id;
            _settings.Save();
            CacheKv("session", Session);
            IsCatalogLoading = _catalogSync.Products.Count == 0;
            await SyncPriceSnapshotAsync();
            _ = RunInitialCatalogSyncAsync();
            StatusMessage = "Session " + Session.SessionNo + " opened.";
        }
        catch (SeldarixApiException ex)
        {
            StatusMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task CloseSessionAsync()
    {
        if (Session is null) return;

        // The pending count is re-read from the queue so the check sees sales queued or drained
        // since the last update.
        PendingSaleCount = _offline.PendingCount();
        if (IsOffline || PendingSaleCount > 0)
        {
            CloseSummary = IsOffline
                ? "Cannot close while offline — reconnect first so queued sales can sync."
                : $"Cannot close yet — {PendingSaleCount} offline sale(s) still syncing.";
            return;
        }

        BusyCaption = "Closing session…";
        IsBusy = true;
        try
        {
            // The counted cash is parsed from text, so an empty or unreadable entry closes with 0
            // counted.
            var closed = (await _api.CloseSessionAsync(Session.Id, ParseMoney(ClosingCashText))).Data;
            CloseSummary = $"Session {closed.SessionNo} closed.\n" +
                           $"Expected cash: {closed.ExpectedCash:N2}   Counted: {closed.ClosingCash:N2}   Variance: {closed.CashVariance:N2}";
            Session = null;
            // The cached session is dropped so a later offline start cannot resume a closed
            // session.
            _offline.RemoveValue("session");
            ClearCart();
            ClosingCashText = "";
            await LoadTerminalsAsync();
        }
        catch (SeldarixApiException ex)
        {
            CloseSummary = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Waits 150 ms and cancels the previous pending search, so fast typing runs only the last
    /// term. Terms shorter than MinSearchLength clear the results.
    /// </summary>
    private async Task DebouncedSearchAsync(string term)
    {
        _searchCts?.Cancel();
        var cts = new CancellationTokenSource();
        _searchCts = cts;

        try
        {
            await Task.Delay(TimeSpan.FromMilliseconds(150), cts.Token);

            if (string.IsNullOrWhiteSpace(term) || term.Trim().Length < MinSearchLength)
            {
                SearchResults.Clear();
                return;
            }

            IsSearching = true;
            SearchLocalCatalog(term.Trim());
        }
        catch (OperationCanceledException)
        {
            // newer keystroke superseded this search — ignore
        }
        finally
        {
            // Only the newest search may clear IsSearching; a cancelled older search reaching its
            // finally must not hide the spinner of the one that replaced it.
            if (ReferenceEquals(_searchCts, cts))
                IsSearching = false;
        }
    }

    private void SearchLocalCatalog(string term)
    {
        var tokens = CatalogSearch.Tokenize(term);
        // At most 40 matching products are taken; variant products expand to one row per variant,
        // so more rows can appear.
        var hits = _catalogSync.Products.Where(p => CatalogSearch.Matches(p, tokens)).Take(40);
        SearchResults.Clear();
        foreach (var r in FlattenProducts(hits, _settings.Settings.AllowLowStockOrdering, _user?.HasModule("price_levels") ?? true)) SearchResults.Add(r);
    }

    private readonly record struct ResolvedLine(
        string? BatchId, string Unit, string SellUom, decimal PackSize,
        string? LotNumber, DateTime? ExpiryDate,
        decimal UnitPrice, string? PriceLevelId, string? PriceLevelName,
        decimal? MaxQty, bool IsPriceOverride);

    /// <summary>
    /// Turns catalog products into pickable rows: one row per variant for variant products,
    /// otherwise one row per product.
    /// </summary>
    internal static IEnumerable<ProductRow> FlattenProducts(
        IEnumerable<PosProduct> products, bool allowOversell, bool hasPriceLevels = true)
    {
        foreach (var p in products)
        {
            // A product is treated as VAT-inclusive whenever it has a positive tax rate; a missing
            // tax rate counts as zero.
            bool vatInclusive = (p.TaxRate?.Rate ?? 0m) > 0m;

            if (p.ClickType == "variant")
            {
                foreach (var variant in p.Variants)
                {
                    // The first batch stands for the row's default lot and expiry and for its
                    // stock cap.
                    var batch = variant.Batches.FirstOrDefault();
                    // For variant rows the detail uses the first non-null code from variant
                    // barcode, variant SKU, product barcode and product SKU.
                    yield return new ProductRow
                    {
                        Display = $"{p.Name} — {variant.Name}",
                        Detail = BuildDetail(variant.Barcode ?? variant.Sku ?? p.Barcode ?? p.Sku, variant.AvailableStock, p.BaseUnit, batch),
                        Sku = variant.Sku ?? p.Sku,
                        Price = variant.Price,
                        ProductId = p.Id,
                        VariantId = variant.Id,
                        BatchId = variant.PoolBatchId ?? batch?.Id,
                        Unit = p.BaseUnit,
                        LotNumber = batch?.LotNumber,
                        ExpiryDate = batch?.ExpiryDate,
                        MaxQty = allowOversell || !variant.HasBatches || batch is null ? null : batch.RemainingQuantity,
                        TrackBatches = p.TrackBatches,
                        AvailableStock = variant.AvailableStock,
                        IsVatInclusive = vatInclusive,
                        Tiers = Tiers(variant.PriceTiers, variant.Price, hasPriceLevels),
                        Batches = variant.Batches,
                        PackUnit = p.PurchasePackUnit,
                        PackSize = p.PurchasePackSize ?? 1m,
                    };
                }
            }
            else
            {
                // For a plain product the first batch is the default, and its pool batch id, if
                // any, takes priority as the row's batch.
                var batch = p.Batches.FirstOrDefault();
                yield return new ProductRow
                {
                    Display = p.Name,
                    Detail = BuildDetail(p.Barcode ?? p.Sku, p.TotalStock, p.BaseUnit, batch),
                    Sku = p.Sku,
                    Price = p.Price,
                    ProductId = p.Id,
                    BatchId = p.PoolBatchId ?? batch?.Id,
                    Unit = p.BaseUnit,
                    LotNumber = batch?.LotNumber,
                    ExpiryDate = batch?.ExpiryDate,
                    MaxQty = allowOversell || !p.TrackBatches || batch is null ? null : batch.RemainingQuantity,
                    TrackBatches = p.TrackBatches,
                    AvailableStock = p.TotalStock,
                    IsVatInclusive = vatInclusive,
                    Tiers = Tiers(p.PriceTiers, p.Price, hasPriceLevels),
                    Batches = p.Batches,
                    PackUnit = p.PurchasePackUnit,
                    PackSize = p.PurchasePackSize ?? 1m,
                };
            }
        }
    }

    /// <summary>
    /// When the product has no tiers or the price levels module is off, a single default tier at
    /// the base price is substituted, so tier selection always has something to pick.
    /// </summary>
    private static IReadOnlyList<PosPriceTier> Tiers(List<PosPriceTier> tiers, decimal price, bool hasPriceLevels) =>
        tiers.Count > 0 && hasPriceLevels ? tiers : [new PosPriceTier { Name = "Base selling price", Price = price, IsDefault = true }];

    /// <summary>
    /// For example, SKU "AB12", stock 12.5 in "pcs" and lot "L7" give "AB12  ·  Stock: 12.5 pcs  ·
    /// Lot L7"; a missing SKU or lot is left out.
    /// </summary>
    private static string BuildDetail(string? sku, decimal stock, string unit, PosBatch? batch)
    {
        var parts = new List<string>();
        if (!string.IsNullOrEmpty(sku)) parts.Add(sku);
        parts.Add($"Stock: {stock:0.###} {unit}".Trim());
        if (batch?.LotNumber is { } lot) parts.Add("Lot " + lot);
        return string.Join("  ·  ", parts);
    }

    /// <summary>
    /// A search text that exactly matches a barcode is treated as a scan, so it is added directly
    /// even when advanced add is always on.
    /// </summary>
    public void AddFirstResult() => AddResult(
        SearchResults.FirstOrDefault(),
        BarcodeMatch.IsExact(SearchText, _catalogSync.Products));

    /// <summary>
    /// Adds a row at the default quantity and tier and clears the search, unless advanced add must
    /// be prompted first.
    /// </summary>
    public void AddResult(ProductRow? row, bool isScan = false)
    {
        if (row is null) return;

        if (ShouldPromptAdvancedAdd(isScan))
        {
            OpenAdvancedAdd(row);
            return;
        }

        AddRow(row);
        ClearSearch();
    }

    /// <summary>
    /// Unlike AddResult this keeps the search text and results, so several rows can be picked from
    /// one search.
    /// </summary>
    private void AddPicked(ProductRow row)
    {
        if (ShouldPromptAdvancedAdd(false))
        {
            OpenAdvancedAdd(row);
            return;
        }
        AddRow(row);
    }

    private bool ShouldPromptAdvancedAdd(bool isScan) =>
        !isScan && _settings.Settings.AlwaysUseAdvancedAdd && !HasAdvancedAdd;

    public void ClearSearch()
    {
        SearchText = "";
        SearchResults.Clear();
    }

    private void AddRow(ProductRow row)
    {
        AddRow(row, 1m, FastPathTier(row), null);
    }

    private PosPriceTier? FastPathTier(ProductRow row) => LineOpeningTier(row);

    /// <summary>
    /// Merges into an existing line with the same product, variant, resolved batch and selling
    /// unit; otherwise it creates a new line with the quantity capped at the resolved maximum.
    /// </summary>
    private CartLineViewModel AddRow(ProductRow row, decimal qty, PosPriceTier? tier, PosBatch? batch,
        decimal? customPrice = null, string sellUom = "base", decimal packSize = 1m)
    {
        var resolved = ResolveLine(row, tier, batch, customPrice, sellUom, packSize);

        var existing = Cart.FirstOrDefault(c =>
            CartMath.IsSameLine(c.Line, row.ProductId, row.VariantId, resolved.BatchId, sellUom));
        CartLineViewModel target;
        if (existing != null)
        {
            existing.AddAt(qty, resolved.UnitPrice, resolved.PriceLevelId, resolved.PriceLevelName,
                customPrice.HasValue);
            // The row is refreshed on merge so later edits and repricing use the newest catalog
            // data.
            existing.Source = row;
            target = existing;
        }
        else
        {
            var vm = new CartLineViewModel(new CartLine
            {
                ProductId = row.ProductId,
                VariantId = row.VariantId,
                BatchId = resolved.BatchId,
                Name = row.Display,
                Unit = resolved.Unit,
                SellUom = resolved.SellUom,
                PackSize = resolved.PackSize,
                LotNumber = resolved.LotNumber,
                ExpiryDate = resolved.ExpiryDate,
                Qty = CartMath.CapQty(qty, resolved.MaxQty),
                UnitPrice = resolved.UnitPrice,
                PriceLevelId = resolved.PriceLevelId,
                PriceLevelName = resolved.PriceLevelName,
                MaxQty = resolved.MaxQty,
                IsVatInclusive = row.IsVatInclusive,
                IsPriceOverride = resolved.IsPriceOverride,
            });
            vm.Source = row;
            // Each line's quantity changes re-raise the totals; RemoveLine and ClearCart detach
            // this handler again.
            vm.QtyChanged += RaiseTotals;
            Cart.Add(vm);
            target = vm;
        }
        // The sale key is created with the first line and survives later additions, so retries of
        // one sale keep the same idempotency key.
        _saleKey ??= Guid.NewGuid().ToString();
        SelectedLine = target;
        RaiseTotals();

        return target;
    }

    /// <summary>
    /// Resolves price, stock cap, unit and lot for a line. A custom price wins; otherwise the tier
    /// price is used as is; without a tier the row price is multiplied by the pack size, for
    /// example 5.00 × 12 = 60.00.
    /// </summary>
    private ResolvedLine ResolveLine(ProductRow row, PosPriceTier? tier, PosBatch? batch,
        decimal? customPrice, string sellUom, decimal packSize)
    {
        bool sellPack = sellUom == "pack";

        decimal unitPrice = customPrice ?? (tier?.Price ?? row.Price * (sellPack ? packSize : 1m));
        // No cap when oversell is allowed; otherwise the chosen batch's remaining quantity, or the
        // row's own cap.
        decimal? maxQty = _settings.Settings.AllowLowStockOrdering ? null
            : (batch != null ? batch.RemainingQuantity : row.MaxQty);
        // Pack lines convert the base-unit cap to a pack count through CartMath.PackCeiling.
        if (sellPack && maxQty.HasValue) maxQty = CartMath.PackCeiling(maxQty, packSize);

        string? priceLevelId = LinePriceLevel.For(tier, customPrice.HasValue, HasCustomer);
        string? priceLevelName = priceLevelId == null ? null : tier!.Name;

        // An explicitly chosen batch overrides the row's default batch, lot and expiry.
        return new ResolvedLine(
            BatchId: batch?.Id ?? row.BatchId,
            Unit: sellPack ? row.PackUnit : row.Unit,
            SellUom: sellUom,
            PackSize: sellPack ? packSize : 1m,
            LotNumber: batch?.LotNumber ?? row.LotNumber,
            ExpiryDate: batch?.ExpiryDate ?? row.ExpiryDate,
            UnitPrice: unitPrice,
            PriceLevelId: priceLevelId,
            PriceLevelName: priceLevelName,
            MaxQty: maxQty,
            IsPriceOverride: customPrice.HasValue);
    }

    private void RemoveLine(CartLineViewModel line)
    {
        line.QtyChanged -= RaiseTotals;
        Cart.Remove(line);
        // If the removed line was selected, selection moves to the last remaining line, or null on
        // an empty cart.
        if (ReferenceEquals(SelectedLine, line)) SelectedLine = Cart.LastOrDefault();
        RaiseTotals();
    }

    private void ClearCartRequested()
    {
        // The confirmation hook receives the line count; without a hook the cart is cleared
        // without asking.
        if (ConfirmClearCart != null && !ConfirmClearCart(Cart.Count)) return;
        ClearCart();
    }

    public Func<int, bool>? ConfirmClearCart;

    private void ClearCart()
    {
        // Handlers are detached before clearing so removed lines no longer raise totals.
        foreach (var c in Cart) c.QtyChanged -= RaiseTotals;
        Cart.Clear();
        SelectedLine = null;
        _saleKey = null;
        // A payment panel already marked done stays open, so it can still show its final state.
        if (PaymentPanel?.IsDone != true) PaymentPanel = null;
        DiscountPicker = null;
        // Clearing the customer goes through the setter, which also resets the accent, channel
        // labels and credit prefetch.
        SelectedCustomer = null;
        WalkInName = "";
        CustomerPicker = null;
        CreateCustomer = null;
        RemoveDiscount();
    }

    private void RaiseTotals()
    {
        OnPropertyChanged(nameof(Subtotal)); OnPropertyChanged(nameof(SubtotalText));
        OnPropertyChanged(nameof(Total)); OnPropertyChanged(nameof(TotalText));
        OnPropertyChanged(nameof(DiscountAmount)); OnPropertyChanged(nameof(DiscountAmountText));
        OnPropertyChanged(nameof(HasDiscount)); OnPropertyChanged(nameof(DiscountLabel));
        OnPropertyChanged(nameof(LineCountText)); OnPropertyChanged(nameof(TotalQuantityText));
        OnPropertyChanged(nameof(HasCartLines)); OnPropertyChanged(nameof(PricingLabel));
        OnPropertyChanged(nameof(HasPricingLabel));
        OnPropertyChanged(nameof(OversoldCount)); OnPropertyChanged(nameof(HasOversold));
        OnPropertyChanged(nameof(OversoldText));
    }

    /// <summary>
    /// Offline, or without customer selling, only cash can be tendered, and no cash method means no
    /// tender at all; otherwise every active method is offered.
    /// </summary>
    private List<PaymentMethod> TenderMethods() => IsOffline || !CanSellToCustomers
        ? (_cashMethod is { } cash ? [cash] : [])
        : [.. _paymentMethods.Where(m => m.IsActive)];

    /// <summary>
    /// Completion needs a positive total, so a cart discounted to 0 cannot be completed.
    /// </summary>
    private bool CanCompleteTransaction() =>
        !IsBusy && HasOpenSession && Cart.Count > 0 && Total > 0m && !HasCompleteOrder && TenderMethods().Count > 0;
    private void CompleteTransaction() => OpenCompletionAsync();

    /// <summary>
    /// The customer whose credits _creditsPrefetch is loading; it lets completion reuse the
    /// prefetch only for the same customer.
    /// </summary>
    private string? _creditsCustomerId;
    private Task<List<ApplicableCredit>>? _creditsPrefetch;

    /// <summary>
    /// Starts loading the selected customer's credits as soon as they are picked; offline, or with
    /// no customer, both prefetch fields stay null.
    /// </summary>
    private void PrefetchApplicableCredits()
    {
        _creditsCustomerId = null;
        _creditsPrefetch = null;
        var customer = SelectedCustomer;
        if (customer is null || IsOffline) return;

        _creditsCustomerId = customer.Id;
        _creditsPrefetch = TrackAsync("Loading credits…", async () =>
        {
            // A failed lookup yields an empty list, so completion simply offers no credits.
            try { return await _api.GetApplicableCreditsAsync(customer.Id); }
            catch { return new List<ApplicableCredit>(); }
        });
    }

    private async Task<IReadOnlyList<ApplicableCredit>> ApplicableCreditsFor(string customerId)
    {
        if (_creditsCustomerId == customerId && _creditsPrefetch is { } pending)
            return await pending;
        try { return await _api.GetApplicableCreditsAsync(customerId); }
        catch { return Array.Empty<ApplicableCredit>(); }
    }

    /// <summary>
    /// Credits are awaited before the completion modal is built, so the modal opens with them
    /// already loaded.
    /// </summary>
    private async Task OpenCompletionAsync()
    {
        var customer = SelectedCustomer;
        IReadOnlyList<ApplicableCredit> credits =
            customer is not null && !IsOffline ? await ApplicableCreditsFor(customer.Id) : Array.Empty<ApplicableCredit>();

        var modal = new CompleteOrderViewModel(SelectedCustomer, Subtotal, DiscountAmount, TenderMethods(), _settings.Settings.InvoicePreprintEnabled, IsOffline,
            credits, CanSellToCustomers, DiscountLabel, WalkInNameForSale);

        modal.Confirmed = result => CompleteAsync(result);
        modal.Cancelled = () => CompleteOrder = null;
        modal.PrintToFormRequested = () => PrintOrderForm(modal);
        // Adding a customer from completion closes the modal and reopens completion once a
        // customer is chosen.
        modal.AddCustomerRequested = () =>
        {
            CompleteOrder = null;
            OpenCustomerPicker(onSelected: CompleteTransaction);
        };
        CompleteOrder = modal;
    }

    /// <summary>
    /// The completion result picks the path: a POS cash-register sale or a customer order with an
    /// invoice.
    /// </summary>
    private Task CompleteAsync(CompleteOrderResult result) =>
        result.IsPosRoute ? CompleteSaleAsync(result) : ProcessOrderAsync(result);

    private async Task CompleteSaleAsync(CompleteOrderResult result)
    {
        // Completion needs an open session and a chosen payment method.
        if (Session is null || result.PaymentMethodId is null) return;

        IsBusy = true;
        if (CompleteOrder is { } modalStart)
        {
            modalStart.IsBusy = true;
            modalStart.ErrorText = "";
        }
        StatusMessage = "";
        LastCompletedRef = "";

        var payments = new List<TransactionPaymentPayload>
        {
            new() { PaymentMethodId = result.PaymentMethodId, Amount = result.AmountTendered },
        };
        // The payload is built once from the cart and reused for retries and, if the network
        // fails, for the offline queue.
        var payload = new CreateTransactionRequest
        {
            SessionId = Session.Id,
            PriceSnapshotId = _priceSnapshotId,
            CustomerId = SelectedCustomer?.Id,
            CustomerName = WalkInNameForSale,
            DiscountTypeId = AppliedDiscount?.Id,
            DiscountIdNumber = DiscountIdNumber,
            DiscountApprovedBy = DiscountApprovedBy,
            Items = Cart.Select(c => new TransactionItemPayload
            {
                ProductId = c.Line.ProductId,
                VariantId = c.Line.VariantId,
                ProductBatchId = c.Line.BatchId,
                Quantity = c.Line.Qty,
                SellUom = c.Line.SellUom,
                UnitPrice = c.Line.UnitPrice,
                PriceLevelId = c.Line.PriceLevelId,
                PriceOverride = c.Line.IsPriceOverride ? true : null,
                DiscountAmount = c.Line.DiscountAmount > 0m ? c.Line.DiscountAmount : null,
                DiscountTypeId = c.Line.DiscountTypeId,
                DiscountIdNumber = c.Line.DiscountIdNumber,
                IsVatInclusive = c.Line.IsVatInclusive,
            }).ToList(),
            Payments = payments,
        };

        try
        {
            if (IsOffline)
            {
                // Offline sales go straight to the queue; the finally block still resets the busy
                // flags.
                QueueOfflineSale(payload);
                return;
            }

            // The same key is sent on every attempt below, so the server can recognise a retry of
            // one sale.
            var key = _saleKey ??= Guid.NewGuid().ToString();
            PosTransaction txn;
            try
            {
                txn = await _api.CreateTransactionAsync(payload, key);
            }
            catch (SeldarixApiException ex) when (ex.ErrorCode == "PRICE_DRIFT")
            {
                // A price drift refreshes prices and the catalog; the sale is retried only when no
                // cart line is stale.
                var newPrices = await RepriceAfterDriftAsync();
                // Rethrowing as SeldarixApiException sends the message through the outer handler,
                // so it reaches both the status line and the completion modal.
                if (newPrices != null)
                    throw new SeldarixApiException(ex.StatusCode, newPrices, ex.ErrorCode);
                txn = await _api.CreateTransactionAsync(payload, key);
            }
            catch (SeldarixApiException ex) when (IsStaleCatalogRejection(ex))
            {
                // A stale catalog rejection resyncs and clears dead batches, then retries with the
                // updated payload.
                var error = await ResyncAndRemapCartAsync(payload);
                if (error != null)
                    throw new SeldarixApiException(ex.StatusCode, error, ex.ErrorCode);
                txn = await _api.CreateTransactionAsync(payload, key);
            }
            StatusMessage = $"Sale {txn.TransactionNo} completed.  Change: ₱{txn.ChangeGiven:N2}";
            // Finishing, printing and caching all read the cart and customer, so they run before
            // ClearCart.
            FinishSale(txn);
            CacheTransaction(txn, kind: "sale", synced: true, idempotencyKey: null,
                customerName: SelectedCustomer?.DisplayName ?? WalkInNameForSale);
            ClearCart();

            // Ids are taken from the payload because the cart has already been cleared.
            var soldIds = payload.Items.Select(i => i.ProductId).Distinct().ToList();
            _ = TrackAsync("Refreshing stock…", () => _catalogSync.RefreshProductsAsync(soldIds));
        }
        catch (SeldarixApiException ex)
        {
            // Validation messages are appended to the error, so a rejection shows its field errors
            // in the status line and in the modal.
            var msg = ex.ValidationErrors is { Count: > 0 }
                ? ex.Message + "  " + string.Join(" ", ex.ValidationErrors.SelectMany(kv => kv.Value))
                : ex.Message;
            StatusMessage = msg;
            if (CompleteOrder is { } modal) modal.ErrorText = msg;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // A network failure during the request switches to offline and queues the same
            // payload, so the sale is kept and can still complete.
            IsOffline = true;
            QueueOfflineSale(payload);
        }
        finally
        {
            IsBusy = false;
            if (CompleteOrder is { } modal2) modal2.IsBusy = false;
        }
    }

    /// <summary>
    /// Invoice from the most recent completed order, used by the completion modal's print-to-form
    /// action.
    /// </summary>
    private Invoice? _lastOrderInvoice;

    /// <summary>
    /// Consecutive heartbeat network failures; it is reset on success and when the offline
    /// threshold is reached.
    /// </summary>
    private int _heartbeatFailures;
    private const int HeartbeatFailuresBeforeOffline = 2;

    /// <summary>
    /// Submits the cart as a customer order with an optional payment and applied credits, then
    /// builds and prints the delivery receipt and records the order in history; network errors are
    /// not queued and just ask for a retry.
    /// </summary>
    private async Task ProcessOrderAsync(CompleteOrderResult result)
    {
        var customer = SelectedCustomer;
        if (customer == null || Cart.Count == 0) return;

        IsBusy = true;
        if (CompleteOrder is { } modalStart)
        {
            modalStart.IsBusy = true;
            modalStart.ErrorText = "";
        }
        StatusMessage = "";
        LastCompletedRef = "";

        var productIds = Cart.Select(c => c.Line.ProductId).Distinct().ToList();
        var request = new CompleteOrderRequest
        {
            CustomerId = customer.Id,
            OrderDate = DateTime.Today.ToString("yyyy-MM-dd"),
            VatInclusive = true,
            DiscountTypeId = AppliedDiscount?.Id,
            DiscountIdNumber = DiscountIdNumber,
            DiscountApprovedBy = DiscountApprovedBy,
            ShippingAmount = result.ShippingAmount > 0 ? result.ShippingAmount : null,
            Notes = result.Notes,
            Items = Cart.Select(c => new OrderItemPayload
            {
                ProductId = c.Line.ProductId,
                VariantId = c.Line.VariantId,
                ProductBatchId = c.Line.BatchId,
                Quantity = c.Line.Qty,
                Unit = c.Line.Unit,
                SellUom = c.Line.SellUom,
                UnitPrice = c.Line.UnitPrice,
                PriceLevelId = c.Line.PriceLevelId,
                DiscountTypeId = c.Line.DiscountTypeId,
                DiscountAmount = c.Line.DiscountAmount > 0m ? c.Line.DiscountAmount : null,
            }).ToList(),
        };

        string? methodId = result.PaymentMethodId;
        // A payment is attached only when a method was chosen and a positive amount is paid, so an
        // unpaid order is sent without payment fields.
        if (methodId != null && result.PaymentAmount > 0m)
        {
            request.PaymentMethodId = methodId;
            request.Amount = result.PaymentAmount;
            request.AmountTendered = result.AmountTendered;
            request.PaymentDate = DateTime.Today.ToString("yyyy-MM-dd");
            request.ReferenceNo = result.ReferenceNo;
            request.BankDetails = result.BankDetails;
        }
        if (result.CreditApplications.Count > 0)
            request.CreditApplications = [.. result.CreditApplications];

        try
        {
            var key = _saleKey ??= Guid.NewGuid().ToString();
            var completion = await _api.CompleteOrderAsync(request, key);
            var order = completion.Order;
            var invoice = completion.Invoice;
            var invoiceItems = invoice.Items;
            _lastOrderInvoice = invoice;
            StatusMessage = $"Order {order.OrderNo} completed — invoice {invoice.InvoiceNo}.";

            // The method name is looked up only for a real payment, for display on the delivery
            // receipt.
            string? paymentMethodName = methodId != null && result.PaymentAmount > 0m
                ? _paymentMethods.FirstOrDefault(m => m.Id == methodId)?.Name
                : null;
            var deliveryModel = BuildDeliveryReceipt(order, invoice, invoiceItems,
                customer.DisplayName, result.AmountTendered, result.ChangeAmount, paymentMethodName, result.ReferenceNo,
                customer.AddressLine, customer.Phone ?? customer.Mobile, customer.Email);

            // Receipt building and caching read Cart, Subtotal and DiscountAmount, so they must
            // run before ClearCart.
            var txn = PrintOrderReceipt(order, invoice, result, deliveryModel);
            CacheTransaction(txn, kind: "order", synced: true, idempotencyKey: null,
                customerName: customer.DisplayName, delivery: deliveryModel, invoice: invoice);

            CompleteOrder?.MarkCompleted(order, invoice);
            ClearCart();
            _ = TrackAsync("Refreshing stock…", () => _catalogSync.RefreshProductsAsync(productIds));
        }
        catch (SeldarixApiException ex)
        {
            var msg = ex.ValidationErrors is { Count: > 0 }
                ? ex.Message + "  " + string.Join(" ", ex.ValidationErrors.SelectMany(kv => kv.Value))
                : ex.Message;
            StatusMessage = msg;
            if (CompleteOrder is { } modal) modal.ErrorText = msg;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // The message tells the cashier to retry; the sale key is kept because the cart is not
            // cleared.
            var msg = "Network error: " + ex.Message + ". Nothing was saved — press Complete Order to retry.";
            StatusMessage = msg;
            if (CompleteOrder is { } modal) modal.ErrorText = msg;
        }
        finally
        {
            IsBusy = false;
            if (CompleteOrder is { } modal2) modal2.IsBusy = false;
        }
    }

    /// <summary>
    /// Builds a POS-shaped transaction from the current cart and the order result so order receipts
    /// can reuse the receipt printer, then starts the order print flow.
    /// </summary>
    private PosTransaction PrintOrderReceipt(Order order, Invoice invoice, CompleteOrderResult result,
        DeliveryReceiptModel deliveryModel)
    {
        PaymentMethod? method = result.PaymentMethodId is { } methodId
            ? _paymentMethods.FirstOrDefault(m => m.Id == methodId) : null;
        bool isCash = method?.Type == "cash";

        var txn = new PosTransaction
        {
            TransactionNo = invoice.InvoiceNo ?? order.OrderNo ?? "",
            TransactedAt = DateTime.Now,
            Subtotal = Subtotal,
            DiscountAmount = DiscountAmount,
            TotalAmount = invoice.Total,
            CreditNoteAmount = result.CreditApplied,
            CreditNoteApplications = [.. result.CreditNoteApplications],
            AmountTendered = result.PaymentAmount + result.ChangeAmount,
            ChangeGiven = result.ChangeAmount,
            Items = Cart.Select(c => new PosTransactionItem
            {
                ProductName = c.Line.Name,
                Quantity = c.Line.Qty,
                Unit = c.Line.Unit,
                UnitPrice = c.Line.UnitPrice,
                DiscountAmount = c.Line.DiscountAmount,
                LineTotal = c.Line.LineTotal,
                LotNumber = c.Line.LotNumber,
                ExpiryDate = c.Line.ExpiryDate,
            }).ToList(),
            Payments = method is null ? [] :
            [
                new PosTransactionPayment { Amount = result.PaymentAmount + result.ChangeAmount, PaymentMethod = method },
            ],
        };

        PrintOrderFlow(txn, deliveryModel, invoice, invoice.InvoiceNo ?? order.OrderNo, isCash);
        return txn;
    }

    /// <summary>
    /// Chooses between a printer picker (which can also offer the invoice form) and printing
    /// straight to the order receipt printer.
    /// </summary>
    private void PrintOrderFlow(PosTransaction txn, DeliveryReceiptModel deliveryModel, Invoice? formInvoice,
        string? reference, bool isCash)
    {
        var settings = _settings.Settings;
        if (!settings.AutoPrintReceiptOnSale) return;

        var profile = _settings.OrderReceiptPrinter;
        bool offerHeader = settings.OfferOrderHeaderChoice;
        // The invoice form option is offered only when an invoice exists and preprinted invoices
        // are enabled.
        bool offerForm = formInvoice is not null && settings.InvoicePreprintEnabled;

        if ((offerHeader || (settings.AskPrinterAfterSale && settings.Printers.Count > 1)) && settings.Printers.Count > 0)
        {
            var picker = new PrinterPickerViewModel(reference, settings.Printers, profile, offerHeader, offerForm);
            picker.Confirmed = profile2 =>
            {
                PrinterPicker = null;
                DispatchOrderPrint(profile2, txn, deliveryModel, isCash, picker.IncludeHeader);
            };
            picker.Skipped = () =>
            {
                PrinterPicker = null;
                StatusMessage += "  (Receipt not printed.)";
            };
            picker.FormRequested = () =>
            {
                PrinterPicker = null;
                TryPrintOrderForm(formInvoice);
            };
            PrinterPicker = picker;
            return;
        }

        // Without a picker the header is always included.
        DispatchOrderPrint(profile, txn, deliveryModel, isCash, true);
    }

    private void DispatchOrderPrint(PrinterProfile? profile, PosTransaction txn, DeliveryReceiptModel deliveryModel,
        bool isCash, bool includeHeader)
    {
        // Printing without a header also hides the ShowBirNotice section, on a copy of the model
        // so the stored model is unchanged.
        var effectiveModel = includeHeader ? deliveryModel : deliveryModel with { ShowHeader = false, ShowBirNotice = false };
        try
        {
            // Driver-mode printers get the full delivery receipt; with no profile or another mode,
            // the POS-shaped transaction is printed as a receipt.
            if (profile is { Mode: PrintMode.Driver })
                _deliveryPrinter.Print(effectiveModel, profile);
            else if (profile is null)
                _printer.PrintReceipt(txn, isCash);
            else
                _printer.PrintReceipt(txn, isCash, profile, showHeaderOverride: includeHeader);
        }
        catch (Exception ex)
        {
            StatusMessage += "  (Receipt not printed: " + ex.Message + ")";
        }
    }

    private DeliveryReceiptModel BuildDeliveryReceipt(Order order, Invoice invoice,
        IReadOnlyList<InvoiceItem> items, string? customerName,
        decimal amountTendered = 0, decimal changeGiven = 0,
        string? paymentMethodName = null, string? paymentReference = null,
        string? deliveryAddress = null,
        string? contactPerson = null,
        string? email = null)
    {
        var s = _settings.Settings;
        var header = PrintHeaderResolver.Resolve(s);

        // An issue date with no time of day (exactly midnight) is replaced by the current time, so
        // the receipt shows a real time.
        var issued = invoice.IssueDate is { } issueDate && issueDate.TimeOfDay != TimeSpan.Zero ? issueDate : DateTime.Now;
        return DeliveryReceiptBuilder.Build(
            order, invoice, items, customerName, issued,
            header, s.DocShowBirNotice, s.DocFooter,
            amountTendered, changeGiven, paymentMethodName, paymentReference,
            receivedBy: _user?.FullName,
            deliveryAddress: deliveryAddress,
            contactPerson: contactPerson,
            email: email);
    }

    private void PrintOrderForm(CompleteOrderViewModel modal) =>
        TryPrintOrderForm(_lastOrderInvoice, err => modal.ErrorText = err);

    /// <summary>
    /// Counts the form pages first: multi-page invoices let the cashier choose pages, and a single
    /// page prints directly with a null page list.
    /// </summary>
    private void TryPrintOrderForm(Invoice? invoice, Action<string>? onError = null)
    {
        if (invoice is null) return;

        int pages;
        try
        {
            pages = _formPrinter.CountPages(invoice);
        }
        catch (Exception ex)
        {
            ReportFormPrintError(ex, onError);
            return;
        }

        if (pages > 1)
        {
            var picker = new FormPagePickerViewModel(invoice.InvoiceNo, pages);
            picker.Confirmed = chosen =>
            {
                FormPagePicker = null;
                PrintOrderFormPages(invoice, chosen, onError);
            };
            picker.Cancelled = () => FormPagePicker = null;
            FormPagePicker = picker;
        }
        else
        {
            PrintOrderFormPages(invoice, null, onError);
        }
    }

    /// <summary>
    /// A null page list prints the whole invoice; the calibration pass is never used here.
    /// </summary>
    private void PrintOrderFormPages(Invoice invoice, IReadOnlyList<int>? pageIndices, Action<string>? onError)
    {
        try
        {
            _formPrinter.Print(invoice, calibration: false, pageIndices);
            StatusMessage = "Invoice " + invoice.InvoiceNo + " sent to the form printer.";
        }
        catch (Exception ex)
        {
            ReportFormPrintError(ex, onError);
        }
    }

    /// <summary>
    /// Errors go to the supplied handler (the completion modal) when there is one, otherwise to the
    /// status line.
    /// </summary>
    private void ReportFormPrintError(Exception ex, Action<string>? onError)
    {
        var msg = "Form print failed: " + ex.Message;
        if (onError != null) onError(msg);
        else StatusMessage = msg;
    }

    /// <summary>
    /// Marks the payload offline with a UTC timestamp, queues it under the sale key, then prints
    /// and caches a local receipt under an offline reference and decrements local stock before
    /// clearing the cart.
    /// </summary>
    private void QueueOfflineSale(CreateTransactionRequest payload)
    {
        payload.Offline = true;
        payload.TransactedAt = DateTime.UtcNow.ToString("O");

        // Reuses the cart's sale key so the queued sale keeps the idempotency key any earlier
        // online attempt used.
        var key = _saleKey ?? Guid.NewGuid().ToString();
        var offlineRef = _offline.NextOfflineRef();
        // All tender is treated as cash; change is tendered minus total, never negative, for
        // example 500.00 tendered on 432.50 gives 67.50.
        var cashTendered = payload.Payments.Sum(p => p.Amount);
        var total = Total;

        _offline.Enqueue(key, offlineRef, JsonSerializer.Serialize(payload, ApiJson.Options), total);
        PendingSaleCount = _offline.PendingCount();

        var txn = new PosTransaction
        {
            TransactionNo = offlineRef,
            TransactedAt = DateTime.Now,
            CustomerName = WalkInNameForSale,
            DiscountIdNumber = DiscountIdNumber,
            Subtotal = Subtotal,
            DiscountAmount = DiscountAmount,
            TotalAmount = total,
            CashTendered = cashTendered,
            AmountTendered = cashTendered,
            ChangeGiven = Math.Max(0m, cashTendered - total),
            DiscountType = AppliedDiscount is not null
                ? new DiscountTypeRef { Id = AppliedDiscount.Id, Name = AppliedDiscount.Name, Code = AppliedDiscount.Code }
                : null,
            Items = Cart.Select(c => new PosTransactionItem
            {
                ProductName = c.Line.Name,
                Quantity = c.Line.Qty,
                Unit = c.Line.Unit,
                UnitPrice = c.Line.UnitPrice,
                DiscountAmount = c.Line.DiscountAmount,
                LineTotal = c.Line.LineTotal,
                LotNumber = c.Line.LotNumber,
                ExpiryDate = c.Line.ExpiryDate,
                DiscountIdNumber = c.Line.DiscountIdNumber,
            }).ToList(),
            Payments = [new PosTransactionPayment { Amount = cashTendered, PaymentMethod = new PaymentMethod { Name = "Cash", Type = "cash" } }],
        };

        StatusMessage = $"OFFLINE sale {offlineRef} queued.  Change: ₱{txn.ChangeGiven:N2}";
        FinishSale(txn);
        CacheTransaction(txn, kind: "sale", synced: false, idempotencyKey: key,
            customerName: SelectedCustomer?.DisplayName ?? WalkInNameForSale);

        // Local stock is decremented from the cart, so offline searches reflect the sale before it
        // syncs; this must run before ClearCart.
        _catalogSync.ApplyLocalStockDecrement(
            Cart.Select(c => (c.Line.ProductId, c.Line.VariantId, c.Line.BatchId, c.Line.Qty)));

        ClearCart();
    }

    /// <summary>
    /// One timer pass: skip while busy; when online, stop if the heartbeat fails; drain queued
    /// sales, or probe the server while offline; then, online only, run the catalog sync and the
    /// periodic preference refresh.
    /// </summary>
    private async Task TrySyncAsync()
    {
        if (IsBusy) return;
        if (!IsOffline && !await HeartbeatAsync()) return;

        if (PendingSaleCount > 0)
        {
            // Product ids are read before draining so the stock refresh covers sales synced in
            // this pass.
            var queuedProductIds = QueuedProductIds();
            var result = await _sync.DrainAsync();
            PendingSaleCount = result.Remaining;

            if (!result.ServerReachable)
            {
                IsOffline = true;
            }
            else
            {
                // An error from the drain takes priority over the progress message.
                if (result.Error != null) StatusMessage = result.Error;
                else if (result.Synced > 0)
                    StatusMessage = result.FullyDrained
                        ? $"All offline sales synced ({result.Synced} this pass)."
                        : $"{result.Synced} offline sale(s) synced, {result.Remaining} to go.";
                if (result.Synced > 0)
                    _ = TrackAsync("Refreshing stock…", () => _catalogSync.RefreshProductsAsync(queuedProductIds));
                // A successful drain proves the server is reachable, so an offline register goes
                // back online.
                if (IsOffline) await BackOnlineAsync();
            }
        }
        else if (IsOffline)
        {
            try
            {
                // With nothing queued, a successful price snapshot request is the probe that the
                // server is back.
                await _api.GetPriceSnapshotAsync();
                await BackOnlineAsync();
            }
            catch
            {
                // still offline; we'll try again next tick
            }
        }

        if (!IsOffline && ++_syncTick % CatalogSyncTickInterval == 0)
            _ = await TrackAsync("Updating catalog…", () => _catalogSync.SyncAsync());

        // The tick counter only advances when online, because the offline check short-circuits the
        // increment.
        if (!IsOffline && ++_prefsSyncTick % PrefsSyncTickInterval == 0)
        {
            await RefreshTenantPreferencesAsync(syncCatalogIfChanged: true);
            await RefreshSelectedCustomerAsync();
        }
    }

    /// <summary>
    /// Applies the tenant's current preferences and caches the refreshed user; failures keep the
    /// old preferences.
    /// </summary>
    private async Task RefreshTenantPreferencesAsync(bool syncCatalogIfChanged = true)
    {
        try
        {
            var me = await _api.MeAsync();
            if (me.Tenant is null) return;
            _settings.ApplyTenantPreferences(me.Tenant);
            CacheKv("user", me);
            if (syncCatalogIfChanged)
                await EnsureCatalogMatchesPricingAsync();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Unauthorized responses return false without a message; other API errors show their message;
    /// network errors go offline only on the second consecutive failure.
    /// </summary>
    private async Task<bool> HeartbeatAsync()
    {
        try
        {
            await _api.HeartbeatAsync();
            _heartbeatFailures = 0;
            return true;
        }
        catch (SeldarixApiException ex) when (ex.IsUnauthorized)
        {
            return false;
        }
        catch (SeldarixApiException ex)
        {
            StatusMessage = ex.Message;
            return false;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            if (++_heartbeatFailures >= HeartbeatFailuresBeforeOffline)
            {
                _heartbeatFailures = 0;
                IsOffline = true;
            }
            return false;
        }
    }

    /// <summary>
    /// Collects distinct product ids from every queued sale's payload; any read or parse failure
    /// returns the ids gathered so far.
    /// </summary>
    private List<string> QueuedProductIds()
    {
        var ids = new List<string>();
        try
        {
            foreach (var queued in _offline.PendingSales())
            {
                var payload = JsonSerializer.Deserialize<CreateTransactionRequest>(queued.PayloadJson, ApiJson.Options);
                if (payload != null) ids.AddRange(payload.Items.Select(i => i.ProductId));
            }
        }
        catch (Exception)
        {
        }
        return ids.Distinct().ToList();
    }

    private async Task BackOnlineAsync()
    {
        IsOffline = false;
        // With queued sales left, the status line keeps showing sync progress instead of "Back
        // online."
        if (PendingSaleCount == 0)
        {
            StatusMessage = "Back online.";
            LastCompletedRef = "";
        }

        // Prices are resynced first so the next online sale carries a fresh snapshot id.
        await SyncPriceSnapshotAsync();
        IsCatalogLoading = _catalogSync.Products.Count == 0;
        await RunInitialCatalogSyncAsync();
    }

    /// <summary>
    /// IsCatalogLoading is always cleared afterwards, even if the sync throws.
    /// </summary>
    private async Task RunInitialCatalogSyncAsync()
    {
        try
        {
            await TrackAsync("Updating catalog…", () => _catalogSync.SyncAsync());
        }
        finally
        {
            IsCatalogLoading = false;
        }
    }

    /// <summary>
    /// Re-runs the current search against the new catalog on the UI thread, so visible results show
    /// updated stock and prices.
    /// </summary>
    private void OnCatalogSnapshotChanged() =>
        _dispatcher.InvokeAsync(() =>
        {
            var term = SearchText.Trim();
            if (term.Length >= MinSearchLength)
                SearchLocalCatalog(term);
        });

    /// <summary>
    /// Discount commands depend on the discount type count, so their availability is re-queried.
    /// </summary>
    private void OnDiscountSnapshotChanged() =>
        _dispatcher.InvokeAsync(CommandManager.InvalidateRequerySuggested);

    /// <summary>
    /// Server logout errors are ignored, so local teardown always happens; teardown without a
    /// reason does not stash the cart.
    /// </summary>
    private async Task LogoutAsync()
    {
        try
        {
            if (_api.Context.IsPinSession) await _api.PinLogoutAsync();
            else await _api.LogoutAsync();
        }
        catch (Exception)
        {
        }

        TearDownSession();
    }
    /// <summary>
    /// Marshals to the UI thread first. A revocation with a reason ends the session and stashes the
    /// cart; one without a reason only stashes the cart and pauses syncing until ResumeSession.
    /// </summary>
    private void OnSessionRevoked()
    {
        if (!_dispatcher.CheckAccess())
        {
            _dispatcher.BeginInvoke((Action)OnSessionRevoked);
            return;
        }

        if (_sessionTornDown) return;

        var reason = _api.RevokeReason;
        if (reason != null)
        {
            // Tells the cashier that queued sales are kept and sync after they sign in again.
            var tail = PendingSaleCount > 0
                ? $" {PendingSaleCount} queued sale(s) are still saved and will sync once you do."
                : "";
            TearDownSession(reason + tail);
            return;
        }

        StashCart();
        _syncTimer.Stop();
    }

    /// <summary>
    /// Resumes after a reasonless revocation: the stash is dropped because the live cart is still
    /// here, and a sync pass runs at once.
    /// </summary>
    public void ResumeSession()
    {
        if (_sessionTornDown) return;
        _offline.RemoveValue("stashed_cart");
        _syncTimer.Start();
        _dispatcher.InvokeAsync(async () =>
        {
            try { await TrySyncAsync(); } catch (Exception) { }
        });
    }

    public void EndSession(string? reason, bool notify = true) => TearDownSession(reason, notify);

    /// <summary>
    /// Only a resume from sleep triggers an immediate sync pass; other power events are ignored.
    /// </summary>
    private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
    {
        if (e.Mode != PowerModes.Resume) return;
        _dispatcher.InvokeAsync(async () =>
        {
            try { await TrySyncAsync(); } catch (Exception) { }
        });
    }

    /// <summary>
    /// Runs once: it stashes the cart when a reason is given, clears the saved token, stops the
    /// timer and detaches every event subscription so the view model stops reacting, then raises
    /// LoggedOut if notify is set.
    /// </summary>
    private void TearDownSession(string? reason = null, bool notify = true)
    {
        if (_sessionTornDown) return;
        _sessionTornDown = true;

        if (reason != null) StashCart();

        _settings.SetToken(null);
        _syncTimer.Stop();
        SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        _catalogSync.CatalogChanged -= OnCatalogSnapshotChanged;
        _catalogSync.DiscountsChanged -= OnDiscountSnapshotChanged;
        _updates.UpdateStaged -= OnUpdateStaged;
        _api.SessionRevoked -= OnSessionRevoked;

        if (notify) LoggedOut?.Invoke(reason);
    }

    /// <summary>
    /// Uses invariant culture with any number style, so "1,250.50" parses to 1250.50; empty or
    /// unreadable text gives 0.
    /// </summary>
    private static decimal ParseMoney(string? text)
    {
        return decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : 0m;
    }
}
