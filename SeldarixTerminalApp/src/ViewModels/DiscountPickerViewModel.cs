using System.Net.Http;
using System.Collections.ObjectModel;
using Seldarix.Terminal.Core.Api;
using Seldarix.Terminal.Core.Cart;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// Cashier-facing discount picker modal — three steps:
///
/// 1. <b>Select</b> a discount. Each type shows its computed preview; types that need approval
///    can't be selected while offline.
/// 2. <b>ID</b> step — when the type <c>RequiresId</c>, the cashier enters the ID number first.
/// 3. <b>Approval</b> step — when it <c>RequiresApproval</c>, the cashier enters a manager PIN,
///    which is validated through the API; applying then stamps the discount with the manager's id.
/// </summary>
public class DiscountPickerViewModel : ViewModelBase
{
    private readonly SeldarixApiClient _api;

    public DiscountPickerViewModel(
        SeldarixApiClient api,
        IReadOnlyList<PosDiscountType> types,
        decimal subtotal,
        IEnumerable<CartLine> lines,
        bool isOffline,
        string appliesTo = "transaction",
        string title = "Apply Discount",
        bool isVatInclusive = true,
        PosDiscountType? preselect = null)
    {
        _api = api;
        Title = title;

        // The lines are materialised once because the transaction-scope rows each enumerate them
        // again for the VAT-exemption preview.
        var cartLines = lines.ToList();
        // Any scope other than "line_item" takes the transaction path, where the subtotal is
        // treated as VAT-inclusive.
        var isLineItem = appliesTo == "line_item";
        foreach (var type in types.ForScope(appliesTo))
        {
            if (isLineItem)
                DiscountTypes.Add(new DiscountRow(type, subtotal, isVatInclusive, isOffline));
            else
                DiscountTypes.Add(new DiscountRow(type, subtotal, cartLines, isOffline));
        }

        // The can-execute check mirrors SelectType's own guard, so an approval type stays
        // unclickable while offline.
        SelectTypeCommand = new RelayCommand(
            p => { if (p is DiscountRow row) SelectType(row); },
            p => p is DiscountRow row && row.IsSelectable);

        IdNextCommand = new RelayCommand(_ => IdNext(), _ => !string.IsNullOrWhiteSpace(IdNumber));
        // PinLoading is part of the guard so a second Enter can't fire another validation while
        // one is awaiting the API.
        ApprovalApplyCommand = new AsyncRelayCommand(_ => ApprovalApplyAsync(),
            _ => !PinLoading && !string.IsNullOrWhiteSpace(ManagerPin));
        BackCommand = new RelayCommand(_ => Back());
        CancelCommand = new RelayCommand(_ => Cancelled?.Invoke());
        DismissCommand = new RelayCommand(_ => Dismiss());

        // Reapply: jump straight to the right step for the type already on the cart,
        // so the cashier doesn't start over.
        if (preselect is { } p && (p.RequiresId || p.RequiresApproval))
        {
            // If the preselected type is no longer offered for this scope, or is unselectable
            // offline, the picker just opens on the select step.
            var row = DiscountTypes.FirstOrDefault(r => r.Type.Id == p.Id);
            if (row != null) SelectType(row);
        }
    }

    /// <summary>Fires with the selected type, entered ID number, and approving manager id.</summary>
    public Action<PosDiscountType, string?, string?>? Applied;

    public Action? Cancelled;

    public ObservableCollection<DiscountRow> DiscountTypes { get; } = new();

    public string Title { get; }
    public bool HasTypes => DiscountTypes.Count > 0;

    public RelayCommand SelectTypeCommand { get; }
    public RelayCommand IdNextCommand { get; }
    public AsyncRelayCommand ApprovalApplyCommand { get; }
    public RelayCommand BackCommand { get; }
    public RelayCommand CancelCommand { get; }
    public RelayCommand DismissCommand { get; }

    // ---- Step flow ------------------------------------------------------
    private string _step = "select";
    public string Step
    {
        get => _step;
        private set
        {
            if (SetProperty(ref _step, value))
            {
                OnPropertyChanged(nameof(IsSelectStep));
                OnPropertyChanged(nameof(IsIdStep));
                OnPropertyChanged(nameof(IsApprovalStep));
                OnPropertyChanged(nameof(HeaderTitle));
            }
        }
    }

    public bool IsSelectStep => Step == "select";
    public bool IsIdStep => Step == "id";
    public bool IsApprovalStep => Step == "approval";
    /// <summary>
    /// Unknown step values fall back to the picker title.
    /// </summary>
    public string HeaderTitle => Step switch
    {
        "id" => IdLabel,
        "approval" => "Manager Approval",
        _ => Title
    };

    private string _idNumber = "";
    public string IdNumber
    {
        get => _idNumber;
        set => SetProperty(ref _idNumber, value);
    }

    /// <summary>
    /// An empty label on the type counts as unset, so the generic "ID Number" is shown.
    /// </summary>
    public string IdLabel => _selectedType?.IdLabel is { Length: > 0 } label ? label : "ID Number";

    public string IdButtonLabel =>
        _selectedType?.RequiresApproval == true ? "Next (Enter)" : "Enter — OK & close";

    private string _managerPin = "";
    public string ManagerPin
    {
        get => _managerPin;
        set => SetProperty(ref _managerPin, value);
    }

    // A plain field, not an AsyncRelayCommand's IsExecuting.
    private bool _pinLoading;
    public bool PinLoading
    {
        get => _pinLoading;
        private set => SetProperty(ref _pinLoading, value);
    }

