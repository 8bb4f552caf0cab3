using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Input;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// One product's detail page: a header with the product's identity, price and stock, and
/// tabs. Info and Variants are always shown; Inventory and Batches follow the product's
/// stock and batch tracking; Distribution depends on the module and permission. The batch
/// edit dialog of the Batches tab floats over this page through <see cref="ActiveDialog"/>.
/// </summary>
public class ProductDetailViewModel : ViewModelBase, IDialogHost
{
    private readonly SeldarixApiClient _api;
    private readonly ApiUser _user;

    public ProductDetailViewModel(SeldarixApiClient api, ApiUser user, string productId)
    {
        _api = api;
        _user = user;
        ProductId = productId;

        BackCommand = new RelayCommand(_ => BackRequested?.Invoke());
        EditCommand = new RelayCommand(_ => EditRequested?.Invoke(ProductId), _ => CanEdit && Loaded);
        SelectTabCommand = new RelayCommand(p => SelectTab(p as ProductTabBase));
    }

    public string ProductId { get; }

    public bool CanEdit => _user.HasPermission("products.update");

    public Action? BackRequested;
    public Action<string>? EditRequested;

    public ICommand BackCommand { get; }
    public ICommand EditCommand { get; }
    public ICommand SelectTabCommand { get; }

    /// <summary>The dialog the selected tab hosts (the batch edit dialog), if any.</summary>
    public object? ActiveDialog => (SelectedTab as IDialogHost)?.ActiveDialog;

    public ObservableCollection<ProductTabBase> Tabs { get; } = [];

    public ProductTabBase? SelectedTab
    {
        get => _selectedTab;
        private set
        {
            var previous = _selectedTab;
            if (!SetProperty(ref _selectedTab, value)) return;
            // The selected tab is watched so its dialog opening or closing reaches this page.
            if (previous != null) previous.PropertyChanged -= OnSelectedTabPropertyChanged;
            if (value != null) value.PropertyChanged += OnSelectedTabPropertyChanged;
            OnPropertyChanged(nameof(ActiveDialog));
        }
    }
    private ProductTabBase? _selectedTab;

    private void OnSelectedTabPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ActiveDialog)) OnPropertyChanged(nameof(ActiveDialog));
    }

    // -------- Header facts --------

    public Product? Product
    {
        get => _product;
        private set => SetProperty(ref _product, value);
    }
    private Product? _product;

    public bool Loaded
    {
        get => _loaded;
        private set { if (SetProperty(ref _loaded, value)) CommandManager.InvalidateRequerySuggested(); }
    }
    private bool _loaded;

    public bool IsLoading
    {
        get => _isLoading;
        private set => SetProperty(ref _isLoading, value);
    }
    private bool _isLoading = true;

    public string LoadError
    {
        get => _loadError;
        private set { if (SetProperty(ref _loadError, value)) OnPropertyChanged(nameof(HasLoadError)); }
    }
    private string _loadError = "";

    public bool HasLoadError => !string.IsNullOrEmpty(_loadError);

    public string HeaderName => Product?.Name ?? "";
    public string Initial => string.IsNullOrEmpty(HeaderName) ? "?" : HeaderName[..1].ToUpperInvariant();
    public string SkuText => string.IsNullOrWhiteSpace(Product?.Sku) ? "—" : Product!.Sku;
    public string CategoryText => string.IsNullOrWhiteSpace(Product?.Category?.Name) ? "Uncategorised" : Product!.Category!.Name!;
    public string TypeLabel => Product?.TypeLabel ?? "";
    public string StatusLabel => Product?.StatusLabel ?? "";
    public string StatusToken => Product?.StatusToken ?? "active";
    public string PriceText => Money(Product?.SellingPrice ?? 0m);

    /// <summary>
    /// Stock on hand across warehouses: the server's total when sent, else the sum of the
    /// inventory rows.
    /// </summary>
    public string StockText
    {
        get
        {
            if (Product is null) return "—";
            var total = Product.TotalStock ?? Product.Inventory.Sum(i => i.QtyOnHand);
            return string.IsNullOrWhiteSpace(Product.BaseUnit) ? Qty(total) : $"{Qty(total)} {Product.BaseUnit}";
        }
    }

    // -------- Loading --------

    public async Task InitializeAsync()
    {
        IsLoading = true;
        LoadError = "";
        try
        {
            Product = await _api.GetProductAsync(ProductId);
            BuildTabs();
            Loaded = true;
            RaiseHeaderChanged();
            // Only the first tab loads now; the others load when first picked.
            if (SelectedTab != null) await SelectedTab.EnsureActivatedAsync();
        }
        catch (SeldarixApiException ex) { LoadError = ex.Message; }
        catch (Exception) { LoadError = "Couldn't reach the server to load this product."; }
        finally { IsLoading = false; }
    }

    private void BuildTabs()
    {
        Tabs.Clear();
        var p = Product!;

        Tabs.Add(new ProductInfoTabViewModel(p, _user.HasModule("price_levels")));
        if (p.IsTrackable) Tabs.Add(new ProductInventoryTabViewModel(p));
        Tabs.Add(new ProductVariantsTabViewModel(p));
        if (p.TrackBatches) Tabs.Add(new ProductBatchesTabViewModel(_api, _user, ProductId));
        if (_user.HasModule("distribution") && _user.HasPermission("distribution.view"))
        {
            Tabs.Add(new ProductDistributionTabViewModel(_api, ProductId));
        }

        // Info is always first, so it is the tab selected on open.
        SetSelected(Tabs.FirstOrDefault());
    }

    private void SelectTab(ProductTabBase? tab)
    {
        if (tab == null || ReferenceEquals(tab, SelectedTab)) return;
        SetSelected(tab);
        _ = tab.EnsureActivatedAsync();
    }

    private void SetSelected(ProductTabBase? tab)
    {
        foreach (var candidate in Tabs) candidate.IsSelected = ReferenceEquals(candidate, tab);
        SelectedTab = tab;
    }

    private void RaiseHeaderChanged()
    {
        OnPropertyChanged(nameof(HeaderName));
        OnPropertyChanged(nameof(Initial));
        OnPropertyChanged(nameof(SkuText));
        OnPropertyChanged(nameof(CategoryText));
        OnPropertyChanged(nameof(TypeLabel));
        OnPropertyChanged(nameof(StatusLabel));
        OnPropertyChanged(nameof(StatusToken));
        OnPropertyChanged(nameof(PriceText));
        OnPropertyChanged(nameof(StockText));
    }

    /// <summary>For example, 1234.5 gives "₱1,234.50".</summary>
    public static string Money(decimal value) => "₱" + value.ToString("N2", CultureInfo.InvariantCulture);

    /// <summary>Grouped, with up to two decimals: 1234 gives "1,234" and 2.5 gives "2.5".</summary>
    public static string Qty(decimal value) => value.ToString("#,0.##", CultureInfo.InvariantCulture);
}

/// <summary>
/// A tab of the product detail page: the customer tabs' shape, loaded the first time it is selected.
/// </summary>
public abstract class ProductTabBase : CustomerTabBase
{
}
