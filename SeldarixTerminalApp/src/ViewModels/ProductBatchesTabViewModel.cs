using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Seldarix.Terminal.Core.Api;
using Seldarix.Terminal.Core.Formatting;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// The Batches tab — every inventory batch for the product (all branches, all states,
/// newest first) with Received / Remaining / Reserved and a derived status. This is
/// the terminal's batch-management surface. The list comes from
/// <c>GET /api/v1/products/{id}/batches</c>. Reserved quantity
/// has no endpoint of its own, so it's shown from the batch's own field.
/// </summary>
public class ProductBatchesTabViewModel : ProductTabBase, IDialogHost
{
    private readonly SeldarixApiClient _api;
    private readonly ApiUser _user;
    private readonly string _productId;
    private EditBatchDialogViewModel? _editDialog;

    public ObservableCollection<BatchRow> Rows { get; } = new();

    public ProductBatchesTabViewModel(SeldarixApiClient api, ApiUser user, string productId)
    {
        _api = api;
        _user = user;
        _productId = productId;
        // The command's CanExecute follows the user's permission, so the edit button disables
        // itself.
        EditCommand = new RelayCommand(p => OpenEdit(p as BatchRow), _ => CanEdit);
    }

    public override string Title => "Batches";

    /// <summary>
    /// Editing a batch's details is an inventory adjustment — the same
    /// <c>inventory.adjust</c> gate the new-batch dialog uses (the API enforces it too).
    /// </summary>
    public bool CanEdit => _user.HasPermission("inventory.adjust");

    public System.Windows.Input.ICommand EditCommand { get; }

    // ----- IDialogHost -----

    public object? ActiveDialog => _editDialog;

    private void OpenEdit(BatchRow? row)
    {
        // Checks the permission again because the command can be run with no row or after the
        // permission changes.
        if (row is null || !CanEdit) return;
        var dialog = new EditBatchDialogViewModel(_api, _productId, row.Source);
        dialog.Cancelled = () => SetEditDialog(null);
        // Closes the dialog before reloading, so the saved values come from the server and not the
        // edited copy.
        dialog.Applied = () => { SetEditDialog(null); _ = ReloadAsync(); };
        SetEditDialog(dialog);
    }

    /// <summary>
    /// ActiveDialog is computed from the field, so it needs an explicit notification each time the
    /// dialog opens or closes.
    /// </summary>
    private void SetEditDialog(EditBatchDialogViewModel? dialog)
    {
        _editDialog = dialog;
        OnPropertyChanged(nameof(ActiveDialog));
    }

    public bool HasRows => Rows.Count > 0;
    /// <summary>
    /// Hidden while loading or after an error, so an empty list reads as empty only after a load
    /// that worked.
    /// </summary>
    public bool IsEmpty => !IsLoading && !HasError && Rows.Count == 0;
    public string CountText => Rows.Count == 1 ? "1 record" : $"{Rows.Count} records";

    private string _totalRemainingText = "0";
    private string _activeCountText = "0";
    private string _expiringSoonText = "0";
    private string _expiredCountText = "0";
    private string _onReserveText = "0";

    /// <summary>"On Hand" — total remaining across loaded batches (all branches).</summary>
    public string TotalRemainingText { get => _totalRemainingText; private set => SetProperty(ref _totalRemainingText, value); }

    /// <summary>"Active Batches" — active and still holding stock.</summary>
    public string ActiveCountText { get => _activeCountText; private set => SetProperty(ref _activeCountText, value); }

    /// <summary>"Expiring ≤30d" — stocked batches expiring within the next 30 days.</summary>
    public string ExpiringSoonText { get => _expiringSoonText; private set => SetProperty(ref _expiringSoonText, value); }

    /// <summary>"Expired" — stocked batches already past their expiry.</summary>
    public string ExpiredCountText { get => _expiredCountText; private set => SetProperty(ref _expiredCountText, value); }

