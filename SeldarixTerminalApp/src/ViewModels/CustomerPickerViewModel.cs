/*
 * Searches customers and reports the cashier's choice back through callbacks. Each change to
 * SearchText starts a debounced search: it cancels the previous pending search, waits 300 ms, and
 * queries the API only when the trimmed term has two or more characters, then replaces Results
 * with up to 20 matches. Picking a row, picking the first result and clearing back to walk-in all
 * go through Applied; cancel and create go through their own callbacks.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// Searches the tenant's customer list and picks one for the sale. The customer is optional,
/// so clearing back to walk-in is a real, selectable outcome rather than a missing one.
/// </summary>
public class CustomerPickerViewModel : ViewModelBase
{
    private readonly SeldarixApiClient _api;
    /// <summary>
    /// Holds the token source of the newest search; the next change cancels it so that older
    /// searches stop or drop their results.
    /// </summary>
    private CancellationTokenSource? _searchCts;

    public CustomerPickerViewModel(SeldarixApiClient api, Customer? current, bool canCreate = false)
    {
        _api = api;
        _current = current;
        CanCreate = canCreate;

        PickCommand = new RelayCommand(p => { if (p is Customer c) Applied?.Invoke(c); });
        // Enabled only when a customer was already set; passing null to Applied means walk-in.
        ClearCommand = new RelayCommand(_ => Applied?.Invoke(null), _ => HasCurrent);
        CancelCommand = new RelayCommand(_ => Cancelled?.Invoke());
        CreateCommand = new RelayCommand(_ => CreateRequested?.Invoke());
        // Enabled only when there are results.
        PickFirstCommand = new RelayCommand(_ => PickFirstResult(), _ => Results.Count > 0);
    }

    /// <summary>Fires with the chosen customer, or <c>null</c> to clear it back to walk-in.</summary>
    public Action<Customer?>? Applied;
    public Action? Cancelled;

    /// <summary>Raised when the cashier asks to create a new customer.</summary>
    public Action? CreateRequested;

    // ---- Commands --------------------------------------------------------------------

    public RelayCommand PickCommand { get; }
    public RelayCommand ClearCommand { get; }
    public RelayCommand CancelCommand { get; }
    public RelayCommand PickFirstCommand { get; }
    public RelayCommand CreateCommand { get; }

    /// <summary>Whether creating a customer is offered, set by the caller.</summary>
    public bool CanCreate { get; }

    // ---- Display ---------------------------------------------------------------------

    private readonly Customer? _current;
    public string CurrentName => _current?.DisplayName ?? "";
    public bool HasCurrent => _current is not null;

    public ObservableCollection<Customer> Results { get; } = new();

    private string _searchText = "";
    public string SearchText
    {
        get => _searchText;
        set
        {
            // The task isn't awaited; DebouncedSearchAsync catches its own exceptions.
            if (SetProperty(ref _searchText, value)) DebouncedSearchAsync(value);
        }
    }

    private bool _isSearching;
    public bool IsSearching
    {
        get => _isSearching;
        private set => SetProperty(ref _isSearching, value);
    }

    private string _statusMessage = "";
    public string StatusMessage
    {
        get => _statusMessage;
        private set { if (SetProperty(ref _statusMessage, value)) OnPropertyChanged(nameof(HasStatusMessage)); }
    }
    public bool HasStatusMessage => !string.IsNullOrEmpty(StatusMessage);

    public bool HasNoResults => Results.Count == 0;

    // ---- Search ----------------------------------------------------------------------

    private async Task DebouncedSearchAsync(string term)
    {
        _searchCts?.Cancel();
        var cts = new CancellationTokenSource();
        _searchCts = cts;

        try
        {
            // A newer change within 300 ms cancels this delay with an OperationCanceledException,
            // so only the last term in a burst of typing reaches the API.
            await Task.Delay(300, cts.Token);

            // For example, " a " trims to one character, which clears the list instead of
            // searching.
            if (string.IsNullOrWhiteSpace(term) || term.Trim().Length < 2)
            {
                Results.Clear();
                StatusMessage = "";
                OnPropertyChanged(nameof(HasNoResults));
                return;
            }

            IsSearching = true;
            StatusMessage = "";
            var page = await _api.SearchCustomersAsync(term.Trim(), perPage: 20, cts.Token);
            // Drops a response that arrives after a newer change, so stale results can't overwrite
            // newer ones.
            if (cts.Token.IsCancellationRequested) return;

            Results.Clear();
            foreach (var c in page.Data) Results.Add(c);
            if (Results.Count == 0) StatusMessage = $"No customer matches “{term.Trim()}”.";
            OnPropertyChanged(nameof(HasNoResults));
        }
        catch (OperationCanceledException) { /* superseded */ }
        catch (Exception ex) { StatusMessage = $"Customer search failed: {ex.Message}"; }
        finally
        {
            // A cancelled search leaves IsSearching to the newer search that replaced it.
            if (!cts.Token.IsCancellationRequested) IsSearching = false;
        }
    }

    /// <summary>
    /// Picking with nothing in Results does nothing.
    /// </summary>
    public void PickFirstResult()
    {
        var first = Results.FirstOrDefault();
        if (first is not null) Applied?.Invoke(first);
    }
}
