/*
 * Loads one customer's distribution records from the API a page at a time, optionally filtered by
 * category, and exposes rows, a numbered pager and summary text for binding. Category changes and
 * page navigation reset the page and call LoadAsync. LoadAsync fetches the category list once
 * before the first query, then the requested page, and rebuilds the rows and pager. A shared
 * version counter makes only the newest overlapping load update rows, error and loading state.
 * DistributionRowVm turns each raw record into display strings, with a dash where a value is
 * missing.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// Per-customer distribution history under a customer-detail tab.
/// </summary>
public class CustomerDistributionTabViewModel : CustomerTabBase
{
    private const int PageSize = 20;

    private readonly SeldarixApiClient _api;
    private readonly string _customerId;

    private bool _categoriesLoaded;
    private CategoryRef? _selectedCategory;
    private int _page = 1;
    /// <summary>
    /// Starts at 1, so both Prev and Next are disabled until a load reports the real page count.
    /// </summary>
    private int _lastPage = 1;
    /// <summary>
    /// Each LoadAsync takes the next number, and a load applies its results only if its number is
    /// still the latest.
    /// </summary>
    private int _loadVersion;

    public ObservableCollection<DistributionRowVm> Rows { get; } = new();

    /// <summary>Page-number buttons (1 … n) for the numbered pager.</summary>
    public ObservableCollection<PagerPage> Pages { get; } = new();

    /// <summary>Category filter options — "All categories" plus the business's own catalogue.</summary>
    public ObservableCollection<CategoryRef> Categories { get; } = new();

    public CustomerDistributionTabViewModel(SeldarixApiClient api, string customerId)
    {
        _api = api;
        _customerId = customerId;
        PrevPageCommand = new RelayCommand(_ => Go(_page - 1), _ => _page > 1);
        NextPageCommand = new RelayCommand(_ => Go(_page + 1), _ => _page < _lastPage);
    }

    public override string Title => "Distribution";

    public ICommand PrevPageCommand { get; }
    public ICommand NextPageCommand { get; }

    public int Total { get; private set; }
    public string CountText => $"{Total:N0} records";
    public bool HasPages => _lastPage > 1;

    /// <summary>
    /// Loading and error states are left out, so the empty message never shows while a load is
    /// running or after a failure.
    /// </summary>
    public bool IsEmpty => Rows.Count == 0 && !IsLoading && !HasError;

    public string PageInfoText
    {
        get
        {
            if (Total == 0) return "No results";
            // With page 3 and 7 rows, first is 41 and last is 47.
            var first = (_page - 1) * PageSize + 1;
            var last = first + Rows.Count - 1;
            return $"Showing {first:N0}–{last:N0} of {Total:N0} results";
        }
    }

    private void RebuildPages()
    {
        Pages.Clear();
        var last = _lastPage;
        var cur = _page;

        // page 1, the last page, and the window around the current page
        var visible = new SortedSet<int>();
        // With last 10 and current 5, the set is {1,4,5,6,10}, and ellipses are added between 1
        // and 4 and between 6 and 10.
        for (var p = 1; p <= last; p++)
            if (p == 1 || p == last || (p >= cur - 1 && p <= cur + 1)) visible.Add(p);

        int? prev = null;
        foreach (var p in visible)
        {
            if (prev is { } pr && p - pr > 1)
                Pages.Add(PagerPage.Ellipsis());
            Pages.Add(new PagerPage(p, p == cur, new RelayCommand(_ => Go(p))));
            prev = p;
        }
    }

    public CategoryRef? SelectedCategory
    {
        get => _selectedCategory;
        set
        {
            // Picking the same category again does nothing; a new one returns to page 1 before
            // reloading.
            if (!SetProperty(ref _selectedCategory, value)) return;
            _page = 1;
            _ = LoadAsync();
        }
    }

    public bool HasCategories => Categories.Count > 1;

    private async Task EnsureCategoriesAsync()
    {
        if (_categoriesLoaded) return;
        // The flag is set before the await, so an overlapping load does not fetch the list a
        // second time.
        _categoriesLoaded = true;
        var list = await _api.GetCategoriesAsync(200);
        Categories.Clear();
        // The empty Id means no filter, and LoadAsync passes null for it.
        Categories.Add(new CategoryRef { Id = "", Name = "All categories" });
        foreach (var c in list) Categories.Add(c);
        // The backing field is set directly to avoid the setter's extra reload, so change
        // notifications are raised by hand.
        _selectedCategory ??= Categories[0];
        OnPropertyChanged(nameof(SelectedCategory));
        OnPropertyChanged(nameof(HasCategories));
    }

    private void Go(int page)
    {
        _page = Math.Clamp(page, 1, _lastPage);
        _ = LoadAsync();
    }

    protected override async Task LoadAsync()
    {
        var version = ++_loadVersion;
        IsLoading = true;
        Error = "";
        try
        {
            await EnsureCategoriesAsync();
            var category = string.IsNullOrEmpty(_selectedCategory?.Id) ? null : _selectedCategory!.Id;
            var resp = await _api.GetDistributionByCustomerAsync(_customerId, _page, PageSize, category);
            // A newer load has started since this one; its result is the one to show.
            if (version != _loadVersion) return;
            Rows.Clear();
            foreach (var r in resp.Data) Rows.Add(new DistributionRowVm(r));
            // Without paging metadata, the total falls back to the number of rows returned.
            Total = resp.Meta?.Total ?? resp.Data.Count;
            _lastPage = Math.Max(1, resp.Meta?.LastPage ?? 1);
            // The server's page number is clamped, for example to 4 when it reports page 6 but
            // only 4 pages.
            _page = Math.Clamp(resp.Meta?.CurrentPage ?? _page, 1, _lastPage);
            RebuildPages();
            OnPropertyChanged(nameof(Total));
            OnPropertyChanged(nameof(CountText));
            OnPropertyChanged(nameof(HasPages));
            OnPropertyChanged(nameof(PageInfoText));
            OnPropertyChanged(nameof(IsEmpty));
            // Makes WPF query the Prev/Next CanExecute predicates again, now that the page bounds
            // have changed.
            CommandManager.InvalidateRequerySuggested();
        }
        catch (SeldarixApiException e)
        {
            // API errors show their own message, and any other exception shows a generic one.
            // Errors from outdated loads are dropped.
            if (version == _loadVersion) Error = e.Message;
        }
        catch (Exception)
        {
            if (version == _loadVersion) Error = "Couldn't load distribution history.";
        }
        finally
        {
            // Only the newest load clears IsLoading, so an older load that finishes first can't
            // hide the newer one's indicator.
            if (version == _loadVersion) IsLoading = false;
        }
    }
}

public class DistributionRowVm
{
    public DistributionRowVm(DistributionRow r)
    {
        ProductName = string.IsNullOrWhiteSpace(r.ProductName) ? "—" : r.ProductName;
        VariantName = r.VariantName?.Trim() ?? "";
        HasVariant = VariantName.Length > 0;
        LotNumber = string.IsNullOrWhiteSpace(r.LotNumber) ? "—" : r.LotNumber;
        HasExpiry = r.ExpiryDate.HasValue;
        ExpiryDate = CustFmt.Date(r.ExpiryDate);
        IsRecalled = r.IsRecalled;
        // Shows up to four decimals with grouping, so 1234.5 becomes "1,234.5" and 2 becomes "2".
        var qty = r.Quantity.ToString("#,0.####", System.Globalization.CultureInfo.InvariantCulture);
        Quantity = string.IsNullOrWhiteSpace(r.Unit) ? qty : $"{qty} {r.Unit.Trim()}";
        // Trimmed and lowercased before the label lookup, so " Retail" and "retail" give the same
        // label.
        Channel = (r.Channel ?? "").Trim().ToLowerInvariant();
        ChannelLabel = DistributionListRow.ChannelLabel(Channel);
        ReferenceNo = string.IsNullOrWhiteSpace(r.ReferenceNo) ? "—" : r.ReferenceNo;
        Date = CustFmt.Date(r.DistributedAt);
    }

    public string ProductName { get; }
    public string VariantName { get; }
    public bool HasVariant { get; }
    public string LotNumber { get; }
    public bool HasExpiry { get; }
    public string ExpiryDate { get; }
    public bool IsRecalled { get; }
    public string Quantity { get; }
    public string Channel { get; }
    public string ChannelLabel { get; }
    public string ReferenceNo { get; }
    public string Date { get; }
}
