using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using Seldarix.Terminal.App.Services;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// The Reports module: hosts the report tabs, keeps the one date range they share and
/// activates a tab when it is shown. Each tab loads lazily on first show and re-fetches only
/// when the range it last loaded differs from the host's.
/// </summary>
public class ReportsViewModel : ViewModelBase, IDialogHost
{
    private readonly ApiUser _user;
    private readonly ISettingsService _settings;
    private ReportTabViewModel? _selectedTab;
    private DateTime _fromDate = DateTime.Today;
    private DateTime _toDate = DateTime.Today;

    public ReportsViewModel(SeldarixApiClient api, ApiUser user, ISettingsService settings,
        IReceiptPrintService printer, IDeliveryReceiptPrinter deliveryPrinter,
        IPreprintedInvoicePrinter formPrinter, IPaymentReceiptPrinter paymentReceiptPrinter)
    {
        _user = user;
        _settings = settings;
        BackCommand = new RelayCommand(_ => BackRequested?.Invoke());
        SelectTabCommand = new RelayCommand(p => SelectTab(p as ReportTabViewModel));

        var printCtx = BuildPrintContext();
        var canPrint = user.HasPermission("reports.export");

        Sales = new SalesReportTabViewModel(api, printCtx, user, printer, deliveryPrinter, formPrinter,
            settings, paymentReceiptPrinter)
        {
            CanPrint = canPrint,
            HasAdvancedReports = user.HasModule("advanced_reports"),
        };
        // An order picked in the sales drill-down opens the app's order page.
        Sales.Detail.OrderDetailRequested = id => OrderDetailRequested?.Invoke(id);
        Tabs.Add(Sales);
        Tabs.Add(new DiscountsReportTabViewModel(api, printCtx) { CanPrint = canPrint });
        if (user.HasModule("expenses"))
            Tabs.Add(new ExpensesReportTabViewModel(api, printCtx) { CanPrint = canPrint });
        // Aging and customer balances are receivables, which live in the orders module.
        if (user.HasModule("orders"))
        {
            Tabs.Add(new AgingReportTabViewModel(api, printCtx) { CanPrint = canPrint });
            Tabs.Add(new CustomersReportTabViewModel(api, printCtx) { CanPrint = canPrint });
        }
        if (user.HasModule("inventory"))
            Tabs.Add(new InventoryReportTabViewModel(api, printCtx) { CanPrint = canPrint });

        SetSelected(Sales);
    }

    /// <summary>Raised when the user navigates back to the dashboard home.</summary>
    public Action? BackRequested;

    /// <summary>Wired by the app: opens an order's detail page by id (from the Sales drill-down).</summary>
    public Action<string>? OrderDetailRequested;

    public ICommand BackCommand { get; }
    public ICommand SelectTabCommand { get; }

    public ObservableCollection<ReportTabViewModel> Tabs { get; } = [];

    /// <summary>The Sales tab, always present; its transaction drill-down floats over the page.</summary>
    public SalesReportTabViewModel Sales { get; }

    public ReportTabViewModel? SelectedTab
    {
        get => _selectedTab;
        private set
        {
            var previous = _selectedTab;
            if (!SetProperty(ref _selectedTab, value)) return;
            if (previous != null) previous.PropertyChanged -= OnSelectedTabPropertyChanged;
            if (value != null) value.PropertyChanged += OnSelectedTabPropertyChanged;
            OnPropertyChanged(nameof(ActiveDialog));
            OnPropertyChanged(nameof(HasDateRange));
        }
    }

    /// <summary>The selected tab's own dialog (e.g. the sales drill-down's modals), or null.</summary>
    public object? ActiveDialog => (SelectedTab as IDialogHost)?.ActiveDialog;

    /// <summary>
    /// Aging, customer balances and inventory report "as of" today, so the range pickers
    /// only apply to the dated tabs.
    /// </summary>
    public bool HasDateRange =>
        SelectedTab is not (AgingReportTabViewModel or CustomersReportTabViewModel or InventoryReportTabViewModel);

    public DateTime FromDate
    {
        get => _fromDate;
        set { if (SetProperty(ref _fromDate, value)) _ = ApplyDatesAsync(); }
    }

    public DateTime ToDate
    {
        get => _toDate;
        set { if (SetProperty(ref _toDate, value)) _ = ApplyDatesAsync(); }
    }

    /// <summary>
    /// Opening the module (or coming back after an order changed) re-fetches the shown tab
    /// for the shared range.
    /// </summary>
    public Task LoadAsync() => ApplyDatesAsync();

    /// <summary>
    /// Only the shown tab re-fetches; the others pick the new range up through
    /// EnsureShownAsync when they are next shown.
    /// </summary>
    private Task ApplyDatesAsync() =>
        SelectedTab?.ApplyDatesAsync(_fromDate, _toDate) ?? Task.CompletedTask;

    private void SelectTab(ReportTabViewModel? tab)
    {
        if (tab == null || ReferenceEquals(tab, SelectedTab)) return;
        SetSelected(tab);
        _ = tab.EnsureShownAsync(_fromDate, _toDate);
    }

    private void SetSelected(ReportTabViewModel tab)
    {
        foreach (var candidate in Tabs) candidate.IsActiveTab = ReferenceEquals(candidate, tab);
        SelectedTab = tab;
    }

    private void OnSelectedTabPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ActiveDialog)) OnPropertyChanged(nameof(ActiveDialog));
    }

    /// <summary>Header lines every printed report carries: company, branch and who printed it.</summary>
    private ReportPrintContext BuildPrintContext()
    {
        var s = _settings.Settings;
        return new ReportPrintContext(s.CompanyName, s.BranchName, _user.FullName);
    }
}
