/*
 * Builds display-only models for a batch detail view (selectable tabs, flow-bar segments,
 * distribution ledger rows, per-recipient aggregates, facts and timeline events) and a paged,
 * filterable branch list with delete confirmation. Recipient rows are fed one distribution record
 * at a time through Add and then sized against the largest total through Finish. In the branch
 * list, search typing (debounced by 300 ms) and the status dropdown both go back to page 1 and
 * call LoadAsync. LoadAsync ignores results from superseded calls and then rebuilds the pager and
 * raises change notifications. Deletion goes through a confirm dialog exposed as ActiveDialog and
 * reloads the list on success.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Seldarix.Terminal.Core.Api;
using Seldarix.Terminal.Core.Formatting;

namespace Seldarix.Terminal.App.ViewModels
{
    /// <summary>
    /// Key and Title are fixed at construction; only IsSelected changes, and it goes through
    /// SetProperty so bindings are notified.
    /// </summary>
    public sealed class BatchTab : ViewModelBase
    {
        private bool _isSelected;

        public BatchTab(string key, string title)
        {
            Key = key;
            Title = title;
        }

        public string Key { get; }
        public string Title { get; }

        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }
    }

    // One segment of the batch-quantity flow bar.
    public sealed class BatchFlowSegment
    {
        /// <summary>
        /// Width is a GridLength so the view can size each segment directly from it.
        /// </summary>
        public BatchFlowSegment(string label, string qtyText, string pctText,
            GridLength width, Brush brush, bool isRemaining)
        {
            Label = label;
            QtyText = qtyText;
            PctText = pctText;
            Width = width;
            Brush = brush;
            IsRemaining = isRemaining;
        }

        public string Label { get; }
        public string QtyText { get; }
        public string PctText { get; }
        public GridLength Width { get; }
        public Brush Brush { get; }
        public bool IsRemaining { get; }
    }

    // ── Records (distribution rows) ──────────────────────────────────
    public sealed class BatchRecordRow
    {
        /// <summary>
        /// Builds one ledger row from a distribution record; blank recipient, license and reference
        /// fall back to an em dash. The balance is computed by the caller and only formatted here.
        /// IsRecalled is true when either the whole batch or this single record is recalled.
        /// </summary>
        public BatchRecordRow(DistributionRecord d, decimal balance, bool batchRecalled)
        {
            // DistributedAt is converted to local time before formatting; a null date is passed
            // through to DateFmt.Date as null.
            DateText = DateFmt.Date(d.DistributedAt?.ToLocalTime());
            Recipient = string.IsNullOrWhiteSpace(d.RecipientName) ? "—" : d.RecipientName;
            License = string.IsNullOrWhiteSpace(d.RecipientLicenseNo) ? "—" : d.RecipientLicenseNo;
            // Channel is trimmed and lower-cased, with null becoming empty, so both
            // DistributionListRow lookups receive one normalized form.
            var ch = (d.Channel ?? "").Trim().ToLowerInvariant();
            ChannelText = DistributionListRow.ChannelLabel(ch);
            ChannelToken = DistributionListRow.ChannelTokenFor(ch);
            Reference = string.IsNullOrWhiteSpace(d.ReferenceNo) ? "—" : d.ReferenceNo;
            // Formats the absolute value and prefixes a minus sign separately, so -1234.5 becomes
            // "−1,234.5". "#,0.####" keeps up to four decimals and drops trailing zeros, and
            // invariant culture fixes the separators to comma and dot.
            var abs = Math.Abs(d.Quantity).ToString("#,0.####", CultureInfo.InvariantCulture);
            QtyText = d.Quantity < 0 ? "−" + abs : abs;
            IsNegative = d.Quantity < 0;
            BalanceText = balance.ToString("#,0.####", CultureInfo.InvariantCulture);
            IsRecalled = batchRecalled || d.IsRecalled;
        }

        public string DateText { get; }
        public string Recipient { get; }
        public string License { get; }
        public string ChannelText { get; }
        public string ChannelToken { get; }
        public string Reference { get; }
        public string QtyText { get; }
        public bool IsNegative { get; }
        // Ledger balance after this row.
        public string BalanceText { get; }
        public bool IsRecalled { get; }
    }

    // ── Recipients (aggregated) ──────────────────────────────────────
    public sealed class BatchRecipientRow
    {
        /// <summary>
        /// Starts with zero totals and placeholder texts; callers call Add for each record of this
        /// recipient, then Finish once with the largest quantity across all rows.
        /// </summary>
        public BatchRecipientRow(string name, bool isInternal)
        {
            Name = name;
            IsInternal = isInternal;
        }

        public string Name { get; }
        public bool IsInternal { get; }
        public int Deliveries { get; private set; }
        public decimal Qty { get; private set; }
        public string QtyText => Qty.ToString("#,0.####", CultureInfo.InvariantCulture);
        public string License { get; private set; } = "—";
        public string Contact { get; private set; } = "No contact on file";
        public string LastText { get; private set; } = "—";
        public GridLength ShareFill { get; private set; } = new GridLength(0, GridUnitType.Star);
        public GridLength ShareRest { get; private set; } = new GridLength(1, GridUnitType.Star);

        private DateTime? _last;

        /// <summary>
        /// Qty sums signed quantities, so returns reduce it, but Deliveries counts only positive
        /// records. License and Contact are replaced only while they still hold their placeholder,
        /// so the first non-blank value in record order wins. LastText follows the latest
        /// DistributedAt seen; records without a date leave it unchanged.
        /// </summary>
        internal void Add(DistributionRecord d)
        {
            Qty += d.Quantity;
            if (d.Quantity > 0) Deliveries++;
            if (License == "—" && !string.IsNullOrWhiteSpace(d.RecipientLicenseNo))
                License = d.RecipientLicenseNo!;
            if (Contact == "No contact on file" && !string.IsNullOrWhiteSpace(d.RecipientContact))
                Contact = d.RecipientContact!;
            if (d.DistributedAt is { } dt && (_last is null || dt > _last))
            {
                _last = dt;
                LastText = DateFmt.Date(dt.ToLocalTime());
            }
        }

        /// <summary>
        /// Sets the share bar as star widths proportional to Qty over max; for Qty 25 and max 100,
        /// fill is 0.25* and rest 0.75*. A negative Qty clamps to an empty fill, and max of zero or
        /// less gives an empty bar. max should be at least this row's Qty so the rest width stays
        /// non-negative.
        /// </summary>
        internal void Finish(decimal max)
        {
            double w = max > 0 ? Math.Max(0, (double)(Qty / max)) : 0;
            ShareFill = new GridLength(w, GridUnitType.Star);
            ShareRest = new GridLength(1 - w, GridUnitType.Star);
        }
    }

    // ── Facts / timeline ─────────────────────────────────────────────
    public sealed class BatchFact
    {
        /// <summary>
        /// Mono and token are optional and default to false and an empty string.
        /// </summary>
        public BatchFact(string label, string value, bool mono = false, string token = "")
        {
            Label = label;
            Value = value;
            IsMono = mono;
            Token = token;
        }

        public string Label { get; }
        public string Value { get; }
        public bool IsMono { get; }
        public string Token { get; }
    }

    public sealed class BatchTimelineEvent
    {
        /// <summary>
        /// All three values are stored as given; tone is a free-form string the view interprets.
        /// </summary>
        public BatchTimelineEvent(string title, string meta, string tone)
        {
            Title = title;
            Meta = meta;
            Tone = tone;
        }

        public string Title { get; }
        public string Meta { get; }
        public string Tone { get; }
    }

    // ── Page ViewModel ───────────────────────────────────────────────
    public sealed class BranchesViewModel : ViewModelBase, IDialogHost
    {
        /// <summary>
        /// Fifteen rows are requested per page; PageInfoText uses the same number to compute the
        /// first row's position.
        /// </summary>
        private const int PageSize = 15;
        private readonly SeldarixApiClient _api;
        private readonly ApiUser _user;
        private int _total;
        /// <summary>
        /// Holds the pending debounce so each new keystroke can cancel the previous one.
        /// </summary>
        private CancellationTokenSource? _searchCts;

        /// <summary>
        /// Create, edit and delete commands take their CanExecute from the permission properties. A
        /// status pick resets to page 1 before reloading, so the new filter starts from its first
        /// page.
        /// </summary>
        public BranchesViewModel(SeldarixApiClient api, ApiUser user)
        {
            _api = api;
            _user = user;

            BackCommand = new RelayCommand(_ => BackRequested?.Invoke());
            NewBranchCommand = new RelayCommand(_ => OpenFormRequested?.Invoke(null), _ => CanCreate);
            EditCommand = new RelayCommand(p =>
            {
                if (p is BranchRow r) OpenFormRequested?.Invoke(r.Id);
            }, _ => CanUpdate);
            AskDeleteCommand = new RelayCommand(p =>
            {
                if (p is BranchRow r) OpenDelete(r);
            }, _ => CanDelete);
            // Both go through GoToPage, which clamps the target and skips the reload when the page
            // would not change.
            PrevPageCommand = new RelayCommand(_ => GoToPage(_page - 1), _ => CanPrevPage);
            NextPageCommand = new RelayCommand(_ => GoToPage(_page + 1), _ => CanNextPage);
            // Discarding the task is acceptable because LoadAsync catches its own errors.
            RefreshCommand = new RelayCommand(_ => _ = LoadAsync());
            ClearFiltersCommand = new RelayCommand(_ => ClearFilters());

            // Keys are strings: "" means no status filter, and "true" or "false" are mapped to the
            // active flag in LoadAsync.
            StatusFilter = new ReportFilterDropdown("", new[]
            {
                new StatusFilterOption("", "All Statuses"),
                new StatusFilterOption("true", "Active"),
                new StatusFilterOption("false", "Inactive"),
            }, k =>
            {
                _page = 1;
                OnPropertyChanged(nameof(HasFilters));
                _ = LoadAsync();
            });
        }

        /// <summary>
        /// Each check queries the user's permissions again on every read rather than caching the
        /// result.
        /// </summary>
        public bool CanCreate => _user.HasPermission("branches.create");
        public bool CanUpdate => _user.HasPermission("branches.update");
        public bool CanDelete => _user.HasPermission("branches.delete");

        public ICommand BackCommand { get; }
        public ICommand NewBranchCommand { get; }
        public ICommand EditCommand { get; }
        public ICommand AskDeleteCommand { get; }
        public ICommand PrevPageCommand { get; }
        public ICommand NextPageCommand { get; }
        public ICommand RefreshCommand { get; }
        public ICommand ClearFiltersCommand { get; }

        /// <summary>
        /// Host-assigned callbacks; when one is null the corresponding request is silently ignored.
        /// </summary>
        public Action? BackRequested;
        public Action<string?>? OpenFormRequested;
        public Action<string>? Notify;

        // ── Filters ───────────────────────────────────────────
        public ReportFilterDropdown StatusFilter { get; }

        private string _searchText = "";
        public string SearchText
        {
            get => _searchText;
            set
            {
                // Null is stored as ""; an unchanged value returns early, so it does not restart
                // the debounce.
                if (!SetProperty(ref _searchText, value ?? "")) return;
                OnPropertyChanged(nameof(HasFilters));
                _ = DebouncedSearchAsync();
            }
        }

        public bool HasFilters => _searchText.Length > 0 || StatusFilter.IsActive;

        /// <summary>
        /// Status is reset by executing the first option's own pick command rather than by setting
        /// a key directly; the search is cleared only when non-empty, which starts its own
        /// debounced load.
        /// </summary>
        private void ClearFilters()
        {
            StatusFilter.Options[0].PickCommand?.Execute(null);
            if (_searchText.Length > 0) SearchText = "";
        }

        /// <summary>
        /// Each call cancels the prior pending search and installs its own token. Typing "abc"
        /// quickly starts three delays, but only the one for "c" survives 300 ms and loads. The
        /// same token also reaches the API call, so a later keystroke can cancel a load already in
        /// flight.
        /// </summary>
        private async Task DebouncedSearchAsync()
        {
            _searchCts?.Cancel();
            var cts = new CancellationTokenSource();
            _searchCts = cts;
            try
            {
                await Task.Delay(300, cts.Token);       // debounce typing
                // Guards against a cancellation that lands just as the delay completes.
                if (cts.IsCancellationRequested) return;
                _page = 1;
                await LoadAsync(cts.Token);
            }
            catch (OperationCanceledException) { /* superseded by a newer keystroke */ }
        }

        // ── State ──────────────────────────────────────────────
        private bool _isLoading;
        public bool IsLoading { get => _isLoading; private set => SetProperty(ref _isLoading, value); }

        private string _loadError = "";
        public string LoadError
        {
            get => _loadError;
            private set { if (SetProperty(ref _loadError, value)) OnPropertyChanged(nameof(HasLoadError)); }
        }
        public bool HasLoadError => !string.IsNullOrEmpty(_loadError);
        public ObservableCollection<BranchRow> Rows { get; } = new();
        /// <summary>
        /// Stays false while loading so the empty state does not flash before results arrive.
        /// </summary>
        public bool IsEmpty => !IsLoading && _total == 0;

        // ── Pagination ────────────────────────────────────────
        private int _page = 1;
        private int _lastPage = 1;
        /// <summary>
        /// Incremented by every LoadAsync; a call applies its results only if its number is still
        /// the latest.
        /// </summary>
        private int _loadVersion;

        public ObservableCollection<PagerPage> Pages { get; } = new();
        public bool HasPages => _lastPage > 1;
        public bool CanPrevPage => _page > 1;
        public bool CanNextPage => _page < _lastPage;

        public string PageInfoText
        {
            get
            {
                if (_total == 0) return "No results";
                // On page 3 of 40 results with 10 rows shown, from is 31 and to is 40, giving
                // "Showing 31–40 of 40 results".
                int from = (_page - 1) * PageSize + 1, to = from + Rows.Count - 1;
                return $"Showing {from:N0}–{to:N0} of {_total:N0} results";
            }
        }

        /// <summary>
        /// Keeps page 1, the last page, and the current page with its neighbours, and inserts an
        /// ellipsis wherever consecutive kept numbers differ by more than one. With 10 pages on
        /// page 5 the set is {1,4,5,6,10}, shown as 1 … 4 5 6 … 10. Each button's command captures
        /// its own page number from the loop.
        /// </summary>
        private void RebuildPages()
        {
            Pages.Clear();
            int last = _lastPage, win = _page;
            var set = new SortedSet<int>();
            for (int i = 1; i <= last; i++)
                if (i == 1 || i == last || (i >= win - 1 && i <= win + 1)) set.Add(i);
            int? prev = null;
            foreach (var p in set)
            {
                if (prev is int pr && p - pr > 1) Pages.Add(PagerPage.Ellipsis());
                Pages.Add(new PagerPage(p, p == win, new RelayCommand(_ => GoToPage(p))));
                prev = p;
            }
        }

        public string CountText => _total > 0 ? $"{_total:N0} records" : "0 records";

        private void GoToPage(int page)
        {
            // Out-of-range requests snap to the first or last page; a request for the current page
            // does nothing, so repeated clicks don't reload.
            var next = Math.Clamp(page, 1, _lastPage);
            if (next == _page) return;
            _page = next;
            _ = LoadAsync();
        }

        public async Task LoadAsync(CancellationToken ct = default)
        {
            // The version is taken before any await so a later call can supersede this one.
            var version = ++_loadVersion;
            IsLoading = true;
            LoadError = "";
            OnPropertyChanged(nameof(IsEmpty));
            try
            {
                var name = string.IsNullOrWhiteSpace(_searchText) ? null : _searchText;
                bool? active = StatusFilter.SelectedKey switch
                {
                    "true" => true,
                    "false" => false,
                    _ => null,
                };

                var result = await _api.ListBranchesAsync(name, active, _page, PageSize, ct);
                // Cancelled or superseded calls drop their results here; the finally block still
                // runs.
                if (ct.IsCancellationRequested || version != _loadVersion) return;

                _total = result.Total;
                // LastPage is at least 1 so the clamp range stays valid when there are no results.
                // A missing current page (zero or less) keeps the requested page before clamping.
                _lastPage = Math.Max(1, result.LastPage);
                _page = Math.Clamp(result.CurrentPage <= 0 ? _page : result.CurrentPage, 1, _lastPage);
                Rows.Clear();
                foreach (var b in result.Data)
                    Rows.Add(new BranchRow(b, canDelete: CanDelete));
            }
            catch (OperationCanceledException) { /* navigated away mid-load */ }
            catch (SeldarixApiException ex)
            {
                // A 403 gets a permission message; other API errors show the server's message, and
                // any other exception gets a generic connection message.
                LoadError = ex.StatusCode == System.Net.HttpStatusCode.Forbidden
                    ? "You don't have permission to view branches."
                    : ex.Message;
            }
            catch (Exception)
            {
                LoadError = "Couldn't reach the server to load branches. Check the connection and try again.";
            }
            finally
            {
                // Runs on success, error, cancellation and stale returns alike.
                IsLoading = false;
                RaiseListChanged();
            }
        }

        /// <summary>
        /// Rebuilds the pager and notifies every computed property that depends on the page, total
        /// or rows. Requerying commands makes the Prev and Next buttons re-evaluate their
        /// CanExecute.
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
            CommandManager.InvalidateRequerySuggested();
        }

        // ── Delete confirm ─────────────────────────────────────
        public object? ActiveDialog => _deleteConfirm;

        /// <summary>
        /// Holds the only dialog; assigning it also raises ActiveDialog so the host shows or hides
        /// it.
        /// </summary>
        private ConfirmDialogViewModel? _deleteConfirm;
        private ConfirmDialogViewModel? DeleteConfirm
        {
            get => _deleteConfirm;
            set { if (SetProperty(ref _deleteConfirm, value)) OnPropertyChanged(nameof(ActiveDialog)); }
        }

        private void OpenDelete(BranchRow target)
        {
            // Rechecks permission and refuses the main branch even when the command is invoked
            // directly.
            if (!CanDelete || target.IsMain) return;
            var confirm = new ConfirmDialogViewModel
            {
                Title = "Delete Branch",
                Message = $"Delete {target.Name}? This cannot be undone.",
                ConfirmLabel = "Delete",
                Destructive = true,
            };
            confirm.Cancel = () => DeleteConfirm = null;
            confirm.Confirm = () => _ = DeleteAsync(target, confirm);
            DeleteConfirm = confirm;
        }

        /// <summary>
        /// The IsBusy guard stops a double confirm from sending two deletes. On success the dialog
        /// closes and the list reloads before the notification. On failure the dialog stays open
        /// with the error message.
        /// </summary>
        private async Task DeleteAsync(BranchRow target, ConfirmDialogViewModel confirm)
        {
            if (confirm.IsBusy) return;
            confirm.IsBusy = true;
            confirm.ErrorMessage = "";
            try
            {
                await _api.DeleteBranchAsync(target.Id);
                DeleteConfirm = null;
                await LoadAsync();
                Notify?.Invoke($"Branch {target.Name} deleted.");
            }
            catch (SeldarixApiException ex)
            {
                confirm.ErrorMessage = ex.Message;
            }
            catch (Exception)
            {
                confirm.ErrorMessage = "Couldn't reach the server to delete this branch.";
            }
            finally
            {
                confirm.IsBusy = false;
            }
        }
    }

    // ── Row models ────────────────────────────────────────────
    public class BranchRow
    {
        /// <summary>
        /// Blank optional fields show an em dash and the address is trimmed, with HasAddress
        /// flagging whether one exists. ShowDelete applies the same rules as OpenDelete: permission
        /// granted and not the main branch. Type and status tokens are plain colour keys, and a
        /// missing users count shows as 0 formatted in the current culture.
        /// </summary>
        public BranchRow(Branch branch, bool canDelete)
        {
            Id = branch.Id;
            Name = branch.Name;
            CodeText = string.IsNullOrWhiteSpace(branch.Code) ? "—" : branch.Code!;
            FullAddress = branch.FullAddress?.Trim() ?? "";
            HasAddress = FullAddress.Length > 0;
            PhoneText = string.IsNullOrWhiteSpace(branch.Phone) ? "—" : branch.Phone!;
            EmailText = string.IsNullOrWhiteSpace(branch.Email) ? "—" : branch.Email!;
            IsMain = branch.IsMain;
            ShowDelete = canDelete && !branch.IsMain;
            TypeLabel = branch.IsMain ? "Main" : "Branch";
            TypeToken = branch.IsMain ? "blue" : "neutral";
            StatusLabel = branch.IsActive ? "Active" : "Inactive";
            StatusToken = branch.IsActive ? "green" : "red";
            UsersText = (branch.UsersCount ?? 0).ToString("N0");
        }

        public string Id { get; }
        public string Name { get; }
        public string CodeText { get; }
        public string FullAddress { get; }
        public bool HasAddress { get; }
        public string PhoneText { get; }
        public string EmailText { get; }
        public bool IsMain { get; }
        public bool ShowDelete { get; }
        public string TypeLabel { get; }
        public string TypeToken { get; }
        public string StatusLabel { get; }
        public string StatusToken { get; }
        public string UsersText { get; }
    }
}
