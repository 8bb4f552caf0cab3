/*
 * Backs the create and edit modal for a payment method. It copies an existing method into editable
 * fields or starts from defaults, checks the name, and on save builds one upsert request and sends
 * either an update or a create. Success raises Applied and failure fills ErrorMessage; closing the
 * modal and reloading the list are left to whoever set the Applied and Cancelled callbacks.
 * IsSaving blocks a second save while one is running.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>Create / edit form modal. An empty <see cref="PaymentMethodFormViewModel.Id"/> means create.</summary>
public class PaymentMethodFormViewModel : ViewModelBase
{
    private readonly SeldarixApiClient _api;
    public Action? Applied;
    public Action? Cancelled;

    public PaymentMethodFormViewModel(SeldarixApiClient api, PaymentMethod? method)
    {
        _api = api;
        Id = method?.Id;
        // A null or empty id means create mode, which picks the title, button text and busy text.
        IsEdit = !string.IsNullOrEmpty(Id);
        if (method is not null)
        {
            _name = method.Name ?? "";
            // A type not found in PaymentMethodTypes.All falls back to "cash", so the type picker
            // has a matching option.
            _type = PaymentMethodTypes.All.Any(o => o.Value == method.Type) ? method.Type : "cash";
            // Sort order is edited as text, and a null value starts as "0".
            _sortOrder = (method.SortOrder ?? 0).ToString(CultureInfo.InvariantCulture);
            _isActive = method.IsActive;
        }
        // CanSave drives whether the button is enabled, and SaveAsync checks it again.
        SaveCommand = new RelayCommand(_ => _ = SaveAsync(), _ => CanSave);
        CancelCommand = new RelayCommand(_ => Cancelled?.Invoke());
    }

    public string? Id { get; }
    public bool IsEdit { get; }

    public string Title => IsEdit ? "Edit Payment Method" : "New Payment Method";
    public string PrimaryActionText => IsEdit ? "Save Changes" : "Create";

    public System.Collections.Generic.IReadOnlyList<PaymentMethodTypes.Option> TypeOptions => PaymentMethodTypes.All;

    public RelayCommand SaveCommand { get; }
    public RelayCommand CancelCommand { get; }

    // ---------------- Form fields ----------------

    private string _name = "";
    public string Name
    {
        get => _name;
        // Changing the name re-checks its error and whether saving is allowed.
        set { if (SetProperty(ref _name, value)) { OnPropertyChanged(nameof(NameError)); OnPropertyChanged(nameof(HasNameError)); OnPropertyChanged(nameof(CanSave)); } }
    }

    private string _type = "cash";
    public string Type { get => _type; set => SetProperty(ref _type, value); }

    private string _sortOrder = "0";
    public string SortOrder { get => _sortOrder; set => SetProperty(ref _sortOrder, value); }

    private bool _isActive = true;
    public bool IsActive { get => _isActive; set => SetProperty(ref _isActive, value); }

    // ---------------- Validation / state ----------------

    public string? NameError => string.IsNullOrWhiteSpace(Name) ? "Name is required." : null;
    public bool HasNameError => NameError is not null;

    /// <summary>
    /// Only the name is checked here; a bad sort order is corrected at save time.
    /// </summary>
    public bool CanSave => !IsSaving && NameError is null;

    private bool _isSaving;
    public bool IsSaving
    {
        get => _isSaving;
        private set { if (SetProperty(ref _isSaving, value)) OnPropertyChanged(nameof(CanSave)); }
    }
    public string BusyCaption => IsEdit ? "Saving…" : "Creating…";

    private string _errorMessage = "";
    public string ErrorMessage
    {
        get => _errorMessage;
        set { if (SetProperty(ref _errorMessage, value)) OnPropertyChanged(nameof(HasError)); }
    }
    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    // ---------------- Actions ----------------

    private async Task SaveAsync()
    {
        if (!CanSave) return;
        IsSaving = true;
        ErrorMessage = "";
        try
        {
            // A non-numeric sort order parses as 0, and negatives are raised to 0: "12" gives 12,
            // "-3" gives 0 and "abc" gives 0.
            int.TryParse(SortOrder, NumberStyles.Integer, CultureInfo.InvariantCulture, out var sort);
            var req = new UpsertPaymentMethodRequest
            {
                Name = Name.Trim(),
                Type = Type,
                SortOrder = Math.Max(0, sort),
                IsActive = IsActive,
            };
            // Id is non-empty in edit mode, so the null-forgiving operator holds.
            if (IsEdit) await _api.UpdatePaymentMethodAsync(Id!, req);
            else await _api.CreatePaymentMethodAsync(req);
            // This is raised only after the API call returns without throwing.
            Applied?.Invoke();
        }
        catch (SeldarixApiException ex)
        {
            var errors = ex.ValidationErrors;
            // Validation errors from all fields are joined into one line; without them, the
            // exception message is shown.
            ErrorMessage = errors is { Count: > 0 }
                ? string.Join(" ", errors.SelectMany(e => e.Value))
                : ex.Message;
        }
        catch (Exception)
        {
            ErrorMessage = "Couldn't reach the server to save this payment method.";
        }
        finally
        {
            // Clearing IsSaving also makes CanSave true again, so the user can retry.
            IsSaving = false;
        }
    }
}