    private string _errorText = "";
    public string ErrorText
    {
        get => _errorText;
        private set => SetProperty(ref _errorText, value);
    }

    private PosDiscountType? _selectedType;

    private void SelectType(DiscountRow row)
    {
        // This is checked again here, not only in the command, because the constructor's preselect
        // path calls SelectType directly.
        if (!row.IsSelectable) return;

        _selectedType = row.Type;
        // Entries are cleared on every selection so an ID or PIN typed for one type never carries
        // over to another.
        IdNumber = "";
        ManagerPin = "";
        ErrorText = "";
        // Both labels are computed from _selectedType, which has no notifier of its own.
        OnPropertyChanged(nameof(IdLabel));
        OnPropertyChanged(nameof(IdButtonLabel));

        if (row.Type.RequiresId)
        {
            Step = "id";
            return;
        }
        // Approval-only with no ID — straight to the PIN step.
        if (row.Type.RequiresApproval)
        {
            Step = "approval";
            return;
        }
        // No ID and no approval → applies immediately.
        Apply(row.Type, null, null);
    }

    private void IdNext()
    {
        // This runs on Enter as well as the button, so the empty-ID guard is repeated here.
        if (_selectedType == null || string.IsNullOrWhiteSpace(IdNumber)) return;
        if (_selectedType.RequiresApproval)
        {
            Step = "approval";
            return;
        }
        // The ID is trimmed only when it is handed out; IdNumber itself keeps what was typed.
        Apply(_selectedType, IdNumber.Trim(), null);
    }

    private async Task ApprovalApplyAsync()
    {
        if (_selectedType == null || string.IsNullOrWhiteSpace(ManagerPin)) return;
        // ErrorText is cleared before the call so a stale "Invalid" message doesn't stay up during
        // a retry that succeeds.
        PinLoading = true;
        ErrorText = "";
        try
        {
            var response = await _api.ValidateManagerPinAsync(ManagerPin.Trim());
            if (response.Valid)
            {
                // Approval-only types never pass through the ID step, so the empty IdNumber left
                // by SelectType becomes null.
                Apply(_selectedType,
                    string.IsNullOrWhiteSpace(IdNumber) ? null : IdNumber.Trim(), response.ManagerId);
                return;
            }
            ErrorText = "Invalid manager PIN.";
        }
        catch (SeldarixApiException ex)
        {
            // The API may reject a bad PIN with an error code instead of Valid = false, and both
            // cases show the same message.
            ErrorText = ex.ErrorCode == "INVALID_MANAGER_PIN" ? "Invalid manager PIN." : "Could not validate PIN.";
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            ErrorText = "Approval needs a connection.";
        }
        finally
        {
            // This runs on every path, including success, so the apply button can be used again if
            // the modal stays open.
            PinLoading = false;
        }
    }

    private void Back()
    {
        ErrorText = "";
        // The approval step only shows for types that require it; from the same type,
        // its ID step is the previous one.
        Step = IsApprovalStep && _selectedType?.RequiresId == true ? "id" : "select";
    }

    private void Dismiss()
    {
        // Escape closes the modal only on the first step. On later steps it goes back one step.
        if (IsSelectStep)
        {
            Cancelled?.Invoke();
            return;
        }
        Back();
    }

    private void Apply(PosDiscountType type, string? idNumber, string? approvedBy) =>
        Applied?.Invoke(type, idNumber, approvedBy);

    /// <summary>One row in the picker.</summary>
    public class DiscountRow
    {
        public DiscountRow(
            PosDiscountType type,
            decimal subtotal,
            IReadOnlyList<CartLine> lines,
            bool isOffline)
            : this(type, isOffline,
                type.RequiresVatExemption
                    // VAT-exemption base: summed per line, each with its own VAT regime.
                    ? lines.Sum(l => DiscountMath.ComputePreview(Info(type), l.LineTotal, l.IsVatInclusive))
                    : DiscountMath.ComputePreview(Info(type), subtotal, true)) { }

        /// <summary>Line-item picker: the preview is per product — the type applies to ONE line's gross,
        /// computed the same VAT-aware way it applies.</summary>
        public DiscountRow(
            PosDiscountType type,
            decimal lineGross,
            bool isVatInclusive,
            bool isOffline)
            : this(type, isOffline, DiscountMath.ComputePreview(Info(type), lineGross, isVatInclusive)) { }

        private DiscountRow(PosDiscountType type, bool isOffline, decimal amount)
        {
            Type = type;
            PreviewText = "- " + amount.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);
            // Offline only blocks approval types. ID-only types stay selectable because the ID is
            // entered locally.
            IsSelectable = !type.RequiresApproval || !isOffline;
        }

        private static DiscountTypeInfo Info(PosDiscountType type) => type.ToDiscountInfo();

        public PosDiscountType Type { get; }
        public string Name => Type.Name;
        public string Code => Type.Code;
        public string? Description => Type.Description;
        public string PreviewText { get; }
        public bool RequiresIdFlag => Type.RequiresId;
        public bool RequiresVatFlag => Type.RequiresVatExemption;
        public bool RequiresApprovalFlag => Type.RequiresApproval;
        public bool HasCode => !string.IsNullOrWhiteSpace(Code);
        public bool HasDescription => !string.IsNullOrWhiteSpace(Description);

        public bool IsSelectable { get; }
        public string OfflineNote => IsSelectable ? "" : "Needs approval — online only";
    }
}
