/*
 * Backs a dialog that requests disposal of one inventory batch: it prefills the quantity with the
 * batch's full remaining amount and picks a reason from the batch's expiry urgency. Each input
 * setter calls RaiseSubmit, so CanSubmit and the submit button follow every edit, and WriteOffText
 * previews the value being written off. SubmitAsync posts the request through the API client and
 * reports success through the Committed callback, or failure through ErrorMessage. The cancel
 * command raises Cancelled. Quantities are parsed and formatted with the invariant culture.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// Form for requesting the disposal of an inventory batch: quantity, reason
/// and notes, with a write-off preview based on the batch's unit cost.
/// </summary>
public sealed class DisposeBatchViewModel : ViewModelBase
{
    private readonly SeldarixApiClient _api;
    private readonly ExpiryBatchRow _batch;

    public Action? Committed;
    public Action? Cancelled;

    public ICommand CancelCommand { get; }
    public RelayCommand SubmitCommand { get; }
    public ICommand SetAllQtyCommand { get; }

    public string ProductName => _batch.ProductName;
    public string BatchNo => _batch.BatchNo;
    public string LotText => _batch.LotText;
    public string ExpiryText => _batch.ExpiryText;
    public string WarehouseName => _batch.WarehouseName;
    /// <summary>
    /// Shows up to four decimals without trailing zeros, e.g. 12.5 gives "12.5" and 3.00001 gives
    /// "3".
    /// </summary>
    public string RemainingText
        => _batch.RemainingQuantity.ToString("0.####", Ci);
    public string AllButtonText => "All (" + RemainingText + ")";

    public bool IsExpired => _batch.UrgencyLevel == "expired";
    /// <summary>
    /// Only the "other" reason makes notes mandatory.
    /// </summary>
    public bool NotesRequired => _selectedReason == "other";
    public string NotesLabel => NotesRequired ? "NOTES *" : "NOTES";

    public ObservableCollection<DisposalReasonOption> Reasons { get; }

    private string _selectedReason;
    public string SelectedReason
    {
        get => _selectedReason;
        set
        {
            // Null is stored as an empty string.
            if (!SetProperty(ref _selectedReason, value ?? "")) return;
            OnPropertyChanged(nameof(NotesRequired));
            OnPropertyChanged(nameof(NotesLabel));
            RaiseSubmit();
        }
    }

    private string _quantityText;
    public string QuantityText
    {
        get => _quantityText;
        set
        {
            if (!SetProperty(ref _quantityText, value ?? "")) return;
            OnPropertyChanged(nameof(WriteOffText));
            RaiseSubmit();
        }
    }

    // null when the field doesn't parse as a number
    private decimal? Quantity
        => decimal.TryParse(_quantityText?.Trim(), NumberStyles.Number, Ci, out var d)
            ? d
            : null;

    public string WriteOffText
    {
        get
        {
            // An unparsable quantity and a missing unit cost both count as zero, e.g. "4" at 12.5
            // per unit gives "₱50.00" and "abc" gives "₱0.00".
            var q = Quantity ?? 0m;
            var cost = _batch.CostPerUnit ?? 0m;
            return "₱" + (q * cost).ToString("N2", Ci);
        }
    }

    private string _notes = "";
    public string Notes
    {
        get => _notes;
        // Null is stored as an empty string, so the Trim in CanSubmit can't meet a null.
        set { if (SetProperty(ref _notes, value ?? "")) RaiseSubmit(); }
    }

    private bool _isSaving;
    public bool IsSaving
    {
        get => _isSaving;
        private set { if (SetProperty(ref _isSaving, value)) RaiseSubmit(); }
    }

    private string _errorMessage = "";
    public string ErrorMessage
    {
        get => _errorMessage;
        private set { if (SetProperty(ref _errorMessage, value)) OnPropertyChanged(nameof(HasError)); }
    }
    public bool HasError => !string.IsNullOrEmpty(_errorMessage);

    public bool CanSubmit
    {
        get
        {
            if (IsSaving) return false;
            var q = Quantity;
            // With 10 remaining, "10" passes while "0", "-1" and "10.5" fail.
            if (q is null || q <= 0m || q > _batch.RemainingQuantity) return false;
            // Whitespace-only notes don't satisfy the "other" reason.
            if (NotesRequired && _notes.Trim().Length == 0) return false;
            return true;
        }
    }

    private void RaiseSubmit()
    {
        OnPropertyChanged(nameof(CanSubmit));
        // Makes SubmitCommand re-ask CanSubmit, so the button's enabled state follows the change.
        CommandManager.InvalidateRequerySuggested();
    }

    public DisposeBatchViewModel(SeldarixApiClient api, ExpiryBatchRow batch)
    {
        _api = api;
        _batch = batch;

        CancelCommand = new RelayCommand(_ => Cancelled?.Invoke());
        SubmitCommand = new RelayCommand(async _ => await SubmitAsync(), _ => CanSubmit);
        SetAllQtyCommand = new RelayCommand(
            _ => QuantityText = _batch.RemainingQuantity.ToString("0.####", Ci));

        Reasons = new ObservableCollection<DisposalReasonOption>
        {
            new("expired", "Expired", "Past expiry date"),
            new("near_expiry", "Near Expiry", "Approaching expiry, unlikely to be dispensed"),
            new("damaged", "Damaged", "Physical damage or deterioration"),
            new("contaminated", "Contaminated", "Contamination or integrity concern"),
            new("recalled", "Product Recall", "Manufacturer or regulatory recall"),
            new("other", "Other", "Specify in notes"),
        };

        // Assigned to the fields directly, so no change notifications or RaiseSubmit calls fire
        // during construction.
        _selectedReason = DefaultReason();
        _quantityText = _batch.RemainingQuantity.ToString("0.####", Ci);
    }

    // expired batches start on "expired", batches close to expiry on
    // "near_expiry", anything else on "damaged"
    private string DefaultReason()
    {
        if (_batch.UrgencyLevel == "expired") return "expired";
        if (_batch.UrgencyLevel is "warning" or "critical") return "near_expiry";
        // Applies only when urgency is neither expired nor warning/critical, e.g. 0 or 30 days
        // gives "near_expiry", while 31 or -1 falls through to "damaged".
        if (_batch.DaysUntilExpiry is var d and >= 0 and <= 30) return "near_expiry";
        return "damaged";
    }

    private async Task SubmitAsync()
    {
        // Repeats the command's check; since IsSaving turns true before the await, a second
        // invocation during the request returns here.
        if (!CanSubmit) return;
        IsSaving = true;
        ErrorMessage = "";

        try
        {
            var request = new DisposeBatchRequest
            {
                DisposedQuantity = Quantity!.Value,
                Reason = _selectedReason,
                WarehouseId = _batch.WarehouseId,
                Notes = string.IsNullOrWhiteSpace(_notes) ? null : _notes.Trim(),
            };
            // Resumes on the captured context, so the callback and property updates run on the
            // calling UI thread.
            await _api.DisposeBatchAsync(_batch.Id, request).ConfigureAwait(true);
            Committed?.Invoke();
        }
        catch (SeldarixApiException ex)
        {
            // validation messages joined, else the exception's own message
            var first = ex.ValidationErrors is { Count: > 0 } errs
                ? string.Join(" ", errs.SelectMany(e => e.Value))
                : ex.Message;
            // All messages of all fields are joined in order, e.g. one field with "Too large" and
            // another with "Invalid" give "Too large Invalid".
            ErrorMessage = first;
        }
        catch
        {
            ErrorMessage = "Couldn't reach the server to submit this disposal request.";
        }
        finally
        {
            // Reset after success too, which enables submitting again if the host keeps the dialog
            // open.
            IsSaving = false;
        }
    }

    static readonly CultureInfo Ci = CultureInfo.InvariantCulture;
}

/// <summary>
/// One disposal reason choice; Value is the backend's reason code.
/// </summary>
public sealed class DisposalReasonOption
{
    public DisposalReasonOption(string value, string label, string description)
    {
        Value = value;
        Label = label;
        Description = description;
    }

    public string Value { get; }               // "near_expiry"
    public string Label { get; }               // "Near Expiry"
    public string Description { get; }         // "Approaching expiry..."
    /// <summary>
    /// Combines both texts, e.g. "Other — Specify in notes".
    /// </summary>
    public string DisplayText => Label + " — " + Description;
}