    /// <summary>"On Reserve" — total units held by orders + disposals across loaded batches.</summary>
    public string OnReserveText { get => _onReserveText; private set => SetProperty(ref _onReserveText, value); }

    protected override async Task LoadAsync()
    {
        IsLoading = true;
        Error = "";
        try
        {
            // The stat cards and per-row status distinguish depleted/expired batches.
            // One page of 100 covers a product's batch history.
            var page = await _api.GetProductBatchesAsync(_productId, page: 1, perPage: 100);

            // Captured once, so every batch in this load is judged against the same day even
            // across midnight.
            var today = DateTime.Today;
            decimal totalRemaining = 0, totalReserved = 0;
            int activeCount = 0, expiringSoonCount = 0, expiredCount = 0;

            // Cleared only after the fetch succeeds, so a failed reload keeps the previous rows on
            // screen.
            Rows.Clear();
            foreach (var b in page.Data)
            {
                Rows.Add(new BatchRow(b));
                totalRemaining += b.RemainingQuantity;
                // On Reserve adds order and disposal holds, e.g. 3 for orders plus 2 for disposal
                // counts 5.
                totalReserved += b.ReservedOrdersQty + b.ReservedDisposalQty;

                // Batches with no remaining stock count in none of the expiry cards, whatever
                // their dates.
                bool hasStock = b.RemainingQuantity > 0;
                if (b.IsActive && hasStock) activeCount++;
                if (hasStock && b.ExpiryDate is { } exp)
                {
                    var expDay = exp.Date;
                    // Compared by date only: a batch expiring today is still expiring, not
                    // expired.
                    if (expDay < today) expiredCount++;
                    else if (expDay <= today.AddDays(30)) expiringSoonCount++;
                }
            }

            TotalRemainingText = ProductDetailViewModel.Qty(totalRemaining);
            ActiveCountText = activeCount.ToString("N0", CultureInfo.InvariantCulture);
            ExpiringSoonText = expiringSoonCount.ToString("N0", CultureInfo.InvariantCulture);
            ExpiredCountText = expiredCount.ToString("N0", CultureInfo.InvariantCulture);
            OnReserveText = ProductDetailViewModel.Qty(totalReserved);
        }
        catch (SeldarixApiException ex)
        {
            Error = ex.Message;
        }
        catch (Exception)
        {
            Error = "Couldn't reach the server to load batches.";
        }
        finally
        {
            IsLoading = false;
            // These are computed from Rows, so they are raised by hand whether the load worked or
            // not.
            OnPropertyChanged(nameof(HasRows));
            OnPropertyChanged(nameof(IsEmpty));
            OnPropertyChanged(nameof(CountText));
        }
    }

    public class BatchRow
    {
        public BatchRow(ProductBatchRow b)
        {
            Source = b;
            BatchNo = string.IsNullOrWhiteSpace(b.BatchNo) ? "—" : b.BatchNo!;
            LotNumber = string.IsNullOrWhiteSpace(b.LotNumber) ? "—" : b.LotNumber!;
            Branch = string.IsNullOrWhiteSpace(b.Branch?.Name) ? "—" : b.Branch!.Name!;
            ExpiryText = DateFmt.Date(b.ExpiryDate);
            ReceivedText = DateFmt.Date(b.ReceivedDate);
            ReceivedQtyText = ProductDetailViewModel.Qty(b.ReceivedQuantity);
            RemainingText = ProductDetailViewModel.Qty(b.RemainingQuantity);
            CostText = b.CostPerUnit is { } cost ? ProductDetailViewModel.Money(cost) : "—";

            // HasReserved comes from the batch's own flag, not from the two quantities below.
            HasReserved = b.IsReserved;

            // Order reserve — per-batch detail for the expandable popup.
            HasOrderReserve = b.ReservedOrdersQty > 0;
            OrderReserveText = $"{ProductDetailViewModel.Qty(b.ReservedOrdersQty)} reserved";
            int orderCount = b.ReservedOrders.Count;
            OrderCountText = orderCount == 1 ? "1 order" : $"{orderCount} orders";
            Orders = new ObservableCollection<ReservedOrderRow>(
                b.ReservedOrders.Select(o => new ReservedOrderRow(o)));

            HasDisposalReserve = b.ReservedDisposalQty > 0;
            DisposalText = $"{ProductDetailViewModel.Qty(b.ReservedDisposalQty)} disposal";

            // A batch holding stock that's past its expiry is "expired" — flagged even when the
            // record is still marked active, so you can spot + remove it. No stock left wins.
            var today = DateTime.Today;
            // The order matters: depleted beats expired, and expired beats expiring, so each batch
            // gets exactly one status.
            if (b.RemainingQuantity <= 0)
            {
                StatusToken = "neutral"; StatusLabel = "Depleted";
            }
            else if (b.ExpiryDate is { } exp && exp.Date < today)
            {
                StatusToken = "red"; StatusLabel = "Expired";
            }
            else if (b.ExpiryDate is { } exp2 && exp2.Date <= today.AddDays(30))
            {
                StatusToken = "amber"; StatusLabel = "Expiring";
            }
            else
            {
                StatusToken = "active"; StatusLabel = "Active";
            }
        }

