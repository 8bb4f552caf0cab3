/*
 * Shared paging for list view models. A subclass implements LoadAsync, calls ApplyPaging with the
 * server's counts, then calls RaisePagingChanged to announce every derived property and rebuild
 * the page buttons. Page changes go through NewLoadToken, so only the newest request is live. The
 * pager shows the first page, the last page and the pages next to the current one, with ellipses
 * for the gaps.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Seldarix.Terminal.App.ViewModels;

public abstract class PagedListBase : ViewModelBase
{
    /// <summary>
    /// A fixed page size, also used to work out the "Showing x–y" range.
    /// </summary>
    protected const int PageSize = 15;
    protected int Page = 1;
    private int _lastPage = 1;
    private int _total;
    private int _shown;
    private bool _isLoading;
    private CancellationTokenSource? _loadCts;

    public ObservableCollection<PagerPage> Pages { get; } = new();
    public ICommand PrevPageCommand { get; }
    public ICommand NextPageCommand { get; }
    public bool HasPages => _lastPage > 1;
    public bool CanPrevPage => Page > 1;
    public bool CanNextPage => Page < _lastPage;
    public bool IsEmpty => !IsLoading && !HasLoadError && _total == 0;
    public string CountText => _total == 0 ? "0 records" : $"{_total:N0} records";
    /// <summary>
    /// For example, page 3 with 10 rows shown of 40 gives "Showing 31–40 of 40 results".
    /// </summary>
    public string PageInfoText =>
        _total == 0 ? "No results"
        : $"Showing {((Page - 1) * PageSize) + 1:N0}–{((Page - 1) * PageSize) + _shown:N0} of {_total:N0} results";

    protected PagedListBase()
    {
        // CanExecute reads CanPrevPage and CanNextPage, and RaisePagingChanged calls
        // InvalidateRequerySuggested so the buttons check again.
        PrevPageCommand = new RelayCommand(_ => GoToPage(Page - 1), _ => CanPrevPage);
        NextPageCommand = new RelayCommand(_ => GoToPage(Page + 1), _ => CanNextPage);
    }

    public bool IsLoading
    {
        get => _isLoading;
        protected set => SetProperty(ref _isLoading, value);
    }

    private string _loadError = "";
    public string LoadError
    {
        get => _loadError;
        protected set { if (SetProperty(ref _loadError, value)) OnPropertyChanged(nameof(HasLoadError)); }
    }
    public bool HasLoadError => !string.IsNullOrEmpty(_loadError);

    protected void ApplyPaging(int total, int lastPage, int currentPage, int shown)
    {
        _total    = total;
        // A last page of 0 becomes 1. A current page of 0 or less keeps the local page, and the
        // result is then clamped, so currentPage 7 with lastPage 4 gives 4.
        _lastPage = Math.Max(1, lastPage);
        Page      = Math.Clamp(currentPage <= 0 ? Page : currentPage, 1, _lastPage);
        _shown    = shown;
    }

    protected void RaisePagingChanged()
    {
        RebuildPages();
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(HasPages));
        OnPropertyChanged(nameof(CanPrevPage));
        OnPropertyChanged(nameof(CanNextPage));
        OnPropertyChanged(nameof(PageInfoText));
        OnPropertyChanged(nameof(CountText));
        CommandManager.InvalidateRequerySuggested();
    }

    private void RebuildPages()
    {
        Pages.Clear();
        var set = new SortedSet<int>();
        for (int i = 1; i <= _lastPage; i++)
            if (i == 1 || i == _lastPage || (i >= Page - 1 && i <= Page + 1)) set.Add(i);
        int? prev = null;
        foreach (var i in set)
        {
            // An ellipsis marks any gap of more than one between kept pages, so the example shows
            // 1, …, 4, 5, 6, …, 10.
            if (prev.HasValue && i - prev.Value > 1) Pages.Add(PagerPage.Ellipsis());
            Pages.Add(new PagerPage(i, i == Page, new RelayCommand(_ => GoToPage(i))));
            prev = i;
        }
    }

    protected void GoToPage(int page)
    {
        int target = Math.Clamp(page, 1, _lastPage);
        // A click on the same page, or a request clamped back to the current page, loads nothing.
        if (target == Page) return;
        Page = target;
        _ = LoadAsync(NewLoadToken());
    }

    /// <summary>
    /// Cancels the pending load, search or page change and hands out the token for the next, so
    /// a late response can't replace the rows of the newer request.
    /// </summary>
    protected CancellationToken NewLoadToken()
    {
        _loadCts?.Cancel();
        _loadCts = new CancellationTokenSource();
        return _loadCts.Token;
    }

    public abstract Task LoadAsync(CancellationToken ct = default);
}
