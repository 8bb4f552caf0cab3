/*
 * Drives the top-bar search dropdown: each change to Query starts a debounced search that only
 * sends a request once the trimmed text has at least two characters. The response becomes result
 * groups and per-type tabs. Every new keystroke or tab switch cancels the previous
 * CancellationTokenSource, so only the latest call applies its results. Counts from an unfiltered
 * search stay in _counts, so tab badges stay filled while a single type is selected. Move and
 * OpenSelected walk a highlight across the rows of all groups, and picking a row closes the
 * dropdown and hands its target, id and title to OpenRequested.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// Backs the top-bar portal search. Debounces keystrokes (280ms), drops out-of-order
/// responses by cancellation, and owns the type-tab filter and the keyboard highlight.
/// </summary>
public sealed class GlobalSearchViewModel : ViewModelBase
{
    /// <summary>
    /// Icon path data and tone token for each group type key; Apply gives any type not listed here
    /// an empty icon and the "accent" tone.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, (string Icon, string Tone)> Look =
        new Dictionary<string, (string, string)>(StringComparer.Ordinal)
        {
            ["orders"]    = ("M15 2H6a2 2 0 0 0-2 2v16a2 2 0 0 0 2 2h12a2 2 0 0 0 2-2V7Z M14 2v4a2 2 0 0 0 2 2h4 M10 9H8 M16 13H8 M16 17H8", "blue"),
            ["pos"]       = ("M4 2v20l2-1 2 1 2-1 2 1 2-1 2 1 2-1 2 1V2l-2 1-2-1-2 1-2-1-2 1-2-1-2 1Z M16 8h-6a2 2 0 1 0 0 4h4a2 2 0 1 1 0 4H8 M12 17.5v-11", "green"),
            ["products"]  = ("m7.5 4.27 9 5.15 M21 8a2 2 0 0 0-1-1.73l-7-4a2 2 0 0 0-2 0l-7 4A2 2 0 0 0 3 8v8a2 2 0 0 0 1 1.73l7 4a2 2 0 0 0 2 0l7-4A2 2 0 0 0 21 16Z m3.3 7 8.7 5 8.7-5 M12 22V12", "amber"),
            ["receipts"]  = ("M21 8a2 2 0 0 0-1-1.73l-7-4a2 2 0 0 0-2 0l-7 4A2 2 0 0 0 3 8v8a2 2 0 0 0 1 1.73l7 4a2 2 0 0 0 2 0l7-4A2 2 0 0 0 21 16Z M3.3 7 12 12l8.7-5 M12 22V12", "accent"),
            ["customers"] = ("M16 21v-2a4 4 0 0 0-4-4H6a4 4 0 0 0-4 4v2 M9 11a4 4 0 1 0 0-8 4 4 0 0 0 0 8 M22 21v-2a4 4 0 0 0-3-3.87 M16 3.13a4 4 0 0 1 0 7.75", "blue"),
            ["expenses"]  = ("M19 7V4a1 1 0 0 0-1-1H5a2 2 0 0 0 0 4h15a1 1 0 0 1 1 1v4h-3a2 2 0 0 0 0 4h3a1 1 0 0 0 1-1v-2a1 1 0 0 0-1-1 M3 5v14a2 2 0 0 0 2 2h15a1 1 0 0 0 1-1v-4", "red"),
        };

    /// <summary>
    /// Tab order and display labels; Apply falls back to the raw type key for a group not listed
    /// here.
    /// </summary>
    private static readonly (string Key, string Label)[] Types =
    {
        ("orders", "Orders & invoices"), ("pos", "POS transactions"), ("products", "Products"),
        ("receipts", "Inventory"), ("customers", "Customers"), ("expenses", "Expenses"),
    };

    private readonly SeldarixApiClient _api;
    /// <summary>
    /// Replaced on every search call, so an older call sees its own token cancelled and leaves the
    /// results alone.
    /// </summary>
    private CancellationTokenSource? _cts;
    private string _query = "";
    private bool _isOpen;
    private bool _isLoading;
    /// <summary>
    /// Set once a response or failure lands, so IsEmpty does not show "No results" before the first
    /// answer arrives.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Index into the flattened rows of the highlighted row; -1 means none, and Apply resets it
    /// when new results arrive.
    /// </summary>
    private int _selected = -1;
    private string _tab = "all";
    /// <summary>
    /// Per-type totals from the last unfiltered search.
    /// </summary>
    private readonly Dictionary<string, int> _counts = new();

    public GlobalSearchViewModel(SeldarixApiClient api)
    {
        _api = api;
        ClearCommand = new RelayCommand(_ => Clear());
        CloseCommand = new RelayCommand(_ => Close());
        OpenCommand = new RelayCommand(p => Pick(p as SearchRowVm));
        SetTabCommand = new RelayCommand(p => SetTab(p as string));
        RebuildTabs();
    }

    /// <summary>Window wiring: (urlKey, id, title) → pane host.</summary>
    public Action<string, string, string>? OpenRequested { get; set; }

    public string Query
    {
        get => _query;
        set
        {
            // Assigning the same text returns here, so no duplicate search starts.
            if (!SetProperty(ref _query, value ?? ""))
                return;
            OnPropertyChanged(nameof(HasQuery));
            // Fire-and-forget; DebouncedSearchAsync catches its own exceptions.
            _ = DebouncedSearchAsync();
        }
    }

    public bool HasQuery => _query.Length > 0;

    public bool IsOpen
    {
        get => _isOpen;
        set { if (SetProperty(ref _isOpen, value)) RaiseState(); }
    }

    /// <summary>
    /// Uses the same two-character threshold as the early return in DebouncedSearchAsync.
    /// </summary>
    public bool IsIdle => Query.Trim().Length < 2;
    public bool IsLoading => _isLoading && !IsIdle;
    public bool ShowSkeleton => IsLoading && Groups.Count == 0;
    public bool IsEmpty => !IsIdle && _loaded && !_isLoading && Groups.Count == 0;
    public string EmptyText => "No results for “" + Query.Trim() + "”";
    public bool HasResults => Groups.Count > 0;
    public string CountText { get; private set; } = "";

    public ObservableCollection<SearchTabVm> Tabs { get; } = new();
    public ObservableCollection<SearchGroupVm> Groups { get; } = new();

    public ICommand ClearCommand { get; }
    public ICommand CloseCommand { get; }
    public ICommand OpenCommand { get; }
    public ICommand SetTabCommand { get; }

    private IEnumerable<SearchRowVm> FlatRows => Groups.SelectMany(g => g.Rows);

    private void RaiseState()
    {
        OnPropertyChanged(nameof(IsIdle));
        OnPropertyChanged(nameof(IsLoading));
        OnPropertyChanged(nameof(ShowSkeleton));
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(EmptyText));
        OnPropertyChanged(nameof(HasResults));
        OnPropertyChanged(nameof(CountText));
    }

    private async Task DebouncedSearchAsync()
    {
        _cts?.Cancel();
        var cts = new CancellationTokenSource();
        _cts = cts;
        var q = _query.Trim();
        // Opens the dropdown on any non-empty text but never closes it; only Close does that.
        IsOpen = _query.Length > 0 || IsOpen;

        // For example, "a " trims to "a", which is below two characters, so results, counts and
        // the count text are wiped and no request is sent.
        if (q.Length < 2)
        {
            _counts.Clear();
            RebuildTabs();
            Groups.Clear();
            _loaded = false;
            _isLoading = false;
            CountText = "";
            RaiseState();
            return;
        }

        _isLoading = true;
        RaiseState();

        try
        {
            // This delay is the debounce: a keystroke within 280ms cancels the token, Task.Delay
            // throws OperationCanceledException, and the catch below swallows it.
            await Task.Delay(280, cts.Token);
            // ConfigureAwait(true) resumes on the captured context, where Apply then modifies the
            // bound collections.
            var resp = await _api.GlobalSearchAsync(q, _tab == "all" ? null : _tab, cts.Token)
                .ConfigureAwait(true);

            // Drops a response that finished after a newer call cancelled this token without an
            // exception being thrown.
            if (cts.IsCancellationRequested)
                return;

            Apply(resp, q);
        }
        catch (OperationCanceledException) { }
        catch (Exception)
        {
            // Any other failure clears the results and marks the search as loaded, so the view
            // shows the empty state instead of a skeleton.
            Groups.Clear();
            _loaded = true;
        }
        finally
        {
            // A cancelled call leaves the loading flag to the newer call that replaced it.
            if (!cts.IsCancellationRequested)
            {
                _isLoading = false;
                RaiseState();
            }
        }
    }

    private void Apply(GlobalSearchResponse resp, string q)
    {
        // Only an unfiltered search refreshes the counts; a single-type response would otherwise
        // wipe the other tabs' badges.
        if (_tab == "all")
        {
            _counts.Clear();
            foreach (var g in resp.Groups)
                _counts[g.Type] = g.Count;
            RebuildTabs();
        }

        Groups.Clear();
        // Groups with no rows are skipped even when their count is positive.
        foreach (var g in resp.Groups.Where(g => g.Rows.Count > 0))
        {
            var label = Types.FirstOrDefault(t => t.Key == g.Type).Label ?? g.Type;
            var look = Look.GetValueOrDefault(g.Type, (Icon: "", Tone: "accent"));
            Groups.Add(new SearchGroupVm(g, label, look.Icon, look.Tone, q,
                showMore: _tab == "all", showAll: () => SetTab(g.Type)));
        }

        _loaded = true;
        _selected = -1;
        // Example: all-tab counts of orders 3 and products 1 give "4 results"; a single-type
        // search sums only the response's own groups.
        var total = _tab == "all" ? _counts.Values.Sum() : resp.Groups.Sum(g => g.Count);
        CountText = total > 0 ? $"{total} result{(total == 1 ? "" : "s")}" : "";
    }

    private void RebuildTabs()
    {
        Tabs.Clear();
        // The All badge sums every type, and passes null while no counts are known.
        Tabs.Add(new SearchTabVm("all", "All", _counts.Count == 0 ? null : _counts.Values.Sum(),
            _tab == "all", SetTabCommand));
        foreach (var (key, label) in Types)
            Tabs.Add(new SearchTabVm(key, label,
                _counts.TryGetValue(key, out var c) ? c : (int?)null, _tab == key, SetTabCommand));
    }

    private void SetTab(string? key)
    {
        // Re-selecting the active tab does nothing, so no extra request is sent.
        if (string.IsNullOrEmpty(key) || key == _tab)
            return;
        _tab = key;
        RebuildTabs();
        _ = DebouncedSearchAsync();
    }

    public void Move(int delta)
    {
        var flat = FlatRows.ToList();
        if (flat.Count == 0)
            return;

        // Starting from -1, Move(1) lands on row 0; Move(-1) at row 0 stays at 0, and moves past
        // the end stay on the last row.
        _selected = Math.Clamp(_selected + delta, 0, flat.Count - 1);
        for (var i = 0; i < flat.Count; i++)
            flat[i].IsSelected = i == _selected;
    }

    /// <summary>
    /// With no highlight this opens the first row; with no rows it passes null, which Pick ignores.
    /// </summary>
    public void OpenSelected() => Pick(FlatRows.ElementAtOrDefault(Math.Max(_selected, 0)));

    private void Pick(SearchRowVm? row)
    {
        if (row is null)
            return;
        // The row is held locally, so its Target, Id and Title stay readable after Close empties
        // Groups through the Query setter.
        Close();
        OpenRequested?.Invoke(row.Target, row.Id, row.Title);
    }

    private void Clear() => Query = "";

    public void Close()
    {
        IsOpen = false;
        Query = "";
        // Reset after the query is cleared, then the tabs are rebuilt so All shows as active.
        _tab = "all";
        RebuildTabs();
    }
}

/// <summary>One type filter tab; tabs with no hits are dimmed.</summary>
public sealed class SearchTabVm
{
    public SearchTabVm(string key, string label, int? count, bool active, ICommand command)
    {
        Key = key;
        Label = label;
        HasCount = true;
        // A null count still renders as "0".
        CountText = (count ?? 0).ToString();
        // A type tab that is inactive and has zero or unknown hits is dimmed; the All tab never
        // is.
        IsDim = key != "all" && !active && (count ?? 0) == 0;
        IsActive = active;
        Command = command;
    }

    public string Key { get; }
    public string Label { get; }
    public bool HasCount { get; }
    public string CountText { get; }
    public bool IsDim { get; }
    public bool IsActive { get; }
    public ICommand Command { get; }
}

/// <summary>One result group in the dropdown, with its inline "View all" footer.</summary>
public sealed class SearchGroupVm
{
    public SearchGroupVm(SearchGroup g, string label, string icon, string tone, string q,
        bool showMore, Action showAll)
    {
        Label = label;
        Icon = icon;
        Tone = tone;
        Count = g.Count;
        Rows = g.Rows.Select(r => new SearchRowVm(g.Type, icon, tone, r, q)).ToList();
        // "View all" appears only in the unfiltered view, and only when the server reports more
        // hits than rows returned; for example, count 12 with 5 rows shows "View all 12".
        HasMore = showMore && g.Count > g.Rows.Count;
        MoreLabel = $"View all {g.Count}";
        // showAll is wired to SetTab for this group's type, which switches the filter and searches
        // again.
        ShowAllCommand = new RelayCommand(_ => showAll());
    }

    public string Label { get; }
    public string Icon { get; }
    public string Tone { get; }
    public int Count { get; }
    public List<SearchRowVm> Rows { get; }
    public bool HasMore { get; }
    public string MoreLabel { get; }
    public ICommand ShowAllCommand { get; }
}