        /// <summary>The underlying row — used to prefill the edit-batch dialog.</summary>
        public ProductBatchRow Source { get; }

        public string BatchNo { get; }
        public string LotNumber { get; }
        public string Branch { get; }
        public string ExpiryText { get; }
        public string ReceivedText { get; }
        public string ReceivedQtyText { get; }
        public string RemainingText { get; }
        public string CostText { get; }
        public bool HasReserved { get; }
        public bool HasOrderReserve { get; }
        public string OrderReserveText { get; }
        public string OrderCountText { get; }
        public ObservableCollection<ReservedOrderRow> Orders { get; }
        public bool HasDisposalReserve { get; }
        public string DisposalText { get; }
        public string StatusToken { get; }
        public string StatusLabel { get; }
    }

    /// <summary>One order that holds part of a batch — one row in the expandable Orders popup.</summary>
    public class ReservedOrderRow
    {
        public ReservedOrderRow(ReservedOrder o)
        {
            OrderNo = string.IsNullOrWhiteSpace(o.OrderNo) ? "—" : o.OrderNo!;
            // Capitalises only the first letter and leaves the rest as sent.
            StatusLabel = string.IsNullOrWhiteSpace(o.Status)
                ? ""
                : char.ToUpperInvariant(o.Status![0]) + o.Status[1..];
            Customer = string.IsNullOrWhiteSpace(o.Customer) ? "" : o.Customer!;
            QtyText = ProductDetailViewModel.Qty(o.ReservedQty);
        }

        public string OrderNo { get; }
        public string StatusLabel { get; }
        public string Customer { get; }
        public string QtyText { get; }
    }
}

/// <summary>
/// Edits a batch's editable fields (lot number + expiry date) via a centered dialog, saved
/// through <c>POST /products/{id}/batches/{bid}</c>. Batch No, branch and quantities stay read-only.
/// </summary>
public class EditBatchDialogViewModel : ViewModelBase
{
    private readonly SeldarixApiClient _api;
    private readonly string _productId;
    private readonly ProductBatchRow _batch;

    private readonly string _initialLot;
    private readonly DateTime? _initialExpiry;

    private string _lotNumber;
    private DateTime? _expiryDate;
    private bool _isBusy;
    private string _errorMessage = "";

    /// <summary>The dialog dismisses itself by telling its host it was cancelled.</summary>
    public Action? Cancelled;

    /// <summary>The dialog dismisses itself by telling its host the save went through.</summary>
    public Action? Applied;

