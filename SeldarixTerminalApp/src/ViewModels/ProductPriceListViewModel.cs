/*
 * Drives a paginated, read-only product price list. LoadAsync fetches one page of products
 * filtered by search text and category, and on first use it also loads the category options and
 * the price-level columns. Each product becomes a PriceListRow whose tier prices line up with
 * TierColumns. Typing is debounced and cancels earlier searches, and a version counter drops
 * responses from loads that a newer one has replaced. After every load, RaiseListChanged rebuilds
 * the pager and re-raises the derived properties. CSV export and printing both refetch all
 * matching products in one request while IsBusy blocks repeats.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Win32;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.ViewModels
{
    /// <summary>
    /// Backs the read-only Product Pricelist page — a paginated table of every
    /// product with its base price and any per-tier ("Pricing level") prices,
    /// columns generated dynamically from the tenant's price levels.
    /// </summary>
    public class ProductPriceListViewModel : ViewModelBase
    {
        /// <summary>
        /// Used both as the page size sent to the API and as the row offset in PageInfoText.
        /// </summary>
        private const int PageSize = 25;

        private readonly SeldarixApiClient _api;
        private readonly ApiUser _user;

        /// <summary>
        /// One-based current page. LoadAsync keeps it within 1.._lastPage after every response.
        /// </summary>
        private int _page = 1;
        private int _lastPage = 1;
        /// <summary>
        /// Total count reported by the server. Zero drives IsEmpty, the "No results" text and
        /// disables CanExport.
        /// </summary>
        private int _total;

        /// <summary>
        /// Both flags are set before their request is awaited, so a second load started meanwhile
        /// does not fetch again. Only the tier flag is reset when its request throws.
        /// </summary>
        private bool _categoriesLoaded;
        private bool _tiersLoaded;

        /// <summary>
        /// Token source of the latest debounced search. The next keystroke cancels it, which also
        /// makes the load it started skip its response.
        /// </summary>
        private CancellationTokenSource? _searchCts;
        /// <summary>
        /// Incremented by every LoadAsync. A response is applied only while its captured version is
        /// still the latest.
        /// </summary>
        private int _loadVersion;

        /// <summary>
        /// Invoked by BackCommand. The owner of the view model attaches the navigation.
        /// </summary>
        public System.Action? BackRequested;

        /// <summary>
        /// The order of this collection fixes the index of each price in PriceListRow.Tiers.
        /// </summary>
        public ObservableCollection<PriceTierColumn> TierColumns { get; } = new();
        public ObservableCollection<PriceListRow> Rows { get; } = new();

        // ----- Category filter -----

        private string _categoryFilter = "";     // "" = all categories
        private bool _categoryFilterOpen;
        private bool _isLoading;
        private string _loadError = "";
        private bool _isBusy;
        private string _exportError = "";

        // ----- Print options dialog -----

        private bool _isPrintOptionsOpen;
        /// <summary>
        /// Reset to true each time the print options dialog opens.
        /// </summary>
        private bool _includeBasePrice = true;

        public ObservableCollection<PrintTierOption> PrintTierOptions { get; } = new();
        public ObservableCollection<PagerPage> Pages { get; } = new();

        private string _searchText = "";

        public ProductPriceListViewModel(SeldarixApiClient api, ApiUser user)
        {
            _api = api;
            _user = user;

            BackCommand = new RelayCommand(_ => BackRequested?.Invoke());
            // CanExecute for these commands is re-queried through
            // CommandManager.InvalidateRequerySuggested in RaiseListChanged and the IsBusy setter.
            PrevPageCommand = new RelayCommand(_ => GoToPage(_page - 1), _ => CanPrevPage);
            NextPageCommand = new RelayCommand(_ => GoToPage(_page + 1), _ => CanNextPage);
            // Fire-and-forget is workable here because LoadAsync catches its own exceptions and
            // reports them through LoadError.
            RefreshCommand = new RelayCommand(_ => _ = LoadAsync());

            ExportCsvCommand = new RelayCommand(_ => _ = ExportCsvAsync(), _ => CanExport);
            OpenPrintOptionsCommand = new RelayCommand(_ => OpenPrintOptions(), _ => CanExport);
            CancelPrintCommand = new RelayCommand(_ => IsPrintOptionsOpen = false);
            ConfirmPrintCommand = new RelayCommand(_ => _ = ConfirmPrintAsync(), _ => CanPrint);

            // First entry is always "All categories" (id ""); company categories
            // are appended when `EnsureCategoriesAsync` runs on the first load.
            CategoryOptions = new(new[] { new CategoryFilterOption("", "All categories") });
            // Wires only the initial "All categories" option. Server categories get their commands
            // in EnsureCategoriesAsync.
            foreach (CategoryFilterOption opt in CategoryOptions)
            {
                opt.PickCommand = new RelayCommand(_ => PickCategory(opt.Id));
            }
        }

        public ICommand BackCommand { get; }
        public ICommand PrevPageCommand { get; }
        public ICommand NextPageCommand { get; }
        public ICommand RefreshCommand { get; }
        public ICommand ExportCsvCommand { get; }
        public ICommand OpenPrintOptionsCommand { get; }
        public ICommand CancelPrintCommand { get; }
        public ICommand ConfirmPrintCommand { get; }

        public ObservableCollection<CategoryFilterOption> CategoryOptions { get; }

        public bool CategoryFilterOpen
        {
            get => _categoryFilterOpen;
            set => SetProperty(ref _categoryFilterOpen, value);
        }

        /// <summary>
        /// Falls back to "All categories" when the selected id is not among the options.
        /// </summary>
        public string CategoryFilterLabel =>
            CategoryOptions.FirstOrDefault(o => o.Id == _categoryFilter)?.Name ?? "All categories";

        /// <summary>True once a specific (non "All") category is picked.</summary>
        public bool CategoryFilterActive => _categoryFilter != "";

        /// <summary>
        /// The dropdown closes even when the same category is picked again. Only a real change
        /// reloads, and it goes back to page 1 because the filtered result may have fewer pages.
        /// </summary>
        private void PickCategory(string id)
        {
            CategoryFilterOpen = false;
            if (_categoryFilter == id) return;

            _categoryFilter = id;
            OnPropertyChanged(nameof(CategoryFilterLabel));
            OnPropertyChanged(nameof(CategoryFilterActive));
            foreach (CategoryFilterOption c in CategoryOptions)
            {
                c.IsSelected = c.Id == _categoryFilter;
            }

            _page = 1;
            _ = LoadAsync();
        }

        /// <summary>One-shot lazy load of the Category dropdown's server-side options.</summary>
        private async Task EnsureCategoriesAsync(CancellationToken ct)
        {
            if (_categoriesLoaded) return;
            _categoriesLoaded = true;

            // ConfigureAwait(true) resumes on the captured context, so the view-bound
            // CategoryOptions collection is changed there.
            List<CategoryRef> categories = await _api.GetCategoriesAsync(200, ct).ConfigureAwait(true);
            foreach (CategoryRef category in categories)
            {
                // A category with a null name is listed as "—".
                var option = new CategoryFilterOption(category.Id, category.Name ?? "—");
                option.PickCommand = new RelayCommand(_ => PickCategory(option.Id));
                CategoryOptions.Add(option);
            }

            // Re-apply after the server options load so the "All" pill restores
            // its selected highlight when a category filter was applied pre-load.
            foreach (CategoryFilterOption c in CategoryOptions)
            {
                c.IsSelected = c.Id == _categoryFilter;
            }
        }

        /// <summary>One-shot lazy load of the tenant's price levels — the dynamic columns.</summary>
        private async Task EnsureTiersAsync(CancellationToken ct)
        {
            if (_tiersLoaded) return;
            _tiersLoaded = true;

            List<PriceLevelRef> priceLevels;
            try
            {
                // Without the "price_levels" module no request is made. The tier list stays empty,
                // so HasNoTiers becomes true after the first load.
                priceLevels = _user.HasModule("price_levels")
                    ? await _api.GetPriceLevelsAsync(ct).ConfigureAwait(true)
                    : new List<PriceLevelRef>();
            }
            catch
            {
                // Clearing the flag lets the next LoadAsync retry the tier request. Rethrowing
                // lets LoadAsync set LoadError.
                _tiersLoaded = false;
                throw;
            }

            TierColumns.Clear();
            foreach (PriceLevelRef level in priceLevels)
            {
                // The column header falls back from Name to Code to the literal "Tier".
                TierColumns.Add(new PriceTierColumn(level.Id, level.Name ?? level.Code ?? "Tier"));
            }

            OnPropertyChanged(nameof(HasTiers));
            OnPropertyChanged(nameof(HasNoTiers));
        }

        public bool HasTiers => TierColumns.Count > 0;
        /// <summary>
        /// Depends on _tiersLoaded so the view can tell "not loaded yet" apart from "tenant has no
        /// tiers".
        /// </summary>
        public bool HasNoTiers => _tiersLoaded && TierColumns.Count == 0;

        public bool IsLoading
        {
            get => _isLoading;
            private set => SetProperty(ref _isLoading, value);
        }

        public string LoadError
        {
            get => _loadError;
            private set
            {
                if (SetProperty(ref _loadError, value))
                {
                    OnPropertyChanged(nameof(HasLoadError));
                }
            }
        }

        public bool HasLoadError => !string.IsNullOrEmpty(_loadError);
        /// <summary>
        /// False while a load is running, so the empty state does not flash during a fetch.
        /// </summary>
        public bool IsEmpty => !IsLoading && _total == 0;
        public bool HasPages => _lastPage > 1;
        public bool CanPrevPage => _page > 1;
        public bool CanNextPage => _page < _lastPage;

        /// <summary>e.g. "Showing 26–50 of 153 results".</summary>
        public string PageInfoText
        {
            get
            {
                if (_total == 0) return "No results";
                // Example: page 2 with 25 rows of 153 gives 26–50. On page 7 with 3 rows it gives
                // 151–153.
                int from = ((_page - 1) * PageSize) + 1;
                int to = from + Rows.Count - 1;
                return $"Showing {from:N0}–{to:N0} of {_total:N0} results";
            }
        }

        /// <summary>
        /// Rebuilds the numbered pager from _page and _lastPage. Example: page 2 of 12 keeps {1, 2,
        /// 3, 12}, which shows as 1, 2, 3, …, 12. Page 1 of 1 shows just 1.
        /// </summary>
        private void RebuildPages()
        {
            Pages.Clear();
            int last = _lastPage;
            int current = _page;

            // First page, last page, and the current page ±1, collapsed into a
            // contiguous run — e.g. 1, …, 4, 5, 6, …, 12 for page 5 of 12.
            var show = new SortedSet<int>();
            for (int p = 1; p <= last; p++)
            {
                if (p == 1 || p == last || (p >= current - 1 && p <= current + 1))
                {
                    show.Add(p);
                }
            }

            int? previous = null;
            foreach (int p in show)
            {
                // An ellipsis replaces any gap wider than one step, even a single hidden page. For
                // page 4 of 12 the set {1, 3, 4, 5, 12} shows as 1, …, 3, 4, 5, …, 12.
                if (previous is int prev && p - prev > 1)
                {
                    Pages.Add(PagerPage.Ellipsis());
                }
                // A per-iteration copy captured by the page button's command.
                int captured = p;
                Pages.Add(new PagerPage(captured, captured == current,
                    new RelayCommand(_ => GoToPage(captured))));
                previous = p;
            }
        }

        public string CountText => _total == 0 ? "0 records" : $"{_total:N0} records";

        public string SearchText
        {
            get => _searchText;
            set
            {
                // Null is stored as "". Only an actual change queues a search.
                if (SetProperty(ref _searchText, value ?? ""))
                {
                    QueueSearch();
                }
            }
        }

        private void QueueSearch()
        {
            _ = DebouncedSearchAsync();
        }

        private async Task DebouncedSearchAsync()
        {
            // Cancels the pending delay or in-flight load of the previous keystroke before
            // starting a new one.
            _searchCts?.Cancel();
            var cts = new CancellationTokenSource();
            _searchCts = cts;

            try
            {
                // Each keystroke restarts this 300 ms wait, so only a pause in typing triggers a
                // load.
                await Task.Delay(300, cts.Token);
                if (cts.Token.IsCancellationRequested) return;

                // A new search always starts from the first page.
                _page = 1;
                await LoadAsync(cts.Token);
            }
            catch (OperationCanceledException)
            {
                // Superseded by a newer keystroke — nothing to do.
            }
        }

        private void GoToPage(int page)
        {
            // Out-of-range requests are clamped. For example, page 0 becomes 1, and a request for
            // the page already shown does nothing.
            int clamped = Math.Clamp(page, 1, _lastPage);
            if (clamped == _page) return;
            _page = clamped;
            _ = LoadAsync();
        }

        public async Task LoadAsync(CancellationToken ct = default)
        {
            // Captured before any await so later loads can be detected once the response arrives.
            int version = ++_loadVersion;
            IsLoading = true;
            LoadError = "";
            // Raised at once so the empty state hides as soon as loading starts.
            OnPropertyChanged(nameof(IsEmpty));

            try
            {
                await EnsureCategoriesAsync(ct);
                // Tiers must be loaded before rows are built, because each PriceListRow reads
                // TierColumns to order its prices.
                await EnsureTiersAsync(ct);

                // Whitespace-only search text and the "All" category ("") are both sent as null.
                string? search = string.IsNullOrWhiteSpace(_searchText) ? null : _searchText;
                string? categoryFilter = string.IsNullOrEmpty(_categoryFilter) ? null : _categoryFilter;

                ProductListResponse response = await _api.ListProductsAsync(
                    search,
                    categoryFilter,
                    null,
                    _page,
                    PageSize,
                    null,
                    null,
                    null,
                    ct);

                // A newer search has cancelled this one, or a newer load has started. Returning
                // here keeps a stale response from overwriting the grid the newer load will fill.
                if (ct.IsCancellationRequested || version != _loadVersion) return;

                // Example: a response with Total 0 and LastPage 0 gives _lastPage 1 and _page 1.
                _total = response.Total;
                _lastPage = Math.Max(1, response.LastPage);
                // A missing CurrentPage (0 or less) keeps the requested page, and the result is
                // clamped to the new last page.
                _page = Math.Clamp(response.CurrentPage <= 0 ? _page : response.CurrentPage, 1, _lastPage);

                Rows.Clear();
                foreach (Product product in response.Data)
                {
                    // Each row receives the current TierColumns, so its Tiers strings follow the
                    // header order.
                    Rows.Add(new PriceListRow(product, TierColumns));
                }
            }
            catch (OperationCanceledException)
            {
                // Leave the current grid in place.
            }
            catch (SeldarixApiException ex)
            {
                // API errors show the server's message, while any other failure shows a generic
                // connection message.
                LoadError = ex.Message;
            }
            catch (Exception)
            {
                LoadError = "Couldn't reach the server to load the price list. Check the connection and try again.";
            }
            finally
            {
                // Runs even when a stale response returns early above, so IsLoading is cleared and
                // the pager is re-raised.
                IsLoading = false;
                RaiseListChanged();
            }
        }

        /// <summary>
        /// Rebuilds the pager and re-raises every property derived from _page, _lastPage, _total
        /// and Rows. InvalidateRequerySuggested makes WPF re-check the pager and export commands.
        /// </summary>
        private void RaiseListChanged()
        {
            RebuildPages();

            OnPropertyChanged(nameof(IsEmpty));
            OnPropertyChanged(nameof(HasPages));
            OnPropertyChanged(nameof(CanPrevPage));
            OnPropertyChanged(nameof(CanNextPage));
            OnPropertyChanged(nameof(PageInfoText));
            OnPropertyChanged(nameof(CountText));
            OnPropertyChanged(nameof(CanExport));
            CommandManager.InvalidateRequerySuggested();
        }

        public bool IsBusy
        {
            get => _isBusy;
            private set
            {
                // Toggling IsBusy re-evaluates CanExport and CanPrint, which blocks a second
                // export or print while one is running.
                if (SetProperty(ref _isBusy, value))
                {
                    OnPropertyChanged(nameof(CanExport));
                    OnPropertyChanged(nameof(CanPrint));
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public string ExportError
        {
            get => _exportError;
            private set
            {
                if (SetProperty(ref _exportError, value)) OnPropertyChanged(nameof(HasExportError));
            }
        }

        public bool HasExportError => !string.IsNullOrEmpty(_exportError);
        /// <summary>
        /// Export needs at least one result and no export or print in progress.
        /// </summary>
        public bool CanExport => !IsBusy && _total > 0;

        // ----- Print options dialog (base price + one toggle per tier) -----

        public bool IsPrintOptionsOpen
        {
            get => _isPrintOptionsOpen;
            private set
            {
                if (SetProperty(ref _isPrintOptionsOpen, value)) CommandManager.InvalidateRequerySuggested();
            }
        }

        public bool IncludeBasePrice
        {
            get => _includeBasePrice;
            set
            {
                if (SetProperty(ref _includeBasePrice, value)) OnPropertyChanged(nameof(CanPrint));
            }
        }

        /// <summary>Print needs at least one price column to print (base price or a tier).</summary>
        public bool CanPrint => !IsBusy && (IncludeBasePrice || PrintTierOptions.Any(o => o.IsSelected));

        /// <summary>
        /// Rebuilds one toggle per current tier column, all selected. Each toggle's Changed raises
        /// CanPrint, so confirming is disabled once base price and every tier are unchecked.
        /// </summary>
        private void OpenPrintOptions()
        {
            ExportError = "";
            IncludeBasePrice = true;
            PrintTierOptions.Clear();
            foreach (PriceTierColumn tier in TierColumns)
            {
                var option = new PrintTierOption(tier.Id, tier.Name) { IsSelected = true };
                option.Changed = () => OnPropertyChanged(nameof(CanPrint));
                PrintTierOptions.Add(option);
            }
            IsPrintOptionsOpen = true;
        }

        /// <summary>Fetch every product matching the current filters.</summary>
        private async Task<List<Product>> FetchAllAsync(CancellationToken ct)
        {
            string? search = string.IsNullOrWhiteSpace(_searchText) ? null : _searchText;
            string? categoryFilter = string.IsNullOrEmpty(_categoryFilter) ? null : _categoryFilter;

            // One request for page 1 with a size of 9999, so the result holds only what the server
            // returns in that single page.
            ProductListResponse all = await _api.ListProductsAsync(search, categoryFilter, null, 1, 9999, null, null, null, ct);
            return all.Data;
        }

        private async Task ExportCsvAsync()
        {
            // Repeats the CanExport guard because the method can also be reached while a previous
            // run is still pending.
            if (IsBusy || _total == 0) return;

            ExportError = "";
            IsBusy = true;
            try
            {
                // Not cancellable, so the fetch runs to completion or failure.
                List<Product> all = await FetchAllAsync(CancellationToken.None);
                string csv = PriceListExport.BuildCsv(all, TierColumns.ToList());

                var dialog = new SaveFileDialog
                {
                    Title = "Export Price List",
                    Filter = "CSV file (*.csv)|*.csv",
                    FileName = $"product-price-list-{DateTime.Now:yyyy-MM-dd}.csv",
                    DefaultExt = ".csv",
                    AddExtension = true,
                };

                // If the save dialog is cancelled, nothing is written, and finally still clears
                // IsBusy.
                if (dialog.ShowDialog() != true) return;

                // UTF-8 with BOM, so Excel reads ₱ / accents correctly.
                await File.WriteAllTextAsync(dialog.FileName, csv, new UTF8Encoding(true));
            }
            catch (Exception)
            {
                ExportError = "Couldn't export the price list. Please try again.";
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>Build the print report honoring the chosen price columns, then close the dialog.</summary>
        private async Task ConfirmPrintAsync()
        {
            if (!CanPrint) return;

            ExportError = "";
            IsBusy = true;
            try
            {
                List<Product> all = await FetchAllAsync(CancellationToken.None);

                // Keeps the checked tiers in their TierColumns order for the printed columns.
                List<PriceTierColumn> selectedTiers = PrintTierOptions
                    .Where(o => o.IsSelected)
                    .Select(o => new PriceTierColumn(o.Id, o.Name))
                    .ToList();

                string? companyName = _user.Tenant?.Name;
                string html = PriceListExport.BuildPrintHtml(all, companyName, IncludeBasePrice, selectedTiers);

                // The GUID in "N" format gives each printout its own file in the temp folder.
                string path = Path.Combine(Path.GetTempPath(), $"seldarix-price-list-{Guid.NewGuid():N}.html");
                // UTF-8 without a byte order mark, unlike the CSV export.
                await File.WriteAllTextAsync(path, html, new UTF8Encoding(false));

                // UseShellExecute opens the HTML file with the system's default handler for its
                // type.
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                // The dialog closes after a successful launch, and also on failure, with
                // ExportError set.
                IsPrintOptionsOpen = false;
            }
            catch (Exception)
            {
                ExportError = "Couldn't open the price list for printing. Please try again.";
                IsPrintOptionsOpen = false;
            }
            finally
            {
                IsBusy = false;
            }
        }
    }

    /// <summary>One toggle in the print options dialog for a price tier.</summary>
    public class PrintTierOption : ViewModelBase
    {
        private bool _isSelected;

        public System.Action? Changed;

        public PrintTierOption(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; }
        public string Name { get; }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Changed fires only on an actual change, which lets the owning view model refresh
                // CanPrint.
                if (SetProperty(ref _isSelected, value)) Changed?.Invoke();
            }
        }
    }

    /// <summary>One price-level (tier) column in the pricelist table.</summary>
    public class PriceTierColumn
    {
        public PriceTierColumn(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; }
        public string Name { get; }
    }

    /// <summary>
    /// One table row — a product and its price for each pricing-level column,
    /// pre-formatted and aligned by index with <see cref="ProductPriceListViewModel.TierColumns"/>.
    /// A missing price shows as "—".
    /// </summary>
    public class PriceListRow
    {
        public PriceListRow(Product product, IEnumerable<PriceTierColumn> tierColumns)
        {
            Product = product;
            // Blank names and blank category names show as "—". A whitespace SKU is kept in Sku,
            // but HasSku is false.
            Name = string.IsNullOrWhiteSpace(product.Name) ? "—" : product.Name;
            Sku = product.Sku ?? "";
            HasSku = !string.IsNullOrWhiteSpace(product.Sku);
            CategoryName = string.IsNullOrWhiteSpace(product.Category?.Name) ? "—" : product.Category!.Name!;
            // Invariant N2 formatting, for example 1234.5 becomes "₱1,234.50" whatever the
            // machine's culture.
            BasePriceText = "₱" + product.SellingPrice.ToString("N2", CultureInfo.InvariantCulture);

            // Only product-level prices count: entries with a variant or without a level id are
            // skipped. If a level appears twice, the first price wins, so entries L1 100 and L1 90
            // map L1 to 100.
            Dictionary<string, decimal> byTier = product.PriceLevelsData
                .Where(d => d.VariantId is null && d.PriceLevelId is not null)
                .GroupBy(d => d.PriceLevelId!)
                .ToDictionary(g => g.Key, g => g.First().Price);

            Tiers = new ObservableCollection<string>();
            foreach (PriceTierColumn column in tierColumns)
            {
                // A tier column with no matching price for this product shows "—".
                Tiers.Add(byTier.TryGetValue(column.Id, out decimal price)
                    ? "₱" + price.ToString("N2", CultureInfo.InvariantCulture)
                    : "—");
            }
        }

        public Product Product { get; }
        public string Name { get; }
        public string Sku { get; }
        public bool HasSku { get; }
        public string CategoryName { get; }
        public string BasePriceText { get; }
        public ObservableCollection<string> Tiers { get; }
    }
}
