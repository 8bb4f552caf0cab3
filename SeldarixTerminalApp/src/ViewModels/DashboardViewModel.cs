/*
 * Runs the main signed-in shell of the back-office app. It turns the bound user's permissions and
 * modules into sidebar visibility flags, and it navigates by swapping CurrentSection to cached
 * list view models or to fresh detail and form view models, each wired with callbacks that lead
 * back here. On the home page it loads the overview data, builds smooth chart geometry from the
 * returned points, and hosts two drawers: a transaction detail drawer and a payment-collection
 * drawer. A 20-second heartbeat tracks whether the server is reachable, refreshes the approvals
 * badge and polls support chat, and timers clear the toasts. The constructor only wires services,
 * commands and timers; Initialize must bind a user before most sections can open, and Deactivate
 * unhooks what the constructor and Initialize started.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Seldarix.Terminal.App.Services;
using Seldarix.Terminal.App.Theming;
using Seldarix.Terminal.Core.Api;
using Seldarix.Terminal.Core.Printing;

namespace Seldarix.Terminal.App.ViewModels
{
    public partial class DashboardViewModel : ViewModelBase
    {
        /// <summary>
        /// The settings service provides the receipt printer profile, server mode, company name,
        /// logo path, branch name and theme. Writing the theme through IsDark also saves these
        /// settings.
        /// </summary>
        private readonly ISettingsService _settings;
        private readonly SeldarixApiClient _api;
        private readonly IPaymentReceiptPrinter _receiptPrinter;
        /// <summary>
        /// The printer services are not used here to print sales documents; they are handed on to
        /// the child view models that print, while _receiptPrinter is also used directly for
        /// acknowledgement reprints.
        /// </summary>
        private readonly IReceiptPrintService _salesReceiptPrinter;
        private readonly IDeliveryReceiptPrinter _deliveryPrinter;
        private readonly IPreprintedInvoicePrinter _formPrinter;
        private readonly IUpdateService _updates;
        /// <summary>
        /// The factory is invoked only when the settings section is opened for the first time, so
        /// at most one DeviceSettingsViewModel is produced per dashboard instance.
        /// </summary>
        private readonly Func<DeviceSettingsViewModel> _deviceSettingsFactory;
        /// <summary>
        /// Created with a 20-second interval in the constructor, started by Initialize and stopped
        /// by Deactivate; each tick runs HeartbeatTickAsync.
        /// </summary>
        private readonly DispatcherTimer _heartbeatTimer;
        /// <summary>
        /// Stays null until Initialize. While it is null, every CanView flag reads false and most
        /// Open methods return without navigating.
        /// </summary>
        private ApiUser _user;
        /// <summary>
        /// List-page view models are created on first open and reused on later visits, so they keep
        /// their own state between visits; each Open method still reloads them every time.
        /// </summary>
        private CustomersViewModel _customersVm;
        private ProductsViewModel _productsVm;
        private StockLevelsViewModel _stockLevelsVm;
        private GoodsReceiptsViewModel _goodsReceiptsVm;
        private AdjustmentsViewModel _adjustmentsVm;
        private StockMovementsViewModel _stockMovementsVm;
        private ExpiryTrackingViewModel _expiryVm;
        private DistributionViewModel _distributionVm;
        private SuppliersViewModel _suppliersVm;
        private PosSessionsViewModel _posSessionsVm;
        private PosTerminalsViewModel _posTerminalsVm;
        private PaymentsViewModel _paymentsVm;
        private CreditNotesViewModel _creditNotesVm;
        private OrdersViewModel _ordersVm;
        private InvoicesViewModel _invoicesVm;
        /// <summary>
        /// Records the section that was current when the latest order detail opened.
        /// IsOrdersSection reads it so that an order detail opened from the Orders list still
        /// counts as part of that list's section.
        /// </summary>
        private ViewModelBase _orderDetailHost;
        private PaymentMethodsViewModel _paymentMethodsVm;
        private PriceLevelsViewModel _priceLevelsVm;
        private MeasurementUnitsViewModel _unitsVm;
        private DiscountTypesViewModel _discountTypesVm;
        private TransactionsViewModel _transactionsVm;
        private ApprovalsViewModel _approvalsVm;
        private ReturnsViewModel _returnsVm;
        private ExpensesViewModel _expensesVm;
        private BranchesViewModel _branchesVm;
        private RolesViewModel _rolesVm;
        private UsersViewModel _usersVm;
        private ReportsViewModel _reportsVm;
        private SettingsViewModel _settingsVm;
        private AccountSettingsViewModel _accountVm;
        private TransactionDetailViewModel _txnDetail;
        /// <summary>
        /// Belongs to the newest dashboard load; starting another load cancels it and replaces it.
        /// </summary>
        private System.Threading.CancellationTokenSource _loadCts;
        private CheckCollectionRow _paymentCollectionDetail;
        private bool _paymentCollectionOpen;
        private bool _paymentCollectionLoading;
        private string _paymentCollectionError = "";
        /// <summary>
        /// A counter bumped on every payment-collection open. A response is applied only if the
        /// counter still matches the value captured for its request. For example, opening A takes 1
        /// and opening B takes 2; when A's reply arrives, 1 ≠ 2 and it is dropped.
        /// </summary>
        private int _paymentCollectionRequest;
        private ICommand _closePaymentCollectionDetail;
        private ICommand _reprintPaymentCollection;
        private ViewModelBase _currentSection;
        private bool _isLoading;
        /// <summary>
        /// Becomes true after the first successful load and is never reset, so ShowContent stays
        /// false until at least one overview has loaded.
        /// </summary>
        private bool _loaded;
        private string _loadError = "";

        // SVG viewBox geometry for the revenue chart ("0 0 680 180").
        private const double ChartWidth = 680;
        private const double ChartTop = 20;    // y of the 100% gridline
        private const double ChartBottom = 175; // baseline (0%)
        /// <summary>
        /// These three geometries are rebuilt by BuildChart on each load and set to null when there
        /// are fewer than two points. The span between ChartTop and ChartBottom is 155 units of
        /// height.
        /// </summary>
        private Geometry _revenueLineGeometry;
        private Geometry _expenseLineGeometry;
        private Geometry _revenueFillGeometry;
        private bool _hasChart;

        /// <summary>Drives the global search box in the top bar.</summary>
        public GlobalSearchViewModel Search { get; }

        // Dashboard content
        public string RevenueValue { get; private set; } = "—";
        /// <summary>
        /// These KPI values are auto-properties with private setters, so they raise no change
        /// notification by themselves; until they are assigned they show the dash or empty-string
        /// defaults.
        /// </summary>
        public string RevenueTrendText { get; private set; } = "";
        public string NetProfitValue { get; private set; } = "—";
        public bool NetProfitPositive { get; private set; } = true;
        public string SalesValue { get; private set; } = "—";
        public string SalesSubtitle { get; private set; } = "";
        public string InventoryAlertsValue { get; private set; } = "—";
        public string InventoryAlertsSubtitle { get; private set; } = "";
        /// <summary>
        /// BuildChart clears and refills the axis labels on every chart build, so the collection
        /// never holds labels from an older period.
        /// </summary>
        public ObservableCollection<string> ChartAxisLabels { get; } = new();
        public ObservableCollection<DashboardCollectionRow> RecentCollections { get; } = new();
        public ObservableCollection<DashboardTopProductRow> TopProducts { get; } = new();
        public ObservableCollection<DashboardActivityRow> RecentActivity { get; } = new();
        public ObservableCollection<DashboardInventoryRow> InventoryAlerts { get; } = new();
        public string InventoryAlertCountText { get; private set; } = "0";
        public string ArTotalValue { get; private set; } = "—";
        public ObservableCollection<DashboardAgingRow> ArAging { get; } = new();
        public ObservableCollection<DashboardTopUnpaidRow> ArTopUnpaid { get; } = new();

        /// <summary>Raised when a POS session is closed from the POS sessions page.</summary>
        public event Action<string> PosSessionClosed;

        /// <summary>Raised when the user clicks the primary "Register" sidebar button — the host
        /// opens (or re-opens) the live POS screen for the signed-in cashier. Available to all
        /// users regardless of section permissions.</summary>
        public event Action RegisterRequested;

        /// <summary>Raised when the user clicks the account button's sign-out action — the host
        /// clears the session and returns to the login screen.</summary>
        public event Action LogoutRequested;

        /// <summary>Raised when the account has been deactivated; the host returns to the login screen.</summary>
        public event Action<string> SessionEnded;

        /// <summary>
        /// Only stores services and wires commands here; no user is bound yet. The UpdateStaged and
        /// CompanyLogoChanged subscriptions made here are removed again in Deactivate.
        /// </summary>
        public DashboardViewModel(ISettingsService settings, SeldarixApiClient api, IPaymentReceiptPrinter receiptPrinter,
            IReceiptPrintService salesReceiptPrinter, IDeliveryReceiptPrinter deliveryPrinter,
            IPreprintedInvoicePrinter formPrinter, IUpdateService updates, Func<DeviceSettingsViewModel> deviceSettingsFactory)
        {
            _settings = settings;
            _api = api;
            _receiptPrinter = receiptPrinter;
            _salesReceiptPrinter = salesReceiptPrinter;
            _deliveryPrinter = deliveryPrinter;
            _formPrinter = formPrinter;
            _updates = updates;
            _deviceSettingsFactory = deviceSettingsFactory;
            // Search results are routed through OpenSearchResult, which chooses the page by the
            // result type.
            Search = new GlobalSearchViewModel(api) { OpenRequested = OpenSearchResult };
            // The field is assigned directly instead of through UpdateReady, so construction
            // raises no change notification and no command requery; Initialize reads the value
            // again through the property.
            _updateReady = _updates.IsUpdatePending;
            _updates.UpdateStaged += OnUpdateStaged;
            _settings.CompanyLogoChanged += OnCompanyLogoChanged;
            ApplyUpdateCommand = new RelayCommand(_ => ApplyUpdate(), _ => CanApplyUpdate());
            _heartbeatTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
            // The timer's async lambda awaits the tick, so the next await-free Tick event can
            // start while a slow heartbeat is still pending.
            _heartbeatTimer.Tick += async (_, _) => await HeartbeatTickAsync();
            // Support chat exists only when the server mode is not "local", compared
            // case-insensitively. Otherwise SupportChat stays null, and every use of it below goes
            // through a null check.
            if (!string.Equals(_settings.Settings.ServerMode, "local", StringComparison.OrdinalIgnoreCase))
            {
                SupportChat = new SupportChatViewModel(api, settings);
                // On a staff reply the taskbar always flashes; a desktop toast appears only when a
                // main window exists and is not active, and clicking that toast opens the chat.
                SupportChat.StaffReplyArrived += (sender, preview) =>
                {
                    Window main = Application.Current?.MainWindow;
                    TaskbarFlash.Flash(main);
                    if (main != null && !main.IsActive)
                    {
                        DesktopNotifier.Show(sender + " · Seldarix Support", preview, () => SupportChat.Open());
                    }
                };
            }
            OpenSupportChatCommand = new RelayCommand(_ => SupportChat?.Open());
            OpenRegisterCommand = new RelayCommand(_ => RegisterRequested?.Invoke());
            OpenCustomersCommand = new RelayCommand(_ => OpenCustomers());
            // When the sidebar is collapsed the group shows as a flyout, so this toggle flips the
            // flyout and leaves the inline submenu state alone; when the sidebar is expanded it
            // flips the submenu instead.
            ToggleArMenuCommand = new RelayCommand(_ =>
            {
                if (SidebarCollapsed)
                {
                    ArFlyoutOpen = !ArFlyoutOpen;
                    return;
                }
                ArMenuOpen = !ArMenuOpen;
            });
            OpenPaymentsCommand = new RelayCommand(_ => OpenPayments());
            OpenCreditNotesCommand = new RelayCommand(_ => OpenCreditNotes());
            OpenOrdersCommand = new RelayCommand(_ => OpenOrders());
            OpenInvoicesCommand = new RelayCommand(_ => OpenInvoices());
            OpenProductsCommand = new RelayCommand(_ => OpenProducts());
            ToggleInventoryMenuCommand = new RelayCommand(_ =>
            {
                if (SidebarCollapsed)
                {
                    InventoryFlyoutOpen = !InventoryFlyoutOpen;
                    return;
                }
                InventoryMenuOpen = !InventoryMenuOpen;
            });
            TogglePosMenuCommand = new RelayCommand(_ =>
            {
                if (SidebarCollapsed)
                {
                    PosFlyoutOpen = !PosFlyoutOpen;
                    return;
                }
                PosMenuOpen = !PosMenuOpen;
            });
            OpenPosSessionsCommand = new RelayCommand(_ => OpenPosSessions());
            OpenPosTerminalsCommand = new RelayCommand(_ => OpenPosTerminals());
            ToggleAdminMenuCommand = new RelayCommand(_ =>
            {
                if (SidebarCollapsed)
                {
                    AdminFlyoutOpen = !AdminFlyoutOpen;
                    return;
                }
                AdminMenuOpen = !AdminMenuOpen;
            });
            OpenBranchesCommand = new RelayCommand(_ => OpenBranches());
            OpenRolesCommand = new RelayCommand(_ => OpenRoles());
            OpenUsersCommand = new RelayCommand(_ => OpenUsers());
            OpenStockLevelsCommand = new RelayCommand(_ => OpenStockLevels());
            OpenGoodsReceiptCommand = new RelayCommand(_ => OpenGoodsReceipts());
            OpenAdjustmentsCommand = new RelayCommand(_ => OpenAdjustments());
            OpenStockMovementsCommand = new RelayCommand(_ => OpenStockMovements());
            OpenExpiryCommand = new RelayCommand(_ => OpenExpiry());
            OpenDistributionCommand = new RelayCommand(_ => OpenDistribution());
            OpenSuppliersCommand = new RelayCommand(_ => OpenSuppliers());
            OpenPaymentMethodsCommand = new RelayCommand(_ => OpenPaymentMethods());
            OpenPriceLevelsCommand = new RelayCommand(_ => OpenPriceLevels());
            OpenUnitsCommand = new RelayCommand(_ => OpenUnits());
            OpenDiscountTypesCommand = new RelayCommand(_ => OpenDiscountTypes());
            OpenTransactionsCommand = new RelayCommand(_ => OpenTransactions());
            OpenApprovalsCommand = new RelayCommand(_ => OpenApprovals());
            OpenReturnsCommand = new RelayCommand(_ => OpenReturns());
            OpenExpensesCommand = new RelayCommand(_ => OpenExpenses());
            OpenReportsCommand = new RelayCommand(_ => OpenReports());
            ShowHomeCommand = new RelayCommand(_ => ShowHome());
            OpenSettingsCommand = new RelayCommand(_ => OpenSettings());
            OpenAccountSettingsCommand = new RelayCommand(_ => OpenAccountSettings());
            LogoutCommand = new RelayCommand(_ => LogoutRequested?.Invoke());
            ToggleThemeCommand = new RelayCommand(_ => IsDark = !IsDark);
            ToggleUserMenuCommand = new RelayCommand(_ => UserMenuOpen = !UserMenuOpen);
            ToggleSidebarCommand = new RelayCommand(_ => SidebarCollapsed = !SidebarCollapsed);
            // The returned task is discarded, but LoadDashboardAsync catches its own failures, so
            // an error surfaces through LoadError rather than being lost silently.
            RefreshCommand = new RelayCommand(_ => _ = LoadDashboardAsync());
            NewSaleCommand = new RelayCommand(_ => RegisterRequested?.Invoke());
            // Passing null to the form openers means "create new"; the forms read IsEdit from
            // whether an id was given.
            AddProductCommand = new RelayCommand(_ => OpenProductForm(null));
            NewCustomerCommand = new RelayCommand(_ => OpenCustomerForm(null));
            RecordExpenseCommand = new RelayCommand(_ => OpenExpenseForm(null));
            // The period commands only set Period; its setter reloads the overview when the value
            // actually changes, so choosing the current period again makes no request.
            SetPeriod7Command = new RelayCommand(_ => Period = "7d");
            SetPeriod30Command = new RelayCommand(_ => Period = "30d");
            SetPeriod90Command = new RelayCommand(_ => Period = "90d");
            // A row can open only when its own CanOpen is true; a parameter of any other type
            // disables the command.
            ViewCollectionCommand = new RelayCommand(
                p => OpenCollectionDetail(p as DashboardCollectionRow),
                p => (p as DashboardCollectionRow)?.CanOpen ?? false);
            ViewActivityCommand = new RelayCommand(
                p => OpenActivityDetail(p as DashboardActivityRow),
                p => (p as DashboardActivityRow)?.CanOpen ?? false);
            // The top-unpaid shortcut also needs the customers read permission.
            // OpenTopUnpaidCustomer checks that permission again, because an enabled state can be
            // stale.
            ViewTopUnpaidCommand = new RelayCommand(
                p => OpenTopUnpaidCustomer(p as DashboardTopUnpaidRow),
                p => CanViewCustomers && ((p as DashboardTopUnpaidRow)?.CanOpen ?? false));
            ComingSoonCommand = new RelayCommand(p => ShowComingSoon(p as string));
            // The Coming Soon toast uses a one-shot timer: its Tick stops the timer and clears the
            // text, and ShowComingSoon restarts it so that each click gets the full 2.4 seconds.
            _comingSoonTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.4) };
            _comingSoonTimer.Tick += (_, _) =>
            {
                _comingSoonTimer.Stop();
                ComingSoon = null;
            };
            // Notices work the same way with a 3.2-second timer, which ShowNotice restarts on each
            // message.
            _noticeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3.2) };
            _noticeTimer.Tick += (_, _) =>
            {
                _noticeTimer.Stop();
                Notice = "";
            };
        }

        /// <summary>Binds the signed-in user, refreshes everything permission-dependent and starts the heartbeat.</summary>
        public void Initialize(ApiUser user)
        {
            // Every name, greeting and permission property reads _user directly when it is asked,
            // so after swapping the user each one is re-raised here to make the bindings read it
            // again.
            _user = user;
            OnPropertyChanged(nameof(UserName));
            OnPropertyChanged(nameof(UserFullName));
            OnPropertyChanged(nameof(UserInitials));
            OnPropertyChanged(nameof(UserRole));
            OnPropertyChanged(nameof(Greeting));
            OnPropertyChanged(nameof(TodayLabel));
            OnPropertyChanged(nameof(CanViewTransactions));
            OnPropertyChanged(nameof(CanViewApprovals));
            OnPropertyChanged(nameof(CanViewReturns));
            OnPropertyChanged(nameof(CanViewProducts));
            OnPropertyChanged(nameof(CanViewCustomers));
            OnPropertyChanged(nameof(CanViewPayments));
            OnPropertyChanged(nameof(CanViewCreditNotes));
            OnPropertyChanged(nameof(CanViewOrders));
            OnPropertyChanged(nameof(CanViewInvoices));
            OnPropertyChanged(nameof(CanViewStockLevels));
            OnPropertyChanged(nameof(CanViewAdjustments));
            OnPropertyChanged(nameof(CanViewStockMovements));
            OnPropertyChanged(nameof(CanViewExpiry));
            OnPropertyChanged(nameof(CanViewDistribution));
            OnPropertyChanged(nameof(CanViewSuppliers));
            OnPropertyChanged(nameof(CanViewPos));
            OnPropertyChanged(nameof(CanOpenPosTerminal));
            OnPropertyChanged(nameof(CanViewPosSessions));
            OnPropertyChanged(nameof(CanViewPosTerminals));
            OnPropertyChanged(nameof(HasExpensesModule));
            OnPropertyChanged(nameof(RevenueChartTitle));
            OnPropertyChanged(nameof(CanViewExpenses));
            OnPropertyChanged(nameof(CanViewReports));
            OnPropertyChanged(nameof(CanViewBranches));
            OnPropertyChanged(nameof(CanViewRoles));
            OnPropertyChanged(nameof(CanViewUsers));
            OnPropertyChanged(nameof(CanViewPriceLevels));
            OnPropertyChanged(nameof(CanViewUnits));
            OnPropertyChanged(nameof(CanViewDiscountTypes));
            OnPropertyChanged(nameof(CanViewDashboard));
            OnPropertyChanged(nameof(CanAddProduct));
            OnPropertyChanged(nameof(CanAddCustomer));
            OnPropertyChanged(nameof(CanRecordExpense));
            // The overview and the approvals badge load only for users who are allowed to see
            // them; both calls are fire-and-forget and handle their own errors.
            if (CanViewDashboard)
            {
                _ = LoadDashboardAsync();
            }
            if (CanViewApprovals)
            {
                _ = RefreshApprovalCountAsync();
            }
            // Reading the pending state again through the property raises a notification and a
            // command requery if the state changed since construction.
            UpdateReady = _updates.IsUpdatePending;
            // Starting the timer only schedules the first tick 20 seconds later, so one heartbeat
            // runs straight away to set Online and the badge without waiting.
            _heartbeatTimer.Start();
            _ = HeartbeatTickAsync();
        }

        /// <summary>Stops the timers and unhooks the service events when the dashboard is torn down.</summary>
        public void Deactivate()
        {
            // Stops the heartbeat and support chat polling, removes the handlers that the
            // constructor attached to long-lived services, and disposes the settings page. No
            // other cached section is disposed here.
            _heartbeatTimer.Stop();
            SupportChat?.Stop();
            _updates.UpdateStaged -= OnUpdateStaged;
            _settings.CompanyLogoChanged -= OnCompanyLogoChanged;
            _settingsVm?.Dispose();
        }

        public ICommand OpenRegisterCommand { get; }
        public ICommand OpenCustomersCommand { get; }
        public ICommand ToggleArMenuCommand { get; }
        public ICommand OpenPaymentsCommand { get; }
        public ICommand OpenCreditNotesCommand { get; }
        public ICommand OpenOrdersCommand { get; }
        public ICommand OpenInvoicesCommand { get; }
        public ICommand OpenProductsCommand { get; }
        public ICommand ToggleInventoryMenuCommand { get; }
        public ICommand TogglePosMenuCommand { get; }
        public ICommand OpenPosSessionsCommand { get; }
        public ICommand OpenPosTerminalsCommand { get; }
        public ICommand ToggleAdminMenuCommand { get; }
        public ICommand OpenBranchesCommand { get; }
        public ICommand OpenRolesCommand { get; }
        public ICommand OpenUsersCommand { get; }
        public ICommand OpenStockLevelsCommand { get; }
        public ICommand OpenGoodsReceiptCommand { get; }
        public ICommand OpenAdjustmentsCommand { get; }
        public ICommand OpenStockMovementsCommand { get; }
        public ICommand OpenExpiryCommand { get; }
        public ICommand OpenDistributionCommand { get; }
        public ICommand OpenSuppliersCommand { get; }
        public ICommand OpenPaymentMethodsCommand { get; }
        public ICommand OpenPriceLevelsCommand { get; }
        public ICommand OpenUnitsCommand { get; }
        public ICommand OpenDiscountTypesCommand { get; }
        public ICommand OpenTransactionsCommand { get; }
        public ICommand OpenApprovalsCommand { get; }
        public ICommand OpenReturnsCommand { get; }
        public ICommand OpenExpensesCommand { get; }
        public ICommand OpenReportsCommand { get; }
        public ICommand ShowHomeCommand { get; }
        public ICommand OpenSettingsCommand { get; }
        public ICommand OpenAccountSettingsCommand { get; }
        public ICommand LogoutCommand { get; }
        public ICommand ToggleThemeCommand { get; }
        public ICommand ToggleUserMenuCommand { get; }
        public ICommand RefreshCommand { get; }

        /// <summary>Opens the live register (amber chip on the Dashboard Overview).</summary>
        public ICommand NewSaleCommand { get; }

        /// <summary>Quick-creates a product (Dashboard Overview chip).</summary>
        public ICommand AddProductCommand { get; }

        /// <summary>Quick-creates a customer (Dashboard Overview chip).</summary>
        public ICommand NewCustomerCommand { get; }

        /// <summary>Records an expense (Dashboard Overview chip).</summary>
        public ICommand RecordExpenseCommand { get; }
        public ICommand SetPeriod7Command { get; }
        public ICommand SetPeriod30Command { get; }
        public ICommand SetPeriod90Command { get; }
        public ICommand ViewCollectionCommand { get; }
        public ICommand ViewActivityCommand { get; }
        public ICommand ViewTopUnpaidCommand { get; }

        /// <summary>
        /// Stays null until the first transaction row is opened; EnsureTxnDetail creates it and
        /// sets it through this setter, so the drawer binding receives the new instance.
        /// </summary>
        public TransactionDetailViewModel TxnDetail
        {
            get => _txnDetail;
            private set => SetProperty(ref _txnDetail, value);
        }

        /// <summary>The payment collection (one check posted against possibly several invoices)
        /// shown in the detail drawer. Null when nothing is selected; while loading the drawer
        /// only shows its spinner and header skeleton, never the previously-opened collection.</summary>
        public CheckCollectionRow PaymentCollectionDetail
        {
            get => _paymentCollectionDetail;
            private set
            {
                // Every change to the selected collection may change whether content is shown, so
                // the combined flag is raised together with it.
                if (SetProperty(ref _paymentCollectionDetail, value))
                {
                    OnPropertyChanged(nameof(HasPaymentCollectionContent));
                }
            }
        }
        public bool PaymentCollectionOpen
        {
            get => _paymentCollectionOpen;
            private set => SetProperty(ref _paymentCollectionOpen, value);
        }
        public bool IsPaymentCollectionLoading
        {
            get => _paymentCollectionLoading;
            private set
            {
                if (SetProperty(ref _paymentCollectionLoading, value))
                {
                    OnPropertyChanged(nameof(HasPaymentCollectionContent));
                }
            }
        }
        public string PaymentCollectionError
        {
            get => _paymentCollectionError;
            private set
            {
                if (SetProperty(ref _paymentCollectionError, value))
                {
                    OnPropertyChanged(nameof(HasPaymentCollectionError));
                    OnPropertyChanged(nameof(HasPaymentCollectionContent));
                }
            }
        }
        public bool HasPaymentCollectionError => _paymentCollectionError.Length > 0;
        /// <summary>
        /// The drawer body shows only when a collection has loaded, no load is still pending and
        /// there is no error. During a load the old collection has already been cleared, so stale
        /// content cannot appear.
        /// </summary>
        public bool HasPaymentCollectionContent =>
            _paymentCollectionDetail != null && !_paymentCollectionLoading && !HasPaymentCollectionError;

        /// <summary>
        /// Created on first read and cached in its field, so the binding always sees the same
        /// command instance.
        /// </summary>
        public ICommand ClosePaymentCollectionDetailCommand =>
            _closePaymentCollectionDetail ?? (_closePaymentCollectionDetail = new RelayCommand(_ => ClosePaymentCollection()));

        /// <summary>
        /// Resets all four drawer properties. It leaves _paymentCollectionRequest unchanged.
        /// </summary>
        private void ClosePaymentCollection()
        {
            PaymentCollectionOpen = false;
            IsPaymentCollectionLoading = false;
            PaymentCollectionError = "";
            PaymentCollectionDetail = null;
        }

        /// <summary>
        /// Enabled only when the open collection has at least one payment id.
        /// OpenPaymentCollectionAsync calls InvalidateRequerySuggested when it finishes so that
        /// this check runs again.
        /// </summary>
        public ICommand ReprintPaymentCollectionCommand =>
            _reprintPaymentCollection ?? (_reprintPaymentCollection = new RelayCommand(
                _ => ReprintPaymentCollection(PaymentCollectionDetail?.PaymentIds),
                _ => PaymentCollectionDetail?.PaymentIds is { Count: > 0 }));

        /// <summary>Transient toast shown for features not built yet (Coming Soon sidebar items).</summary>
        public ICommand ComingSoonCommand { get; }

        /// <summary>Opens the Support chat from the top-bar chat icon.</summary>
        public ICommand OpenSupportChatCommand { get; }

        /// <summary>The floating bottom-right support chat; null for local-server installs,
        /// where there is no support backend to talk to.</summary>
        public SupportChatViewModel SupportChat { get; }
        public bool IsSupportChatAvailable => SupportChat != null;

        /// <summary>Null while on the dashboard; otherwise the active page (Customers, a Products page, …).</summary>
        public ViewModelBase CurrentSection
        {
            // Switches the page and then updates everything that depends on which page is shown.
            get => _currentSection;
            private set
            {
                if (SetProperty(ref _currentSection, value))
                {
                    // SetProperty has just stored the new page, so the IsXSection checks below
                    // describe the destination. A submenu stays open only if the new page belongs
                    // to its group.
                    if (!IsInventorySection)
                    {
                        // Collapse each submenu whose section is no longer shown.
                        InventoryMenuOpen = false;
                    }
                    if (!IsArSection)
                    {
                        ArMenuOpen = false;
                    }
                    if (!IsAdminSection)
                    {
                        AdminMenuOpen = false;
                    }
                    if (!IsPosSection)
                    {
                        PosMenuOpen = false;
                    }
                    // Navigating to any section closes the transaction drawer and the
                    // payment-collection drawer.
                    if (value != null)
                    {
                        _txnDetail?.Close();
                        ClosePaymentCollection();
                    }
                    OnPropertyChanged(nameof(IsHome));
                    OnPropertyChanged(nameof(IsCustomersSection));
                    OnPropertyChanged(nameof(IsPaymentsSection));
                    OnPropertyChanged(nameof(IsCreditNotesSection));
                    OnPropertyChanged(nameof(IsOrdersSection));
                    OnPropertyChanged(nameof(IsInvoicesSection));
                    OnPropertyChanged(nameof(IsBranchesSection));
                    OnPropertyChanged(nameof(IsRolesSection));
                    OnPropertyChanged(nameof(IsUsersSection));
                    OnPropertyChanged(nameof(IsProductsSection));
                    OnPropertyChanged(nameof(IsStockLevelsSection));
                    OnPropertyChanged(nameof(IsGoodsReceiptsSection));
                    OnPropertyChanged(nameof(IsGoodsReceiptFormSection));
                    OnPropertyChanged(nameof(IsAdjustmentsSection));
                    OnPropertyChanged(nameof(IsStockMovementsSection));
                    OnPropertyChanged(nameof(IsExpirySection));
                    OnPropertyChanged(nameof(IsDistributionSection));
                    OnPropertyChanged(nameof(IsSuppliersSection));
                    OnPropertyChanged(nameof(IsPosSessionsSection));
                    OnPropertyChanged(nameof(IsPosTerminalsSection));
                    OnPropertyChanged(nameof(IsPosSection));
                    OnPropertyChanged(nameof(IsFullScreenSection));
                    OnPropertyChanged(nameof(SidebarWidth));
                    OnPropertyChanged(nameof(IsInventorySection));
                    OnPropertyChanged(nameof(IsArSection));
                    OnPropertyChanged(nameof(IsPaymentMethodsSection));
                    OnPropertyChanged(nameof(IsPriceLevelsSection));
                    OnPropertyChanged(nameof(IsUnitsSection));
                    OnPropertyChanged(nameof(IsDiscountTypesSection));
                    OnPropertyChanged(nameof(IsAdminSection));
                    OnPropertyChanged(nameof(IsTransactionsSection));
                    OnPropertyChanged(nameof(IsApprovalsSection));
                    OnPropertyChanged(nameof(IsReturnsSection));
                    OnPropertyChanged(nameof(IsExpensesSection));
                    OnPropertyChanged(nameof(IsReportsSection));
                    OnPropertyChanged(nameof(IsSettingsSection));
                    // The company name and logo are re-raised on every page change, so edits made
                    // in settings appear as soon as the user navigates. The CompanyLogo getter
                    // reloads the file only when its path has changed.
                    OnPropertyChanged(nameof(CompanyName));
                    OnPropertyChanged(nameof(CompanyNameUpper));
                    OnPropertyChanged(nameof(CompanyInitials));
                    OnPropertyChanged(nameof(CompanyLogo));
                    OnPropertyChanged(nameof(HasCompanyLogo));
                    OnPropertyChanged(nameof(ShowDashboardHome));
                    OnPropertyChanged(nameof(ShowWelcomeOnly));
                }
            }
        }

        /// <summary>
        /// Returning home clears the page and, for permitted users, reloads the overview and the
        /// approvals badge so they are current when shown.
        /// </summary>
        private void ShowHome()
        {
            CurrentSection = null;
            if (CanViewDashboard)
            {
                _ = LoadDashboardAsync();
            }
            if (CanViewApprovals)
            {
                _ = RefreshApprovalCountAsync();
            }
        }

        /// <summary>The shared drawer; created only once it's first opened.</summary>
        private TransactionDetailViewModel EnsureTxnDetail()
        {
            // Without a user no drawer can be built, so callers receive null and must stop.
            if (_user == null)
            {
                return null;
            }
            if (_txnDetail == null)
            {
                // Built once and reused for every later row. Its Refresh reloads the overview when
                // the drawer reports a change, and its order link leads into OpenOrderDetail.
                var detail = new TransactionDetailViewModel(_api, _user, _salesReceiptPrinter,
                    _deliveryPrinter, _formPrinter, _settings)
                {
                    Refresh = () => { if (CanViewDashboard) { _ = LoadDashboardAsync(); } },
                    OrderDetailRequested = OpenOrderDetail
                };
                // The shell exposes the drawer's dialog through ActiveDialog, so each change in
                // the drawer is relayed as a change notification on this view model.
                detail.ActiveDialogChanged += () => OnPropertyChanged(nameof(ActiveDialog));
                detail.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(TransactionDetailViewModel.HasSelection))
                    {
                        OnPropertyChanged(nameof(HasTxnDetail));
                    }
                };
                TxnDetail = detail;
            }
            return _txnDetail;
        }

        /// <summary>
        /// Reads false until the drawer exists and then follows its HasSelection; the
        /// PropertyChanged handler attached in EnsureTxnDetail re-raises this flag.
        /// </summary>
        public bool HasTxnDetail => _txnDetail?.HasSelection ?? false;

        private void OpenCollectionDetail(DashboardCollectionRow row)
        {
            if (row == null || !row.CanOpen)
            {
                return;
            }
            // Rows whose source is "payment" open the collection drawer, which fetches every
            // invoice the payment was applied to. Any other source opens the transaction drawer,
            // seeded from the row.
            if (row.DrawerSource == "payment")
            {
                _ = OpenPaymentCollectionAsync(row.DrawerId);
                return;
            }
            OpenTxnDrawer(row.DrawerId, row.DrawerSource, row.Reference, row.Label, row.Status, row.Date);
        }

        private void OpenActivityDetail(DashboardActivityRow row)
        {
            if (row == null || !row.CanOpen)
            {
                return;
            }
            if (row.DrawerSource == "payment")
            {
                _ = OpenPaymentCollectionAsync(row.DrawerId);
                return;
            }
            // Activity rows carry the customer in Subtitle and the time in OccurredAt, so those
            // fields fill the drawer seed where collection rows use Label and Date.
            OpenTxnDrawer(row.DrawerId, row.DrawerSource, row.Reference, row.Subtitle, row.Status, row.OccurredAt);
        }

        private void OpenTxnDrawer(string id, string source, string reference,
            string customer, string status, DateTime? date)
        {
            var vm = EnsureTxnDetail();
            if (vm == null)
            {
                return;
            }
            // The drawer is opened with a SalesTransaction that holds only the fields the row
            // already has; the returned task is neither awaited nor kept.
            vm.OpenAsync(new SalesTransaction
            {
                Id = id,
                Source = source,
                ReferenceNo = reference,
                CustomerName = customer,
                Status = status,
                TransactedAt = date
            });
            // Opening may change the drawer's dialog, so ActiveDialog is raised for the host to
            // read again.
            OnPropertyChanged(nameof(ActiveDialog));
        }

        /// <summary>Opens the payment-collection drawer for one collection (all the invoices a
        /// single check was applied against) — the one row click yields the whole collection.</summary>
        private async Task OpenPaymentCollectionAsync(string paymentId)
        {
            if (_user == null)
            {
                return;
            }
            // Nothing is rendered for the new collection until its response lands
            // (see HasPaymentCollectionContent).
            PaymentCollectionDetail = null;
            PaymentCollectionError = "";
            IsPaymentCollectionLoading = true;
            PaymentCollectionOpen = true;
            // Captures the number for this request. Each continuation below compares it with the
            // counter before it touches shared state, so only the newest open writes to the
            // drawer.
            int request = ++_paymentCollectionRequest;
            try
            {
                // ConfigureAwait(true) resumes on the captured context, so the property setters
                // that follow run where the bindings expect them.
                CheckCollection collection = await _api.GetPaymentCollectionForPaymentAsync(paymentId).ConfigureAwait(true);
                if (request != _paymentCollectionRequest)
                {
                    return;
                }
                PaymentCollectionDetail = new CheckCollectionRow(collection);
            }
            catch (SeldarixApiException ex)
            {
                if (request != _paymentCollectionRequest)
                {
                    return;
                }
                // A 403 gets a permission message; any other API error gets a generic failure
                // line, and non-API exceptions fall through to the connection message below.
                PaymentCollectionError = ex.StatusCode == HttpStatusCode.Forbidden
                    ? "You don't have permission to view this payment."
                    : "Couldn't load the payment details.";
            }
            catch (Exception)
            {
                if (request != _paymentCollectionRequest)
                {
                    return;
                }
                PaymentCollectionError = "Couldn't load the payment details. Check the connection and try again.";
            }
            finally
            {
                // Only the newest request clears the spinner. If A finishes after B has started,
                // B's spinner stays on until B itself completes.
                if (request == _paymentCollectionRequest)
                {
                    IsPaymentCollectionLoading = false;
                }
                // Runs for every outcome, including dropped responses, so the reprint command's
                // can-execute check reads the current PaymentIds again.
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Needs at least one payment id and a configured receipt printer profile; without a
        /// printer profile the user gets a notice and nothing is fetched.
        /// </summary>
        private void ReprintPaymentCollection(IReadOnlyList<string> paymentIds)
        {
            if (paymentIds == null || paymentIds.Count == 0)
            {
                return;
            }
            PrinterProfile printer = _settings.ReceiptPrinter;
            if (printer == null)
            {
                ShowNotice("No receipt printer is configured (Settings).");
                return;
            }
            // Fire-and-forget: every failure inside the call is caught and turned into a notice.
            _ = ReprintAcknowledgementAsync(paymentIds, printer);
        }

        private async Task ReprintAcknowledgementAsync(IReadOnlyList<string> paymentIds, PrinterProfile printer)
        {
            try
            {
                // The receipt document is built from all of the collection's payment ids in one
                // request, then printed on the profile that was chosen before the call.
                PaymentReceiptDocument document = await _api.GetPaymentReceiptAsync(paymentIds).ConfigureAwait(true);
                // A success notice appears only when Print returns true; a false result shows no
                // notice here.
                if (_receiptPrinter.Print(document, printer))
                {
                    ShowNotice("Acknowledgement sent to the printer.");
                }
            }
            catch (Exception ex)
            {
                ShowNotice("Couldn't print the acknowledgement: " + ex.Message);
            }
        }

        /// <summary>The dialog currently raised by the transaction drawer, if any.</summary>
        public object ActiveDialog => _txnDetail?.ActiveDialog;

        /// <summary>
        /// Home means no page is shown. ShowDashboardHome and ShowWelcomeOnly then split home by
        /// the dashboard permission, so users without it get only the welcome view.
        /// </summary>
        public bool IsHome => _currentSection == null;
        public bool ShowDashboardHome => IsHome && CanViewDashboard;
        public bool ShowWelcomeOnly => IsHome && !CanViewDashboard;
        public bool IsCustomersSection => _currentSection is CustomersViewModel or CustomerDetailViewModel or CustomerFormViewModel;
        public bool IsPaymentsSection => _currentSection is PaymentsViewModel;
        public bool IsCreditNotesSection => _currentSection is CreditNotesViewModel;
        /// <summary>
        /// An order detail counts as Orders only when the Orders list opened it; one opened from
        /// transactions, returns, reports or invoices leaves the Orders entry unhighlighted.
        /// </summary>
        public bool IsOrdersSection => _currentSection is OrdersViewModel ||
            (_currentSection is OrderDetailViewModel && _orderDetailHost is OrdersViewModel);
        public bool IsInvoicesSection => _currentSection is InvoicesViewModel or InvoiceDetailViewModel;
        public bool IsPaymentMethodsSection => _currentSection is PaymentMethodsViewModel;
        public bool IsPriceLevelsSection => _currentSection is PriceLevelsViewModel;
        public bool IsUnitsSection => _currentSection is MeasurementUnitsViewModel;
        public bool IsDiscountTypesSection => _currentSection is DiscountTypesViewModel;
        /// <summary>
        /// Products pages belong to no collapsible group, so the CurrentSection setter closes every
        /// submenu when any of them opens.
        /// </summary>
        public bool IsProductsSection => _currentSection is ProductsViewModel or ProductDetailViewModel
            or ProductFormViewModel or ProductCategoriesViewModel or ProductPriceListViewModel;
        public bool IsStockLevelsSection => _currentSection is StockLevelsViewModel;
        public bool IsGoodsReceiptsSection => _currentSection is GoodsReceiptsViewModel or GoodsReceiptDetailViewModel;
        public bool IsGoodsReceiptFormSection => _currentSection is GoodsReceiptFormViewModel;
        public bool IsAdjustmentsSection => _currentSection is AdjustmentsViewModel;
        public bool IsStockMovementsSection => _currentSection is StockMovementsViewModel;
        public bool IsExpirySection => _currentSection is ExpiryTrackingViewModel;
        public bool IsDistributionSection => _currentSection is DistributionViewModel or BatchDistributionViewModel;
        public bool IsSuppliersSection => _currentSection is SuppliersViewModel;
        /// <summary>Sections that render edge-to-edge, without the host sidebar.</summary>
        public bool IsFullScreenSection => IsGoodsReceiptFormSection;
        public bool IsTransactionsSection => _currentSection is TransactionsViewModel;
        public bool IsApprovalsSection => _currentSection is ApprovalsViewModel;
        public bool IsReturnsSection => _currentSection is ReturnsViewModel;
        public bool IsExpensesSection => _currentSection is ExpensesViewModel or ExpenseFormViewModel or ExpenseCategoriesViewModel;
        public bool IsReportsSection => _currentSection is ReportsViewModel;
        public bool IsSettingsSection => _currentSection is SettingsViewModel;
        public bool IsBranchesSection => _currentSection is BranchesViewModel or BranchFormViewModel;
        public bool IsRolesSection => _currentSection is RolesViewModel or RolePermissionsViewModel;
        public bool IsUsersSection => _currentSection is UsersViewModel;

        /// <summary>
        /// All permission flags fall back to false while no user is bound, and each is computed on
        /// every read, not cached.
        /// </summary>
        public bool CanViewDashboard => _user?.HasPermission("dashboard.view") ?? false;
        /// <summary>Transactions monitoring is report data: no dedicated permission yet, so it
        /// rides on <c>reports.read</c>.</summary>
        public bool CanViewTransactions => _user?.HasPermission("reports.read") ?? false;
        public bool CanViewApprovals => _user?.HasPermission("approvals.view") ?? false;
        /// <summary>Returns are order-scoped (<c>orders.read</c>).</summary>
        public bool CanViewReturns => _user?.HasPermission("orders.read") ?? false;
        public bool CanViewProducts => _user?.HasPermission("products.read") ?? false;
        public bool CanViewCustomers => _user?.HasPermission("customers.read") ?? false;
        public bool CanViewPayments => _user?.HasPermission("payments.read") ?? false;
        /// <summary>Credit Notes is a distinct module (<c>credit_notes</c>) and permission group.</summary>
        public bool CanViewCreditNotes =>
            (_user?.HasModule("credit_notes") ?? false) && (_user?.HasPermission("credit_notes.view") ?? false);
        /// <summary>Orders / Invoices need the <c>orders</c> module as well as the permission.</summary>
        public bool CanViewOrders =>
            (_user?.HasModule("orders") ?? false) && (_user?.HasPermission("orders.read") ?? false);
        /// <summary>
        /// Invoices need the orders module plus invoices.read; a user with invoices.read but
        /// without the module does not see them.
        /// </summary>
        public bool CanViewInvoices =>
            (_user?.HasModule("orders") ?? false) && (_user?.HasPermission("invoices.read") ?? false);

        /// <summary>Whether this user sees the POS area in the sidebar menu (any POS admin page).</summary>
        public bool CanViewPos => (_user?.HasModule("pos") ?? false) &&
                                  (CanOpenPosTerminal || CanViewPosSessions || CanViewPosTerminals);

        /// <summary>Opening a POS terminal — the entry to the sales register.</summary>
        public bool CanOpenPosTerminal => _user?.HasPermission("pos.transactions.create") ?? false;

        /// <summary>
        /// CanViewPos combines these with the pos module, so holding the pos module without any of
        /// the three permissions still hides the POS area.
        /// </summary>
        public bool CanViewPosSessions => _user?.HasPermission("pos.session.read") ?? false;
        public bool CanViewPosTerminals => _user?.HasPermission("pos.terminals.read") ?? false;
        /// <summary>
        /// Stock levels, movements, expiry and suppliers all share inventory.read; adjustments need
        /// inventory.adjust instead.
        /// </summary>
        public bool CanViewStockLevels => _user?.HasPermission("inventory.read") ?? false;
        public bool CanViewAdjustments => _user?.HasPermission("inventory.adjust") ?? false;
        public bool CanViewStockMovements => _user?.HasPermission("inventory.read") ?? false;
        public bool CanViewExpiry => _user?.HasPermission("inventory.read") ?? false;
        public bool CanViewSuppliers => _user?.HasPermission("inventory.read") ?? false;
        public bool CanViewDistribution =>
            (_user?.HasModule("distribution") ?? false) && (_user?.HasPermission("distribution.view") ?? false);
        /// <summary>The module flag gates the whole Expenses section.</summary>
        public bool HasExpensesModule => _user?.HasModule("expenses") ?? false;

        /// <summary>The revenue chart plots revenue against expenses only when the Expenses
        /// module exists — otherwise it's a plain Revenue line.</summary>
        public string RevenueChartTitle => HasExpensesModule ? "Revenue vs Expenses" : "Revenue";
        /// <summary>
        /// Expenses and the expense quick action both need the expenses module as well as their own
        /// permission.
        /// </summary>
        public bool CanViewExpenses => HasExpensesModule && (_user?.HasPermission("expenses.read") ?? false);
        public bool CanViewReports => _user?.HasPermission("reports.read") ?? false;
        public bool CanViewBranches => _user?.HasPermission("branches.read") ?? false;
        /// <summary>
        /// Roles need users.read as well as roles.read; either one alone hides the page.
        /// </summary>
        public bool CanViewRoles => (_user?.HasPermission("roles.read") ?? false)
                                    && (_user?.HasPermission("users.read") ?? false);
        public bool CanViewUsers => _user?.HasPermission("users.read") ?? false;

        /// <summary>Price Levels is an opt-in module (id <c>price_levels</c>).</summary>
        public bool CanViewPriceLevels =>
            (_user?.HasModule("price_levels") ?? false) && (_user?.HasPermission("pricing.read") ?? false);

        /// <summary>Measurement units are master data, managed with the settings permission.</summary>
        public bool CanViewUnits => _user?.HasPermission("settings.manage") ?? false;
        public bool CanViewDiscountTypes => _user?.HasPermission("settings.manage") ?? false;
        /// <summary>
        /// These three flags control only the quick-action chips; the form openers themselves do
        /// not check permissions.
        /// </summary>
        public bool CanAddProduct => _user?.HasPermission("products.create") ?? false;
        public bool CanAddCustomer => _user?.HasPermission("customers.create") ?? false;
        public bool CanRecordExpense => HasExpensesModule && (_user?.HasPermission("expenses.create") ?? false);

        /// <summary>
        /// This is the pattern most list pages follow: stop if no user is bound, open the group's
        /// submenu, build and wire the view model once, show it, then reload it on every visit.
        /// </summary>
        private void OpenCustomers()
        {
            if (_user == null)
            {
                return;
            }
            // The submenu is opened before the page is switched. The CurrentSection setter would
            // close it only if the destination were outside the receivables group, and customers
            // belong to it.
            ArMenuOpen = true;
            if (_customersVm == null)
            {
                _customersVm = new CustomersViewModel(_api, _user);
                _customersVm.BackRequested += ShowHome;
                // These are event subscriptions (+=), made only inside the first-creation branch,
                // so the reused instance never collects duplicate handlers.
                _customersVm.OpenDetailRequested += OpenCustomerDetail;
                _customersVm.OpenFormRequested += OpenCustomerForm;
                _customersVm.Notify += ShowNotice;
            }
            CurrentSection = _customersVm;
            // The list reloads on every visit even though the instance is reused, so data changed
            // on other pages appears.
            _ = _customersVm.LoadAsync();
        }

        private void OpenPayments()
        {
            if (_user == null)
            {
                return;
            }
            ArMenuOpen = true;
            if (_paymentsVm == null)
            {
                _paymentsVm = new PaymentsViewModel(_api, _user, _receiptPrinter, _settings);
                // These callbacks are plain delegate assignments, so each slot holds exactly one
                // handler.
                _paymentsVm.BackRequested = ShowHome;
                _paymentsVm.Notify = ShowNotice;
            }
            CurrentSection = _paymentsVm;
            _ = _paymentsVm.LoadAsync();
        }

        private void OpenCreditNotes()
        {
            if (_user == null)
            {
                return;
            }
            ArMenuOpen = true;
            if (_creditNotesVm == null)
            {
                _creditNotesVm = new CreditNotesViewModel(_api, _user);
                _creditNotesVm.BackRequested = ShowHome;
                _creditNotesVm.Notify = ShowNotice;
                // The single-argument OpenCustomerDetail sets the Customers list as the back
                // target, so leaving a customer opened from credit notes goes to Customers, not
                // back to credit notes.
                _creditNotesVm.OpenCustomerRequested = OpenCustomerDetail;
            }
            CurrentSection = _creditNotesVm;
            _ = _creditNotesVm.LoadAsync();
        }

        private void OpenOrders()
        {
            if (_user == null)
            {
                return;
            }
            ArMenuOpen = true;
            if (_ordersVm == null)
            {
                // Only the API client is handed over. A row click leads to OpenOrderDetail, which
                // remembers this list as the page to return to.
                _ordersVm = new OrdersViewModel(_api);
                _ordersVm.BackRequested = ShowHome;
                _ordersVm.OrderDetailRequested = OpenOrderDetail;
            }
            CurrentSection = _ordersVm;
            _ = _ordersVm.LoadAsync();
        }

        private void OpenInvoices()
        {
            if (_user == null)
            {
                return;
            }
            ArMenuOpen = true;
            if (_invoicesVm == null)
            {
                _invoicesVm = new InvoicesViewModel(_api);
                _invoicesVm.BackRequested = ShowHome;
                _invoicesVm.InvoiceDetailRequested = OpenInvoiceDetail;
            }
            CurrentSection = _invoicesVm;
            _ = _invoicesVm.LoadAsync();
        }

        private void OpenPaymentMethods()
        {
            if (_user == null)
            {
                return;
            }
            // The admin master-data pages open the admin submenu; because the submenus are
            // exclusive, any other open group closes.
            AdminMenuOpen = true;
            if (_paymentMethodsVm == null)
            {
                _paymentMethodsVm = new PaymentMethodsViewModel(_api, _user);
                _paymentMethodsVm.BackRequested = ShowHome;
                _paymentMethodsVm.Notify = ShowNotice;
            }
            CurrentSection = _paymentMethodsVm;
            _ = _paymentMethodsVm.LoadAsync();
        }

        private void OpenPriceLevels()
        {
            if (_user == null)
            {
                return;
            }
            AdminMenuOpen = true;
            if (_priceLevelsVm == null)
            {
                _priceLevelsVm = new PriceLevelsViewModel(_api, _user);
                _priceLevelsVm.BackRequested = ShowHome;
                _priceLevelsVm.Notify = ShowNotice;
            }
            CurrentSection = _priceLevelsVm;
            _ = _priceLevelsVm.LoadAsync();
        }

        private void OpenDiscountTypes()
        {
            if (_user == null)
            {
                return;
            }
            AdminMenuOpen = true;
            if (_discountTypesVm == null)
            {
                _discountTypesVm = new DiscountTypesViewModel(_api, _user);
                _discountTypesVm.BackRequested = ShowHome;
                _discountTypesVm.Notify = ShowNotice;
            }
            CurrentSection = _discountTypesVm;
            _ = _discountTypesVm.LoadAsync();
        }

        private void OpenUnits()
        {
            if (_user == null)
            {
                return;
            }
            AdminMenuOpen = true;
            if (_unitsVm == null)
            {
                _unitsVm = new MeasurementUnitsViewModel(_api, _user);
                _unitsVm.BackRequested = ShowHome;
                _unitsVm.Notify = ShowNotice;
            }
            CurrentSection = _unitsVm;
            _ = _unitsVm.LoadAsync();
        }

        private void OpenProducts()
        {
            if (_user == null)
            {
                return;
            }
            if (_productsVm == null)
            {
                _productsVm = new ProductsViewModel(_api, _user);
                _productsVm.BackRequested = ShowHome;
                _productsVm.OpenDetailRequested = OpenProductDetail;
                _productsVm.OpenFormRequested = OpenProductForm;
                _productsVm.OpenCategoriesRequested = OpenProductCategories;
                _productsVm.OpenPriceListRequested = OpenProductPriceList;
            }
            CurrentSection = _productsVm;
            _ = _productsVm.LoadAsync();
        }

        private void OpenProductCategories()
        {
            if (_user == null)
            {
                return;
            }
            // Categories and the price list are fresh instances on each open, and their back
            // action calls OpenProducts, which reloads the products list.
            var vm = new ProductCategoriesViewModel(_api, _user);
            vm.BackRequested = OpenProducts;
            CurrentSection = vm;
            _ = vm.LoadAsync();
        }

        private void OpenProductPriceList()
        {
            if (_user == null)
            {
                return;
            }
            var vm = new ProductPriceListViewModel(_api, _user);
            vm.BackRequested = OpenProducts;
            CurrentSection = vm;
            _ = vm.LoadAsync();
        }

        private void OpenProductDetail(string productId)
        {
            if (_user == null)
            {
                return;
            }
            // Detail pages are never cached: each open builds a new view model for the given id,
            // and its back action returns to the Products list.
            var vm = new ProductDetailViewModel(_api, _user, productId);
            vm.BackRequested = OpenProducts;
            vm.EditRequested = OpenProductForm;
            CurrentSection = vm;
            _ = vm.InitializeAsync();
        }

        private void OpenProductForm(string productId)
        {
            // There is no user check here; the price-level flag comes out false when no user is
            // bound.
            var priceLevelsEnabled = _user?.HasModule("price_levels") ?? false;
            var vm = new ProductFormViewModel(_api, productId, priceLevelsEnabled);
            // Captured before the form runs, so the toast says "updated" or "created" according to
            // how the form was opened.
            bool wasEdit = vm.IsEdit;
            vm.Cancelled = OpenProducts;
            // After saving, the user lands on the saved product's detail page, opened with the id
            // the form passes back.
            vm.Applied = id =>
            {
                OpenProductDetail(id);
                ShowNotice(wasEdit ? "Product updated" : "Product created");
            };
            CurrentSection = vm;
            _ = vm.InitializeAsync();
        }

        private void OpenStockLevels()
        {
            if (_user == null)
            {
                return;
            }
            InventoryMenuOpen = true;
            if (_stockLevelsVm == null)
            {
                _stockLevelsVm = new StockLevelsViewModel(_api, _user);
                _stockLevelsVm.BackRequested = ShowHome;
                // "Receive stock" from stock levels opens a blank goods-receipt form, because a
                // null id means a new receipt.
                _stockLevelsVm.ReceiveStockRequested = () => OpenGoodsReceiptForm(null);
                _stockLevelsVm.Notify = ShowNotice;
            }
            CurrentSection = _stockLevelsVm;
            _ = _stockLevelsVm.LoadAsync();
        }

        private void OpenGoodsReceipts()
        {
            if (_user == null)
            {
                return;
            }
            InventoryMenuOpen = true;
            if (_goodsReceiptsVm == null)
            {
                _goodsReceiptsVm = new GoodsReceiptsViewModel(_api, _user);
                _goodsReceiptsVm.BackRequested = ShowHome;
                _goodsReceiptsVm.OpenFormRequested = OpenGoodsReceiptForm;
                _goodsReceiptsVm.DetailRequested = OpenGoodsReceiptDetail;
                _goodsReceiptsVm.Notify = ShowNotice;
            }
            CurrentSection = _goodsReceiptsVm;
            _ = _goodsReceiptsVm.LoadAsync();
        }

        private void OpenAdjustments()
        {
            if (_user == null)
            {
                return;
            }
            InventoryMenuOpen = true;
            if (_adjustmentsVm == null)
            {
                _adjustmentsVm = new AdjustmentsViewModel(_api, _user);
                _adjustmentsVm.BackRequested = ShowHome;
                _adjustmentsVm.Notify = ShowNotice;
            }
            CurrentSection = _adjustmentsVm;
            _ = _adjustmentsVm.LoadAsync();
        }

        private void OpenStockMovements()
        {
            if (_user == null)
            {
                return;
            }
            InventoryMenuOpen = true;
            if (_stockMovementsVm == null)
            {
                _stockMovementsVm = new StockMovementsViewModel(_api, _user);
                _stockMovementsVm.BackRequested = ShowHome;
                _stockMovementsVm.Notify = ShowNotice;
            }
            CurrentSection = _stockMovementsVm;
            _ = _stockMovementsVm.LoadAsync();
        }

        private void OpenExpiry()
        {
            if (_user == null)
            {
                return;
            }
            InventoryMenuOpen = true;
            if (_expiryVm == null)
            {
                _expiryVm = new ExpiryTrackingViewModel(_api, _user);
                _expiryVm.BackRequested = ShowHome;
                _expiryVm.Notify = ShowNotice;
            }
            CurrentSection = _expiryVm;
            _ = _expiryVm.LoadAsync();
        }

        /// <summary>
        /// Batch distribution is a fresh page per batch; its back action reopens the Distribution
        /// list, which reloads it.
        /// </summary>
        private void OpenBatchDistribution(string batchId)
        {
            if (_user == null)
            {
                return;
            }
            var vm = new BatchDistributionViewModel(_api, _user, _settings, batchId)
            {
                BackRequested = OpenDistribution,
                Notify = ShowNotice
            };
            CurrentSection = vm;
            _ = vm.InitializeAsync();
        }

        private void OpenPosSessions()
        {
            if (_user == null)
            {
                return;
            }
            PosMenuOpen = true;
            if (_posSessionsVm == null)
            {
                _posSessionsVm = new PosSessionsViewModel(_api, _user);
                _posSessionsVm.BackRequested = ShowHome;
                _posSessionsVm.Notify = ShowNotice;
                // Forwards the closed session's id to PosSessionClosed so the host can react.
                _posSessionsVm.SessionClosed = id => PosSessionClosed?.Invoke(id);
            }
            CurrentSection = _posSessionsVm;
            _ = _posSessionsVm.LoadAsync();
        }

        private void OpenPosTerminals()
        {
            if (_user == null)
            {
                return;
            }
            PosMenuOpen = true;
            if (_posTerminalsVm == null)
            {
                _posTerminalsVm = new PosTerminalsViewModel(_api, _user);
                _posTerminalsVm.BackRequested = ShowHome;
                _posTerminalsVm.Notify = ShowNotice;
            }
            CurrentSection = _posTerminalsVm;
            _ = _posTerminalsVm.LoadAsync();
        }

        private void OpenSuppliers()
        {
            if (_user == null)
            {
                return;
            }
            InventoryMenuOpen = true;
            if (_suppliersVm == null)
            {
                // Unlike the other list pages, no BackRequested callback is assigned to the
                // suppliers page.
                _suppliersVm = new SuppliersViewModel(_api, _user);
                _suppliersVm.Notify = ShowNotice;
            }
            CurrentSection = _suppliersVm;
            _ = _suppliersVm.LoadAsync();
        }

        private void OpenDistribution()
        {
            if (_user == null)
            {
                return;
            }
            InventoryMenuOpen = true;
            if (_distributionVm == null)
            {
                _distributionVm = new DistributionViewModel(_api, _user, _settings);
                _distributionVm.BackRequested = ShowHome;
                _distributionVm.Notify = ShowNotice;
                _distributionVm.OpenBatchRequested = OpenBatchDistribution;
            }
            CurrentSection = _distributionVm;
            _ = _distributionVm.LoadAsync();
        }

        private void OpenGoodsReceiptDetail(string receiptId)
        {
            if (_user == null)
            {
                return;
            }
            InventoryMenuOpen = true;
            var vm = new GoodsReceiptDetailViewModel(_api, _user, receiptId);
            vm.BackRequested = OpenGoodsReceipts;
            vm.EditRequested = OpenGoodsReceiptForm;
            // After a delete the receipts list reopens (and reloads), and the message the detail
            // page passes back appears as a toast.
            vm.Deleted = message =>
            {
                OpenGoodsReceipts();
                ShowNotice(message);
            };
            CurrentSection = vm;
            _ = vm.InitializeAsync();
        }

        private void OpenGoodsReceiptForm(string receiptId)
        {
            if (_user == null)
            {
                return;
            }
            // Opens the form as a full-screen page, so SidebarWidth drops to zero. No submenu is
            // opened, but IsInventorySection counts the form, so an open Inventory submenu stays
            // open.
            var vm = new GoodsReceiptFormViewModel(_api, _user, receiptId);
            vm.Cancelled = OpenGoodsReceipts;
            vm.Applied = message =>
            {
                OpenGoodsReceipts();
                ShowNotice(message);
            };
            CurrentSection = vm;
            _ = vm.InitializeAsync();
        }

        private void OpenTransactions()
        {
            // The shared accessor means the transactions list and a "pos" search result use the
            // same instance.
            var vm = EnsureTransactionsVm();
            if (vm == null)
            {
                return;
            }
            CurrentSection = vm;
            _ = vm.LoadAsync();
        }

        /// <summary>
        /// Builds the transactions view model once, with the printers it needs, and returns null
        /// while no user is bound.
        /// </summary>
        private TransactionsViewModel EnsureTransactionsVm()
        {
            if (_user == null)
            {
                return null;
            }
            if (_transactionsVm == null)
            {
                _transactionsVm = new TransactionsViewModel(_api, _user, _salesReceiptPrinter,
                    _deliveryPrinter, _formPrinter, _settings);
                _transactionsVm.BackRequested = ShowHome;
                _transactionsVm.OrderDetailRequested = OpenOrderDetail;
            }
            return _transactionsVm;
        }

        private void OpenApprovals()
        {
            if (_user == null)
            {
                return;
            }
            if (_approvalsVm == null)
            {
                _approvalsVm = new ApprovalsViewModel(_api, _user);
                _approvalsVm.BackRequested = ShowHome;
                _approvalsVm.Notify = ShowNotice;
                // When the approvals page reports that its counts changed, the sidebar badge is
                // refetched instead of waiting for the next heartbeat.
                _approvalsVm.CountsChanged = () => _ = RefreshApprovalCountAsync();
            }
            CurrentSection = _approvalsVm;
            _ = _approvalsVm.LoadAsync();
        }

        private void OpenReturns()
        {
            if (_user == null)
            {
                return;
            }
            if (_returnsVm == null)
            {
                _returnsVm = new ReturnsViewModel(_api, _user, _salesReceiptPrinter,
                    _deliveryPrinter, _formPrinter, _settings);
                _returnsVm.BackRequested = ShowHome;
                _returnsVm.OrderDetailRequested = OpenOrderDetail;
            }
            CurrentSection = _returnsVm;
            _ = _returnsVm.LoadAsync();
        }

        /// <summary>
        /// Dispatches on the result type string. Types not listed here do nothing, and title is
        /// used only for "pos" results.
        /// </summary>
        private void OpenSearchResult(string type, string id, string title)
        {
            switch (type)
            {
                case "orders":
                    OpenOrderDetail(id);
                    break;
                case "invoices":
                    OpenInvoiceDetail(id);
                    break;
                case "products":
                    OpenProductDetail(id);
                    break;
                case "customers":
                    OpenCustomerDetail(id);
                    break;
                case "receipts":
                    OpenGoodsReceiptDetail(id);
                    break;
                case "pos":
                {
                    var vm = EnsureTransactionsVm();
                    if (vm == null)
                    {
                        break;
                    }
                    CurrentSection = vm;
                    _ = vm.LoadAsync();
                    // The list load and the detail open start together without awaiting each
                    // other, so the detail can appear while the list is still loading.
                    _ = vm.OpenDetailAsync(id, "pos", title, null);
                    break;
                }
                case "expenses":
                    // OpenExpenses runs first because it creates _expensesVm on first use, which
                    // the detail call then uses.
                    OpenExpenses();
                    _ = _expensesVm.OpenDetailAsync(id);
                    break;
            }
        }

        private void OpenExpenses()
        {
            if (_user == null)
            {
                return;
            }
            if (_expensesVm == null)
            {
                _expensesVm = new ExpensesViewModel(_api, _user);
                _expensesVm.BackRequested = ShowHome;
                _expensesVm.OpenFormRequested = OpenExpenseForm;
                _expensesVm.OpenCategoriesRequested = OpenExpenseCategories;
            }
            CurrentSection = _expensesVm;
            _ = _expensesVm.LoadAsync();
        }

        private void OpenUsers()
        {
            if (_user == null)
            {
                return;
            }
            AdminMenuOpen = true;
            if (_usersVm == null)
            {
                _usersVm = new UsersViewModel(_api, _user);
                _usersVm.BackRequested = ShowHome;
                _usersVm.Notify = ShowNotice;
            }
            CurrentSection = _usersVm;
            _ = _usersVm.LoadAsync();
        }

        private void OpenBranches()
        {
            if (_user == null)
            {
                return;
            }
            AdminMenuOpen = true;
            if (_branchesVm == null)
            {
                _branchesVm = new BranchesViewModel(_api, _user);
                _branchesVm.BackRequested = ShowHome;
                _branchesVm.OpenFormRequested = OpenBranchForm;
                _branchesVm.Notify = ShowNotice;
            }
            CurrentSection = _branchesVm;
            _ = _branchesVm.LoadAsync();
        }

        /// <summary>
        /// Branch forms are fresh pages, and saving or cancelling returns to the Branches list,
        /// which reloads it.
        /// </summary>
        private void OpenBranchForm(string branchId)
        {
            var vm = new BranchFormViewModel(_api, branchId);
            bool wasEdit = vm.IsEdit;
            vm.Cancelled = OpenBranches;
            vm.Applied = _ =>
            {
                OpenBranches();
                ShowNotice(wasEdit ? "Branch updated" : "Branch created");
            };
            AdminMenuOpen = true;
            CurrentSection = vm;
            _ = vm.InitializeAsync();
        }

        private void OpenRoles()
        {
            if (_user == null)
            {
                return;
            }
            AdminMenuOpen = true;
            if (_rolesVm == null)
            {
                _rolesVm = new RolesViewModel(_api, _user);
                _rolesVm.BackRequested = ShowHome;
                _rolesVm.OpenPermissionsRequested = OpenRolePermissions;
                _rolesVm.Notify = ShowNotice;
            }
            CurrentSection = _rolesVm;
            _ = _rolesVm.LoadAsync();
        }

        private void OpenRolePermissions(string roleId)
        {
            if (_user == null)
            {
                return;
            }
            var vm = new RolePermissionsViewModel(_api, _user, roleId);
            vm.BackRequested = OpenRoles;
            vm.Notify = ShowNotice;
            AdminMenuOpen = true;
            CurrentSection = vm;
            _ = vm.InitializeAsync();
        }

        private void OpenReports()
        {
            if (_user == null)
            {
                return;
            }
            if (_reportsVm == null)
            {
                _reportsVm = new ReportsViewModel(_api, _user, _settings, _salesReceiptPrinter, _deliveryPrinter, _formPrinter, _receiptPrinter);
                _reportsVm.BackRequested = ShowHome;
                _reportsVm.OrderDetailRequested = OpenOrderDetail;
            }
            CurrentSection = _reportsVm;
            _ = _reportsVm.LoadAsync();
        }

        /// <summary>
        /// Public so the host can jump straight to settings. The page is built once, with a
        /// device-settings view model from the factory, and unlike the list pages it is not
        /// reloaded on each visit.
        /// </summary>
        public void OpenSettings()
        {
            if (_user == null)
            {
                return;
            }
            if (_settingsVm == null)
            {
                _settingsVm = new SettingsViewModel(_api, _user, _settings, _deviceSettingsFactory());
            }
            CurrentSection = _settingsVm;
        }

        private void OpenAccountSettings()
        {
            if (_user == null)
            {
                return;
            }
            if (_accountVm == null)
            {
                // Built once. A name change re-raises the identity properties bound by the sidebar
                // and top bar, and a forced sign-out is passed on through SessionEnded with the
                // page's message.
                _accountVm = new AccountSettingsViewModel(_api, _user)
                {
                    NameUpdated = () =>
                    {
                        // The sidebar card and the top-bar badge bind these — refresh both.
                        OnPropertyChanged(nameof(UserName));
                        OnPropertyChanged(nameof(UserFullName));
                        OnPropertyChanged(nameof(UserInitials));
                        OnPropertyChanged(nameof(Greeting));
                    },
                    SignOutRequired = message => SessionEnded?.Invoke(message)
                };
            }
            CurrentSection = _accountVm;
        }

        /// <summary>
        /// Like the other forms, it has no user check; cancel returns to Expenses and saving
        /// returns there with a toast.
        /// </summary>
        private void OpenExpenseForm(string expenseId)
        {
            var vm = new ExpenseFormViewModel(_api, expenseId);
            bool wasEdit = vm.IsEdit;
            vm.Cancelled = OpenExpenses;
            vm.Applied = _ =>
            {
                OpenExpenses();
                ShowNotice(wasEdit ? "Expense updated" : "Expense created");
            };
            CurrentSection = vm;
            _ = vm.InitializeAsync();
        }

        private void OpenExpenseCategories()
        {
            if (_user == null)
            {
                return;
            }
            var vm = new ExpenseCategoriesViewModel(_api, _user);
            vm.BackRequested = OpenExpenses;
            CurrentSection = vm;
            _ = vm.LoadAsync();
        }

        /// <summary>
        /// The default back target for customer detail is the Customers list.
        /// </summary>
        private void OpenCustomerDetail(string customerId)
            => OpenCustomerDetail(customerId, OpenCustomers);

        /// <summary>
        /// Callers that open a customer from somewhere else pass their own back action, so the user
        /// returns to where they came from; deleting a customer always goes to the Customers list.
        /// </summary>
        private void OpenCustomerDetail(string customerId, Action back)
        {
            if (_user == null)
            {
                return;
            }
            var vm = new CustomerDetailViewModel(_api, _user, customerId, _settings,
                _receiptPrinter, _salesReceiptPrinter, _deliveryPrinter, _formPrinter);
            vm.BackRequested = back;
            vm.OrderDetailRequested = OpenOrderDetail;
            vm.InvoiceDetailRequested = OpenInvoiceDetail;
            vm.Deleted = () =>
            {
                OpenCustomers();
                ShowNotice("Customer deleted");
            };
            vm.EditRequested = id => OpenCustomerForm(id);
            CurrentSection = vm;
            _ = vm.InitializeAsync();
        }

        /// <summary>
        /// Each open captures the page it came from and a local changed flag that the detail sets
        /// through Refresh. Going back restores that page and reloads it only if something changed.
        /// For example, a payment recorded from Transactions sets changed, so back calls
        /// transactions.LoadAsync.
        /// </summary>
        private void OpenOrderDetail(string orderId)
        {
            if (_user == null)
            {
                return;
            }
            ViewModelBase prev = CurrentSection;
            bool changed = false;
            // Stored before CurrentSection changes, so IsOrdersSection already sees the correct
            // source page when the setter raises it.
            _orderDetailHost = prev;
            var vm = new OrderDetailViewModel(_api, _user, orderId, null, _settings,
                _salesReceiptPrinter, _deliveryPrinter, _formPrinter, _receiptPrinter);
            vm.Refresh = () => changed = true;
            // Going back from a customer opened here returns to this same order instance, without
            // rebuilding or reloading it.
            vm.CustomerRequested = customerId =>
                OpenCustomerDetail(customerId, () => CurrentSection = vm);
            vm.BackRequested = () =>
            {
                // With no previous page (opened from home), back goes home, which reloads the
                // overview.
                if (prev == null)
                {
                    ShowHome();
                    return;
                }
                CurrentSection = prev;
                if (!changed)
                {
                    return;
                }
                // The flag is cleared before the reload, so a second back without new changes does
                // not reload again.
                changed = false;
                switch (prev)
                {
                    case TransactionsViewModel transactions:
                        _ = transactions.LoadAsync();
                        break;
                    case ReturnsViewModel returns:
                        _ = returns.LoadAsync();
                        break;
                    case ReportsViewModel reports:
                        _ = reports.LoadAsync();
                        break;
                    case OrdersViewModel orders:
                        _ = orders.LoadAsync();
                        break;
                    case InvoicesViewModel invoices:
                        _ = invoices.LoadAsync();
                        break;
                    case InvoiceDetailViewModel invoice:
                        _ = invoice.InitializeAsync();
                        break;
                }
            };
            // Opening from the Orders list keeps the receivables submenu open for the detail page.
            if (prev is OrdersViewModel)
            {
                ArMenuOpen = true;
            }
            CurrentSection = vm;
            _ = vm.InitializeAsync();
        }

        /// <summary>
        /// The same back and refresh pattern as order detail. An invoice opened from an order
        /// detail re-initializes that order on return, and an order opened from here returns to the
        /// invoice.
        /// </summary>
        private void OpenInvoiceDetail(string invoiceId)
        {
            if (_user == null)
            {
                return;
            }
            ViewModelBase prev = CurrentSection;
            bool changed = false;
            var vm = new InvoiceDetailViewModel(_api, _user, invoiceId, _settings, _formPrinter, _receiptPrinter);
            vm.Refresh = () => changed = true;
            vm.CustomerRequested = customerId =>
                OpenCustomerDetail(customerId, () => CurrentSection = vm);
            vm.OrderRequested = OpenOrderDetail;
            vm.BackRequested = () =>
            {
                if (prev == null)
                {
                    ShowHome();
                    return;
                }
                // The submenu is reopened before the page switch, so the setter keeps it open for
                // the Invoices list.
                if (prev is InvoicesViewModel)
                {
                    ArMenuOpen = true;
                }
                CurrentSection = prev;
                if (!changed)
                {
                    return;
                }
                changed = false;
                switch (prev)
                {
                    case InvoicesViewModel invoices:
                        _ = invoices.LoadAsync();
                        break;
                    case OrderDetailViewModel order:
                        _ = order.InitializeAsync();
                        break;
                }
            };
            ArMenuOpen = true;
            CurrentSection = vm;
            _ = vm.InitializeAsync();
        }

        private void OpenTopUnpaidCustomer(DashboardTopUnpaidRow row)
        {
            // Opens a customer only when customers are visible and the row has a non-empty
            // customer id; otherwise nothing happens.
            if (CanViewCustomers && row?.CustomerId is { Length: > 0 } id)
            {
                OpenCustomerDetail(id);
            }
        }

        private void OpenCustomerForm(string customerId)
        {
            // The module flags shape which fields the form offers; both are false while no user is
            // bound.
            var advancedEnabled = _user?.HasModule("advanced_customers") ?? false;
            var priceLevelsEnabled = _user?.HasModule("price_levels") ?? false;
            var vm = new CustomerFormViewModel(_api, customerId, advancedEnabled, priceLevelsEnabled);
            bool wasEdit = vm.IsEdit;
            vm.Cancelled = OpenCustomers;
            vm.Applied = _ =>
            {
                OpenCustomers();
                ShowNotice(wasEdit ? "Customer updated" : "Customer created");
            };
            CurrentSection = vm;
            _ = vm.InitializeAsync();
        }

        public bool IsLoading
        {
            get => _isLoading;
            // ShowContent depends on the loading flag, so every change to it re-raises
            // ShowContent.
            private set { if (SetProperty(ref _isLoading, value)) { OnPropertyChanged(nameof(ShowContent)); } }
        }

        public string LoadError
        {
            get => _loadError;
            private set
            {
                if (SetProperty(ref _loadError, value))
                {
                    OnPropertyChanged(nameof(HasLoadError));
                    OnPropertyChanged(nameof(ShowContent));
                }
            }
        }

        public bool HasLoadError => _loadError.Length > 0;
        /// <summary>
        /// Content appears only after at least one successful load, with no load pending and no
        /// error showing.
        /// </summary>
        public bool ShowContent => _loaded && !IsLoading && !HasLoadError;

        /// <summary>
        /// Overlapping loads are allowed. Each new call cancels the previous token and keeps its
        /// own local cts, so checks after the await refer to this call's token even after _loadCts
        /// has moved on.
        /// </summary>
        public async Task LoadDashboardAsync()
        {
            if (!CanViewDashboard)
            {
                return;
            }
            _loadCts?.Cancel();
            var cts = new System.Threading.CancellationTokenSource();
            _loadCts = cts;
            IsLoading = true;
            LoadError = "";
            try
            {
                // The overview is scoped to the API client's current branch and to the selected
                // Period string.
                var branchId = _api.Context.BranchId;
                var dashboard = await _api.GetDashboardAsync(Period, branchId, cts.Token);
                // Also covers a cancellation that arrives after the response but before Populate,
                // so a superseded result never overwrites newer data.
                if (cts.Token.IsCancellationRequested)
                {
                    return;
                }
                Populate(dashboard);
                _loaded = true;
            }
            catch (OperationCanceledException)
            {
                // Superseded by a newer request.
            }
            catch (SeldarixApiException ex)
            {
                // A 403 gets a fixed permission message; other API errors show the server's
                // message as it is.
                LoadError = ex.StatusCode == HttpStatusCode.Forbidden
                    ? "You don't have permission to view the dashboard overview."
                    : ex.Message;
            }
            catch (Exception)
            {
                LoadError = "Couldn't reach the server to load the dashboard. Check the connection and try again.";
            }
            finally
            {
                // A superseded call leaves IsLoading as it is, because the newer call set it and
                // will clear it. Example: load A is cancelled by load B, and A's finally does not
                // hide B's spinner.
                if (!cts.Token.IsCancellationRequested)
                {
                    IsLoading = false;
                }
            }
        }

        // ----- Revenue vs Expenses chart (viewBox 0 0 680 180) -----

        public bool HasRevenueTrend { get; private set; }
        /// <summary>
        /// The trend flags are auto-properties, so they raise no change notification themselves.
        /// </summary>
        public bool RevenueTrendUp { get; private set; }

        public Geometry RevenueLineGeometry
        {
            get => _revenueLineGeometry;
            private set => SetProperty(ref _revenueLineGeometry, value);
        }

        public Geometry ExpenseLineGeometry
        {
            get => _expenseLineGeometry;
            private set => SetProperty(ref _expenseLineGeometry, value);
        }

        public Geometry RevenueFillGeometry
        {
            get => _revenueFillGeometry;
            private set => SetProperty(ref _revenueFillGeometry, value);
        }

        public bool HasChart
        {
            get => _hasChart;
            private set => SetProperty(ref _hasChart, value);
        }

        /// <summary>
        /// Plots both series on one shared scale inside the 680-wide box. Example: totals 100, 200,
        /// 50 and expenses 40, 80, 0 give max 200 and step 340; revenue points become (0, 97.5),
        /// (340, 20) and (680, 136.25).
        /// </summary>
        private void BuildChart(DashboardRevenueChart chart)
        {
            ChartAxisLabels.Clear();
            List<DashboardChartPoint> data = chart.Data;
            // A line needs two points, and one point would make the step divide by zero, so
            // shorter series clear every geometry and hide the chart.
            if (data.Count < 2)
            {
                RevenueLineGeometry = null;
                ExpenseLineGeometry = null;
                RevenueFillGeometry = null;
                HasChart = false;
                return;
            }
            // The maximum is taken over both revenue and expenses, so both lines share one
            // vertical scale and the higher of the two touches the top gridline.
            decimal max = data.Max(p => Math.Max(p.Total, p.Expenses));
            if (max <= 0)
            {
                max = 1; // avoid divide-by-zero on an all-zero series
            }
            const double span = ChartBottom - ChartTop;
            double step = ChartWidth / (data.Count - 1);

            double X(int i) => i * step;
            // Maps 0 to the baseline at 175 and max to 20; for example, half of max lands at 175 −
            // 0.5 × 155 = 97.5.
            double Y(decimal v) => ChartBottom - (double)(v / max) * span;

            var revenuePts = new Point[data.Count];
            var expensePts = new Point[data.Count];
            for (int i = 0; i < data.Count; i++)
            {
                revenuePts[i] = new Point(X(i), Y(data[i].Total));
                expensePts[i] = new Point(X(i), Y(data[i].Expenses));
            }

            RevenueLineGeometry = SmoothLine(revenuePts);
            ExpenseLineGeometry = SmoothLine(expensePts);
            // The fill follows only the revenue line and closes down to the baseline across the
            // full width.
            RevenueFillGeometry = SmoothFill(revenuePts, ChartWidth, ChartBottom);

            // Shows up to seven labels at evenly spaced indexes that include the first and last
            // points. For 30 points, i × 29 / 6 rounds to 0, 5, 10, 14, 19, 24, 29; the 14 comes
            // from Math.Round's default rounding of 14.5 to even.
            int labelCount = Math.Min(7, data.Count);
            for (int i = 0; i < labelCount; i++)
            {
                int idx = labelCount == 1 ? 0 : (int)Math.Round(i * (data.Count - 1) / (double)(labelCount - 1));
                ChartAxisLabels.Add(FormatPeriodLabel(data[idx].Period, chart.GroupBy));
            }
            HasChart = true;
        }

        /// <summary>Appends Catmull-Rom smoothing for every segment after the current figure's
        /// StartPoint, converted to cubic Beziers.</summary>
        private static void AppendSmoothSegments(PathSegmentCollection segments, IReadOnlyList<Point> pts)
        {
            // Each segment from p1 to p2 becomes a cubic Bezier with control points one sixth of
            // the neighbouring chord away, which gives a uniform Catmull-Rom curve. At the ends a
            // missing neighbour is replaced by the endpoint itself. Example: (0, 97.5) to (340,
            // 20) before (680, 136.25) gives c1 ≈ (56.67, 84.58) and c2 ≈ (226.67, 13.54).
            for (int i = 0; i < pts.Count - 1; i++)
            {
                Point p0 = pts[i == 0 ? 0 : i - 1];
                Point p1 = pts[i];
                Point p2 = pts[i + 1];
                Point p3 = pts[i + 2 < pts.Count ? i + 2 : i + 1];
                var c1 = new Point(p1.X + (p2.X - p0.X) / 6.0, p1.Y + (p2.Y - p0.Y) / 6.0);
                var c2 = new Point(p2.X - (p3.X - p1.X) / 6.0, p2.Y - (p3.Y - p1.Y) / 6.0);
                segments.Add(new BezierSegment(c1, c2, p2, isStroked: true));
            }
        }

        /// <summary>
        /// Reads pts[0], so it needs at least one point; BuildChart calls it only with two or more.
        /// The geometry is frozen, which makes it immutable.
        /// </summary>
        private static Geometry SmoothLine(IReadOnlyList<Point> pts)
        {
            var figure = new PathFigure { StartPoint = pts[0], IsClosed = false, IsFilled = false };
            AppendSmoothSegments(figure.Segments, pts);
            var geometry = new PathGeometry();
            geometry.Figures.Add(figure);
            geometry.Freeze();
            return geometry;
        }

        /// <summary>
        /// Starts on the baseline at x = 0, goes up to the first point and along the curve, then
        /// drops to the baseline at width. The two vertical edges are unstroked, so only the fill
        /// shows there. BuildChart's points run from x = 0 to x = ChartWidth, so these edges are
        /// vertical.
        /// </summary>
        private static Geometry SmoothFill(IReadOnlyList<Point> pts, double width, double baseline)
        {
            var figure = new PathFigure
            {
                StartPoint = new Point(0, baseline),
                IsClosed = true,
                IsFilled = true
            };
            figure.Segments.Add(new LineSegment(pts[0], isStroked: false));
            AppendSmoothSegments(figure.Segments, pts);
            figure.Segments.Add(new LineSegment(new Point(width, baseline), isStroked: false));
            var geometry = new PathGeometry();
            geometry.Figures.Add(figure);
            geometry.Freeze();
            return geometry;
        }

        private static string FormatPeriodLabel(string period, string groupBy)
        {
            // Only daily groupings are parsed, with the invariant culture, and shown as two-digit
            // month/day. Other groupings, or strings that fail to parse, are shown unchanged.
            if (string.Equals(groupBy, "daily", StringComparison.OrdinalIgnoreCase)
                && DateTime.TryParse(period, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime day))
            {
                return day.ToString("MM/dd", CultureInfo.InvariantCulture);
            }
            return period;
        }

        /// <summary>
        /// Like the KPI strings, these flags and NearExpiryCount are auto-properties that raise no
        /// change notification themselves.
        /// </summary>
        public bool HasCollections { get; private set; }
        public bool HasTopProducts { get; private set; }
        public bool HasActivity { get; private set; }
        public bool HasInventoryAlerts { get; private set; }
        /// <summary>Lots within the near-expiry window — the review strip above the first
        /// inventory tab, shown only when there's something to act on.</summary>
        public int NearExpiryCount { get; private set; }
        /// <summary>
        /// Formatted with invariant grouping, so 1234 reads "1,234" in any culture.
        /// </summary>
        public string NearExpiryCountText =>
            NearExpiryCount.ToString("N0", CultureInfo.InvariantCulture);
        public bool HasNearExpiry => NearExpiryCount > 0;
        public bool HasArTopUnpaid { get; private set; }

        /// <summary>
        /// Invariant two-decimal format after the peso sign: 1234.5 becomes "₱1,234.50", and a
        /// negative value keeps its minus sign after the symbol.
        /// </summary>
        private static string Money(decimal value) => "₱" + value.ToString("N2", CultureInfo.InvariantCulture);

        private static string BuildSalesSubtitle(DashboardSales sales)
        {
            // Per-channel transaction counts.
            var parts = sales.Breakdown
                .Where(b => b.Count > 0)
                .Select(b => $"{b.Count:N0} {b.Label}")
                .ToList();
            return parts.Count == 0 ? "0 transactions" : string.Join("  ·  ", parts);
        }

        private static string BuildInventoryAlertsSubtitle(DashboardInventoryCounts c)
        {
            // Nonzero counts are listed in a fixed order (out of stock, low, near expiry, expired)
            // and joined with a spaced middle dot; when all are zero the text reads "No alerts".
            var parts = new List<string>();
            if (c.OutOfStock > 0)
            {
                parts.Add($"{c.OutOfStock:N0} out of stock");
            }
            if (c.LowStock > 0)
            {
                parts.Add($"{c.LowStock:N0} low stock");
            }
            if (c.ExpiringSoon > 0)
            {
                parts.Add($"{c.ExpiringSoon:N0} near expiry");
            }
            if (c.Expired > 0)
            {
                parts.Add($"{c.Expired:N0} expired");
            }
            return parts.Count == 0 ? "No alerts" : string.Join("  ·  ", parts);
        }

        // First name plus the last name's initial; falls back to the full name.
        public string UserName
        {
            get
            {
                // With a first name the result is the first name plus the last name's initial and
                // a period, or just the first name if there is no last name; without a first name
                // it falls back to the full name.
                string first = _user?.FirstName ?? "";
                string last = _user?.LastName ?? "";
                if (first.Length > 0)
                {
                    return last.Length > 0 ? $"{first} {last[0]}." : first;
                }
                return UserFullName;
            }
        }
        public string UserFullName
        {
            get
            {
                string name = _user?.FullName;
                // An empty or missing full name falls back to "User".
                return name?.Length > 0 ? name : "User";
            }
        }

        public string UserInitials
        {
            get
            {
                string first = _user?.FirstName ?? "";
                string last = _user?.LastName ?? "";
                // Joins the first letters of the first and last names and upper-cases them; if
                // both names are empty the badge shows "?".
                string initials = (first.Length > 0 ? first[0].ToString() : "") + (last.Length > 0 ? last[0].ToString() : "");
                return initials.Length > 0 ? initials.ToUpperInvariant() : "?";
            }
        }

        public string UserRole
        {
            get
            {
                // A user with no role name is shown as "Staff".
                string role = _user?.Role?.Name;
                return role?.Length > 0 ? role : "Staff";
            }
        }

        // Sidebar identity card: the tenant's configured name/logo, falling back to the app's
        // own identity before settings load.
        public string CompanyName
        {
            get
            {
                string name = _settings.Settings.CompanyName;
                return name?.Length > 0 ? name : "Seldarix";
            }
        }
        public string CompanyNameUpper => CompanyName.ToUpperInvariant();
        /// <summary>
        /// Takes the first letter of up to two space-separated words, upper-cased; "north harbor
        /// trading" gives "NH". CompanyName never returns empty, so there is always at least one
        /// word.
        /// </summary>
        public string CompanyInitials =>
            string.Concat(CompanyName.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Take(2)
                .Select(w => char.ToUpperInvariant(w[0])));

        /// <summary>
        /// Cache for CompanyLogo: the last path that was read and the image decoded from it.
        /// </summary>
        private string _companyLogoPath;
        private ImageSource _companyLogo;

        /// <summary>The tenant's uploaded logo on disk, or null for the default letter-badge.
        /// Cached off the on-disk path so the binding doesn't reload the file on every
        /// property read.</summary>
        public ImageSource CompanyLogo
        {
            get
            {
                string path = _settings.Settings.CompanyLogoPath;
                // The file is decoded again only when the configured path string changes; a file
                // replaced under the same path keeps the cached image.
                if (path != _companyLogoPath)
                {
                    _companyLogoPath = path;
                    _companyLogo = LoadLogo(path);
                }
                return _companyLogo;
            }
        }

        public bool HasCompanyLogo => CompanyLogo != null;

        private static ImageSource LoadLogo(string path)
        {
            // Anything other than an existing local file (empty path or missing file) gives null,
            // and the view then shows the initials badge.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return null; // local files only
            }
            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad; // read now, release the file handle
                // IgnoreImageCache bypasses WPF's shared image cache, so a new file at a known
                // path is decoded from disk rather than served from the cache.
                image.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                image.DecodePixelWidth = 96; // the badge is small — don't hold the full-resolution bitmap
                image.UriSource = new Uri(path);
                image.EndInit();
                // A frozen bitmap is immutable, and it holds only the 96-pixel-wide decode loaded
                // at EndInit.
                image.Freeze();
                return image;
            }
            catch (Exception)
            {
                return null; // corrupt/unsupported file — fall back to the initials badge
            }
        }

        /// <summary>Settings changed the logo: refresh the cached value on the UI thread.</summary>
        private void OnCompanyLogoChanged()
        {
            // The notifications are queued on the application dispatcher, so this works whichever
            // thread raises the settings event; the getter then reads the new path and reloads.
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                OnPropertyChanged(nameof(CompanyLogo));
                OnPropertyChanged(nameof(HasCompanyLogo));
            });
        }

        public string BranchLabel
        {
            get
            {
                string branch = _settings.Settings.BranchName;
                return branch?.Length > 0 ? branch : "Main Branch";
            }
        }

        /// <summary>Edition + version shown in the sidebar footer.</summary>
        public string VersionLabel
        {
            get
            {
                string version = AppVersion.Current;
                // Without a version string the footer shows the edition alone.
                return version?.Length > 0 ? $"Enterprise · v{version}" : "Enterprise";
            }
        }

        public string Greeting
        {
            get
            {
                // Hours 0–11 say morning, 12–17 afternoon and 18–23 evening. The value is computed
                // when read, and Initialize and a name change are the only places that re-raise
                // it, so it does not update by itself as the day passes.
                int hour = DateTime.Now.Hour;
                string period = hour < 12 ? "morning" : hour < 18 ? "afternoon" : "evening";
                string first = _user?.FirstName;
                return "Good " + period + ", " + (first?.Length > 0 ? first : "there");
            }
        }

        /// <summary>
        /// Formatted with the current culture's day and month names and followed by the branch
        /// label.
        /// </summary>
        public string TodayLabel => $"{DateTime.Now:dddd, d MMMM yyyy} · {BranchLabel}";

        public bool IsDark
        {
            // The stored theme string is the source of truth; setting the current value again is a
            // no-op, so nothing is saved or re-applied.
            get => ThemeManager.IsDark(_settings.Settings.Theme);
            set
            {
                string theme = value ? "dark" : "light";
                if (_settings.Settings.Theme == theme)
                {
                    return;
                }
                // The new theme is saved before it is applied, and IsLight is raised along with
                // IsDark because it is derived from it.
                _settings.Settings.Theme = theme;
                _settings.Save();
                ThemeManager.Apply(value);
                OnPropertyChanged(nameof(IsDark));
                OnPropertyChanged(nameof(IsLight));
            }
        }

        public bool IsLight => !IsDark;

        private bool _userMenuOpen;
        public bool UserMenuOpen
        {
            get => _userMenuOpen;
            set => SetProperty(ref _userMenuOpen, value);
        }


        private bool _arMenuOpen;
        public bool ArMenuOpen
        {
            get => _arMenuOpen;
            set
            {
                // The groups behave like an accordion: opening one closes the other three.
                // Closing, or setting the same value again, changes nothing else, and that also
                // stops the nested setters from cascading.
                if (!SetProperty(ref _arMenuOpen, value) || !value)
                {
                    return;
                }
                InventoryMenuOpen = false;
                AdminMenuOpen = false;
                PosMenuOpen = false;
            }
        }

        /// <summary>Any page under the receivables menu.</summary>
        public bool IsArSection => IsCustomersSection || IsPaymentsSection || IsCreditNotesSection
            || IsOrdersSection || IsInvoicesSection;

        // ----- Inventory collapsible sidebar menu -----

        private bool _inventoryMenuOpen;
        public bool InventoryMenuOpen
        {
            get => _inventoryMenuOpen;
            set
            {
                if (!SetProperty(ref _inventoryMenuOpen, value) || !value)
                {
                    return;
                }
                ArMenuOpen = false;
                AdminMenuOpen = false;
                PosMenuOpen = false;
            }
        }

        /// <summary>
        /// Any admin master-data page, including branch forms and role permissions, counts as part
        /// of the admin group.
        /// </summary>
        public bool IsAdminSection => IsPaymentMethodsSection || IsBranchesSection || IsRolesSection
            || IsUsersSection || IsPriceLevelsSection || IsUnitsSection || IsDiscountTypesSection;

        // ----- Admin collapsible sidebar menu -----

        private bool _adminMenuOpen;
        public bool AdminMenuOpen
        {
            get => _adminMenuOpen;
            set
            {
                if (!SetProperty(ref _adminMenuOpen, value) || !value)
                {
                    return;
                }
                ArMenuOpen = false;
                InventoryMenuOpen = false;
                PosMenuOpen = false;
            }
        }

        /// <summary>
        /// POS pages are only the sessions and terminals lists; the live register is outside this
        /// shell.
        /// </summary>
        public bool IsPosSection => IsPosSessionsSection || IsPosTerminalsSection;

        // ----- POS collapsible sidebar menu -----

        private bool _posMenuOpen;
        public bool PosMenuOpen
        {
            get => _posMenuOpen;
            set
            {
                if (!SetProperty(ref _posMenuOpen, value) || !value)
                {
                    return;
                }
                ArMenuOpen = false;
                InventoryMenuOpen = false;
                AdminMenuOpen = false;
            }
        }

        public bool IsPosSessionsSection => _currentSection is PosSessionsViewModel;
        public bool IsPosTerminalsSection => _currentSection is PosTerminalsViewModel;

        // ----- Collapsed-sidebar flyouts -----

        private bool _arFlyoutOpen;
        /// <summary>
        /// The flyouts are not mutually exclusive here; they close together through CloseNavFlyouts
        /// or when the sidebar is collapsed or expanded.
        /// </summary>
        public bool ArFlyoutOpen
        {
            get => _arFlyoutOpen;
            set => SetProperty(ref _arFlyoutOpen, value);
        }

        private bool _inventoryFlyoutOpen;
        public bool InventoryFlyoutOpen
        {
            get => _inventoryFlyoutOpen;
            set => SetProperty(ref _inventoryFlyoutOpen, value);
        }

        private bool _posFlyoutOpen;
        public bool PosFlyoutOpen
        {
            get => _posFlyoutOpen;
            set => SetProperty(ref _posFlyoutOpen, value);
        }

        private bool _adminFlyoutOpen;
        public bool AdminFlyoutOpen
        {
            get => _adminFlyoutOpen;
            set => SetProperty(ref _adminFlyoutOpen, value);
        }

        /// <summary>Closes all collapsed-sidebar flyouts.</summary>
        public void CloseNavFlyouts()
        {
            // Public so the view can dismiss every flyout at once, for example when focus leaves
            // the rail.
            ArFlyoutOpen = false;
            InventoryFlyoutOpen = false;
            PosFlyoutOpen = false;
            AdminFlyoutOpen = false;
        }

        /// <summary>
        /// The goods-receipt form counts as inventory, so opening it does not collapse the
        /// Inventory submenu even though the sidebar is hidden.
        /// </summary>
        public bool IsInventorySection => IsStockLevelsSection || IsGoodsReceiptsSection || IsGoodsReceiptFormSection
            || IsAdjustmentsSection || IsStockMovementsSection || IsExpirySection || IsDistributionSection || IsSuppliersSection;

        // ----- Sidebar rail collapse -----

        private bool _sidebarCollapsed;
        /// <summary>
        /// Changed only through ToggleSidebarCommand. Each change closes any open flyouts and
        /// recomputes the column width.
        /// </summary>
        public bool SidebarCollapsed
        {
            get => _sidebarCollapsed;
            private set
            {
                if (!SetProperty(ref _sidebarCollapsed, value))
                {
                    return;
                }
                CloseNavFlyouts();
                OnPropertyChanged(nameof(SidebarWidth));
            }
        }

        /// <summary>The sidebar column's width.</summary>
        public GridLength SidebarWidth
        {
            get
            {
                // Full-screen sections hide the host sidebar entirely.
                if (IsFullScreenSection)
                {
                    return new GridLength(0);
                }
                // Without a full-screen page, the collapsed rail is 64 wide and the expanded
                // sidebar 220.
                return new GridLength(_sidebarCollapsed ? 64 : 220);
            }
        }

        public RelayCommand ToggleSidebarCommand { get; }

        /// <summary>
        /// The selected period defaults to "7d" and is passed as-is to the dashboard request.
        /// Changing it reloads the overview when permitted, and the three IsPeriod flags are
        /// re-raised for the toggle buttons.
        /// </summary>
        private string _period = "7d";
        public string Period
        {
            get => _period;
            set
            {
                if (SetProperty(ref _period, value))
                {
                    OnPropertyChanged(nameof(IsPeriod7));
                    OnPropertyChanged(nameof(IsPeriod30));
                    OnPropertyChanged(nameof(IsPeriod90));
                    if (CanViewDashboard)
                    {
                        _ = LoadDashboardAsync();
                    }
                }
            }
        }
        public bool IsPeriod7 => _period == "7d";
        public bool IsPeriod30 => _period == "30d";
        public bool IsPeriod90 => _period == "90d";

        // Set by a heartbeat ping every 20s while the API is up, and cleared the moment the
        // API can't be reached. The pill only goes offline for these connection failures —
        // any API response, even an error envelope (403, 401, …), means we're still online.
        private bool _online = true;
        /// <summary>
        /// Changes to this flag re-raise the pill text and requery commands, because CanApplyUpdate
        /// also depends on Online.
        /// </summary>
        public bool Online
        {
            get => _online;
            private set
            {
                if (SetProperty(ref _online, value))
                {
                    OnPropertyChanged(nameof(ConnectionText));
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public string ConnectionText => _online ? "Online" : "Offline";

        /// <summary>
        /// Classifies only the outcome of the heartbeat call. After it, the approvals badge and the
        /// support-chat unread check run only while Online is true, so an offline tick makes no
        /// further requests.
        /// </summary>
        private async Task HeartbeatTickAsync()
        {
            try
            {
                await _api.HeartbeatAsync();
                Online = true;
            }
            catch (SeldarixApiException)
            {
                Online = true; // the API responded; auth/permission issues are screen-level
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                // TaskCanceledException also covers HttpClient request timeouts, which therefore
                // count as offline.
                Online = false; // timeout, DNS failure, refused connection
            }
            catch (Exception)
            {
                // Unknown failures don't flip the connection state.
            }
            if (Online && CanViewApprovals)
            {
                // The badge refresh is awaited on each tick; RefreshApprovalCountAsync swallows
                // its own failures, so the chat check below still runs.
                await RefreshApprovalCountAsync();
            }
            // While the support chat is closed, its unread check rides on this tick.
            if (Online && SupportChat is { IsOpen: false })
            {
                // While the chat window is closed, its unread check runs on this tick; an open
                // chat is not polled from here.
                await SupportChat.RefreshAsync();
            }
        }

        private int _pendingApprovalsCount;
        public int PendingApprovalsCount
        {
            get => _pendingApprovalsCount;
            private set
            {
                if (SetProperty(ref _pendingApprovalsCount, value))
                {
                    OnPropertyChanged(nameof(HasPendingApprovals));
                    OnPropertyChanged(nameof(PendingApprovalsCountText));
                }
            }
        }

        public bool HasPendingApprovals => _pendingApprovalsCount > 0;
        /// <summary>
        /// Counts above 99 show as "99+"; for example, 150 pending items still read "99+".
        /// </summary>
        public string PendingApprovalsCountText =>
            _pendingApprovalsCount > 99 ? "99+" : _pendingApprovalsCount.ToString(CultureInfo.InvariantCulture);

        /// <summary>Sums the pending counts of the approval types whose module and approve
        /// permission the user has, onto the Approvals button.</summary>
        public async Task RefreshApprovalCountAsync()
        {
            // Every approval type is fetched in one call, and only the types the user may approve
            // are added up. Example: counts 3 and 5 where the user holds only the second type's
            // module and approve permission give a badge of 5.
            if (!CanViewApprovals || _user == null)
            {
                return;
            }
            try
            {
                ApprovalCounts counts = await _api.GetApprovalCountsAsync().ConfigureAwait(true);
                int total = 0;
                foreach (ApprovalTypeInfo type in ApprovalTypes.All)
                {
                    if (_user.HasModule(type.Module) && _user.HasPermission(type.ApprovePermission))
                    {
                        total += counts.ForType(type.Key);
                    }
                }
                // The total replaces the previous count; on any failure the catch below leaves the
                // last known value in place.
                PendingApprovalsCount = total;
            }
            catch (Exception)
            {
                // keep the last known count; the heartbeat tick already handles connectivity state
            }
        }

        private bool _updateReady;

        /// <summary>True once an update is pending or has been staged — the toolbar refresh
        /// button turns into the one-click "apply and restart" trigger.</summary>
        public bool UpdateReady
        {
            get => _updateReady;
            private set
            {
                if (SetProperty(ref _updateReady, value))
                {
                    OnPropertyChanged(nameof(UpdateVersionLabel));
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        /// <summary>The staged release's version and notes.</summary>
        public string UpdateVersionLabel
        {
            get
            {
                // A null staged version means nothing specific is staged yet, so a generic label
                // is shown. Otherwise the header carries the version, and any trimmed release
                // notes follow after a blank line.
                string version = _updates.StagedVersion;
                if (version == null)
                {
                    return "Update ready";
                }
                string header = "Version " + version + " is ready — restart to update";
                string notes = _updates.StagedNotes?.Trim();
                return string.IsNullOrEmpty(notes) ? header : header + "\n\n" + notes;
            }
        }

        public RelayCommand ApplyUpdateCommand { get; }

        private void OnUpdateStaged()
        {
            // Queued on the UI dispatcher, so the event can come from any thread; UpdateReady then
            // requeries the apply command.
            Application.Current.Dispatcher.InvokeAsync(() => UpdateReady = true);
        }

        /// <summary>
        /// The update can be applied only while a staged update exists and the server is reachable.
        /// </summary>
        private bool CanApplyUpdate() => UpdateReady && Online;

        private void ApplyUpdate()
        {
            // Re-checked here, not only through the button's enabled state.
            if (CanApplyUpdate())
            {
                _updates.ApplyAndRestart();
            }
        }

        private void ShowComingSoon(string label)
        {
            // An empty or blank label falls back to plain "Coming soon". The timer is stopped and
            // restarted so that a repeated click resets the countdown.
            ComingSoon = string.IsNullOrWhiteSpace(label) ? "Coming soon" : label + " — coming soon";
            _comingSoonTimer.Stop();
            _comingSoonTimer.Start();
        }

        private string _comingSoon;
        public string ComingSoon { get => _comingSoon; private set => SetProperty(ref _comingSoon, value); }

        private readonly DispatcherTimer _comingSoonTimer;

        // ----- Transient navigation notice -----

        private string _notice = "";
        public string Notice { get => _notice; set => SetProperty(ref _notice, value); }

        /// <summary>Shows a transient toast; replaces any notice that's still up.</summary>
        public void ShowNotice(string message)
        {
            // A new message replaces the current one, and restarting the timer gives it the full
            // display time.
            Notice = message;
            _noticeTimer.Stop();
            _noticeTimer.Start();
        }

        private readonly DispatcherTimer _noticeTimer;
    }
}