    public EditBatchDialogViewModel(SeldarixApiClient api, string productId, ProductBatchRow batch)
    {
        _api = api;
        _productId = productId;
        _batch = batch;

        _initialLot = batch.LotNumber ?? "";
        // Expiry is cut to its date so a time part can't make an unchanged date look edited.
        _initialExpiry = batch.ExpiryDate?.Date;
        _lotNumber = _initialLot;
        _expiryDate = _initialExpiry;

        BatchNo = string.IsNullOrWhiteSpace(batch.BatchNo) ? "—" : batch.BatchNo!;
        Branch = string.IsNullOrWhiteSpace(batch.Branch?.Name) ? "—" : batch.Branch!.Name!;
        ReceivedQtyText = ProductDetailViewModel.Qty(batch.ReceivedQuantity);
        RemainingText = ProductDetailViewModel.Qty(batch.RemainingQuantity);

        CancelCommand = new RelayCommand(_ => Cancelled?.Invoke());
        // Save is enabled only with unsaved changes and no save already running.
        SaveCommand = new RelayCommand(p => _ = SaveAsync(), _ => IsDirty && !IsBusy);
    }

    // ----- read-only identity fields -----

    public string BatchNo { get; }
    public string Branch { get; }
    public string ReceivedQtyText { get; }
    public string RemainingText { get; }

    // ----- editable fields -----

    public string LotNumber
    {
        get => _lotNumber;
        // A null from the binding is stored as an empty string, so the dirty check compares text
        // with text.
        set { if (SetProperty(ref _lotNumber, value ?? "")) RaiseSaveState(); }
    }

    public DateTime? ExpiryDate
    {
        get => _expiryDate;
        set { if (SetProperty(ref _expiryDate, value)) RaiseSaveState(); }
    }

    // ----- state -----

    /// <summary>Dirty when the lot number or expiry differs from what was loaded.</summary>
    public bool IsDirty
    {
        get
        {
            // A lot changed only in whitespace still counts as dirty, even though the save trims
            // it.
            if ((_lotNumber ?? "") != _initialLot) return true;
            var expiry = _expiryDate?.Date;
            if ((expiry is null) != (_initialExpiry is null)) return true;
            return expiry is not null && expiry != _initialExpiry;
        }
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set { if (SetProperty(ref _isBusy, value)) RaiseSaveState(); }
    }

    public string ErrorMessage
    {
        get => _errorMessage;
        private set { if (SetProperty(ref _errorMessage, value)) OnPropertyChanged(nameof(HasError)); }
    }
    public bool HasError => !string.IsNullOrEmpty(_errorMessage);

    // ----- commands -----

    public System.Windows.Input.ICommand CancelCommand { get; }
    public System.Windows.Input.ICommand SaveCommand { get; }

    private void RaiseSaveState()
    {
        OnPropertyChanged(nameof(IsDirty));
        // WPF re-queries CanExecute only on this signal, so without it Save stays in its old
        // state.
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
    }

    private async Task SaveAsync()
    {
        // Checked again because the command can run before the re-query disables it.
        if (!IsDirty || IsBusy) return;
        IsBusy = true;
        ErrorMessage = "";
        try
        {
            // An empty lot number clears it (null); an absent
            // expiry is "no expiry" (null) — both are accepted server-side.
            var request = new UpdateBatchDetailsRequest
            {
                LotNumber = string.IsNullOrWhiteSpace(_lotNumber) ? null : _lotNumber!.Trim(),
                ExpiryDate = _expiryDate?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            };
            await _api.UpdateProductBatchDetailsAsync(_productId, _batch.Id, request);
            // Applied is raised only on success; on failure the dialog stays open with the error.
            Applied?.Invoke();
        }
        catch (SeldarixApiException ex)
        {
            // All validation messages from all fields are joined into one line.
            ErrorMessage = ex.ValidationErrors is { Count: > 0 } vErrs
                ? string.Join(" ", vErrs.SelectMany(e => e.Value))
                : ex.Message;
        }
        catch (Exception)
        {
            ErrorMessage = "Couldn't reach the server to save the batch.";
        }
        finally
        {
            IsBusy = false;
        }
    }
}
