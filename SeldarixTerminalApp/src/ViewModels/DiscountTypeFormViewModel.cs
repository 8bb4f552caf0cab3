using System.Globalization;
using System.Text.RegularExpressions;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// Create/edit form for a discount type, backing the Discounts settings page.
///
/// Two axes drive form behaviour: <see cref="DiscountTypeRecord.IsSystem"/> and
/// <see cref="DiscountTypeRecord.IsPhilhealth"/> (a dedicated layout whose value — the
/// maximum covered amount — is exempt from the percentage range check).
/// </summary>
public partial class DiscountTypeFormViewModel : ViewModelBase
{
    private readonly SeldarixApiClient _api;

    // Set once the cashier edits the code by hand, so further name changes stop
    // overwriting it.
    private bool _isCodeManual;

    public DiscountTypeFormViewModel(SeldarixApiClient api, DiscountTypeRecord? record)
    {
        _api = api;

        // A record with an empty id still counts as "add", not edit.
        Id = record?.Id;
        IsEdit = !string.IsNullOrEmpty(Id);
        IsSystem = record?.IsSystem ?? false;
        // The PhilHealth layout is also used when only the type is "philhealth_sessions", even if
        // the flag is false.
        IsPhilhealth = record is not null && (record.IsPhilhealth || record.Type == "philhealth_sessions");

        var selected = record?.ModulesVisibility ?? new List<string>();
        // The options always follow ModuleOptionDefs order. Stored values not in that list are
        // dropped and are not sent back on save.
        Modules = ModuleOptionDefs
            .Select(d => new DiscountModuleOption(d.Value, d.Label) { IsSelected = selected.Contains(d.Value) })
            .ToList();

        if (record is not null)
        {
            // Backing fields are set directly so the Name setter doesn't overwrite the stored code
            // with a slug of the name.
            _name = record.Name;
            _code = record.Code ?? "";
            _type = record.Type;
            // "0.##" shows at most two decimals, so 20.5 becomes "20.5" and 20 becomes "20". The
            // invariant culture matches TryParseValue.
            _value = record.Value.ToString("0.##", CultureInfo.InvariantCulture);
            _requiresId = record.RequiresId;
            _idLabel = record.IdLabel ?? "";
            _idPlaceholder = record.IdPlaceholder ?? "";
            // An empty stored scope defaults to transaction, which matches the field's initial
            // value.
            _appliesTo = string.IsNullOrEmpty(record.AppliesTo) ? "transaction" : record.AppliesTo;
            _requiresApproval = record.RequiresApproval;
            _requiresVatExemption = record.RequiresVatExemption;
            _description = record.Description ?? "";
            _isActive = record.IsActive;
        }

        // The task is discarded on purpose. SaveAsync catches its own exceptions and guards
        // against re-entry through CanSave and IsSaving.
        SaveCommand = new RelayCommand(_ => _ = SaveAsync(), _ => CanSave);
        CancelCommand = new RelayCommand(_ => Cancelled?.Invoke());
    }

    /// <summary>Fired once the type is created or updated successfully.</summary>
    public Action? Applied;

    /// <summary>Fired when the form is dismissed without saving.</summary>
    public Action? Cancelled;

    // --- Identity ------------------------------------------------------------

    public string? Id { get; }

    /// <summary>True when editing an existing type; false on the "add" path.</summary>
    public bool IsEdit { get; }

    /// <summary>True for system discount types.</summary>
    public bool IsSystem { get; }

    /// <summary>True for the locked PhilHealth row (dedicated layout).</summary>
    public bool IsPhilhealth { get; }

    public bool IsNotPhilhealth => !IsPhilhealth;

    /// <summary>True only on the create path.</summary>
    public bool CanEditCodeAndType => !IsEdit;

    public string Title => IsEdit ? "Edit Discount Type" : "Add Discount Type";

    public string PrimaryActionText => IsEdit ? "Save Changes" : "Create Discount";

    /// <summary>The amber note at the top of the form, which differs per layout.</summary>
    public string SystemNotice => !IsPhilhealth
        ? "System discounts can be renamed and tuned, but their code and discount type stay fixed."
        : "PhilHealth is a system discount. You can rename it, change the maximum covered amount, and enable or disable it.";

    public string CodeHelp =>
        IsEdit ? "Codes are used internally and cannot be changed." : "Auto-generated from the name. You can adjust it before saving.";

    // --- Commands ------------------------------------------------------------

    public RelayCommand SaveCommand { get; }
    public RelayCommand CancelCommand { get; }

    // --- Modules -------------------------------------------------------------

    public IReadOnlyList<DiscountModuleOption> Modules { get; }

    /// <remarks>
    /// (wire value, display label) pairs, in the order they are rendered from
    /// <see cref="Modules"/>.
    /// </remarks>
    public static readonly IReadOnlyList<(string Value, string Label)> ModuleOptionDefs =
    [
        ("abc", "ABC Clinic"),
        ("pos", "POS"),
        ("pharmacy", "Pharmacy"),
    ];

    // --- Identity fields -----------------------------------------------------

    private string _name = "";
    public string Name
    {
        get => _name;
        set
        {
            // When the value is unchanged, nothing happens, so code sync and CanSave only react to
            // real edits.
            if (!SetProperty(ref _name, value)) return;
            // Keep the code in sync with the name until the cashier takes it over.
            if (!IsEdit && !_isCodeManual) SetCode(Slugify(value));
            OnPropertyChanged(nameof(CanSave));
        }
    }

    private string _code = "";
    public string Code
    {
        get => _code;
        set
        {
            // Any assignment, even one from the binding that keeps the same text, locks the code
            // against further name changes.
            _isCodeManual = true;
            // Typed codes are slugified too, so "Senior Citizen" becomes "senior_citizen" and
            // input made only of symbols becomes "".
            SetCode(Slugify(value));
        }
    }

    private void SetCode(string value)
    {
        // This bypasses SetProperty so a change can always be raised, even when the slug matches
        // the old code.
        _code = value;
        OnPropertyChanged(nameof(Code));
        OnPropertyChanged(nameof(CanSave));
    }

    // --- Discount type (mutually-exclusive radio) ----------------------------

    private string _type = "percentage";

    public bool IsPercentage
    {
        get => _type == "percentage";
        // Only the radio being checked acts. The unchecked partner's false write is ignored so the
        // two can't conflict.
        set { if (value) SetType("percentage"); }
    }

    public bool IsFixedAmount
    {
        get => _type == "fixed_amount";
        set { if (value) SetType("fixed_amount"); }
    }

    private void SetType(string type)
    {
        if (_type == type) return;
        _type = type;
        OnPropertyChanged(nameof(IsPercentage));
        OnPropertyChanged(nameof(IsFixedAmount));
        OnPropertyChanged(nameof(ValueLabel));
        OnPropertyChanged(nameof(ValuePlaceholder));
        // The 100% ceiling depends on the type, so switching to fixed amount can clear an existing
        // error.
        OnPropertyChanged(nameof(ValueError));
        OnPropertyChanged(nameof(HasValueError));
        OnPropertyChanged(nameof(CanSave));
    }

    public string ValueLabel => IsPhilhealth
        ? "Maximum Covered Amount (PHP) *"
        : IsPercentage ? "Discount Percentage *" : "Discount Amount (PHP) *";

    public string ValuePlaceholder => IsPhilhealth ? "5850" : (IsPercentage ? "20" : "500");

    private string _value = "";
    public string Value
    {
        get => _value;
        set
        {
            if (!SetProperty(ref _value, value)) return;
            OnPropertyChanged(nameof(ValueError));
            OnPropertyChanged(nameof(HasValueError));
            OnPropertyChanged(nameof(CanSave));
        }
    }

    // --- Applies-to (transaction vs line item) -------------------------------

    private string _appliesTo = "transaction";

    public bool AppliesToTransaction
    {
        get => _appliesTo == "transaction";
        set { if (value) SetAppliesTo("transaction"); }
    }

    public bool AppliesToLineItem
    {
        get => _appliesTo == "line_item";
        set { if (value) SetAppliesTo("line_item"); }
    }

    private void SetAppliesTo(string appliesTo)
    {
        if (_appliesTo == appliesTo) return;
        _appliesTo = appliesTo;
        OnPropertyChanged(nameof(AppliesToTransaction));
        OnPropertyChanged(nameof(AppliesToLineItem));
    }

    // --- Requirement checkboxes ----------------------------------------------

    private bool _requiresApproval;
    public bool RequiresApproval { get => _requiresApproval; set => SetProperty(ref _requiresApproval, value); }

    private bool _requiresVatExemption;
    public bool RequiresVatExemption { get => _requiresVatExemption; set => SetProperty(ref _requiresVatExemption, value); }

    private bool _requiresId;
    public bool RequiresId { get => _requiresId; set => SetProperty(ref _requiresId, value); }

    private string _idLabel = "";
    public string IdLabel { get => _idLabel; set => SetProperty(ref _idLabel, value); }

    private string _idPlaceholder = "";
    public string IdPlaceholder { get => _idPlaceholder; set => SetProperty(ref _idPlaceholder, value); }

    // --- Description / status ------------------------------------------------

    private string _description = "";
    public string Description { get => _description; set => SetProperty(ref _description, value); }

    private bool _isActive = true;
    /// <summary>Whether the discount appears at POS checkout.</summary>
    public bool IsActive { get => _isActive; set => SetProperty(ref _isActive, value); }

    /// <summary>
    /// Inline error for the value field — null while it is empty (Create stays
    /// disabled rather than shouting at a form that has barely been touched).
    /// </summary>
    public string? ValueError
    {
        get
        {
            if (string.IsNullOrWhiteSpace(Value)) return null;
            if (!TryParseValue(out var parsed)) return "Enter a number.";
            if (parsed < 0) return "Value can't be negative.";
            // PhilHealth values are money amounts, so 5850 must pass. Fixed amounts have no upper
            // limit either.
            if (!IsPhilhealth && IsPercentage && parsed > 100) return "Percentage can't exceed 100.";
            return null;
        }
    }

    public bool HasValueError => ValueError != null;

    /// <summary>
    /// NumberStyles.Number allows thousands separators, so "1,000.50" parses to 1000.50, and a
    /// comma is never read as a decimal point.
    /// </summary>
    private bool TryParseValue(out decimal value) =>
        decimal.TryParse(Value.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out value);

    /// <summary>
    /// An empty value is rejected here because ValueError returns null for it.
    /// </summary>
    public bool CanSave =>
        !IsSaving &&
        !string.IsNullOrWhiteSpace(Name) &&
        !string.IsNullOrWhiteSpace(Code) &&
        !string.IsNullOrWhiteSpace(Value) &&
        ValueError == null;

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

    // --- Save ----------------------------------------------------------------

    private async Task SaveAsync()
    {
        if (!CanSave) return;

        IsSaving = true;
        ErrorMessage = "";

        try
        {
            var payload = BuildPayload();
            // Edit sends the common payload type, which is the only shape the PhilHealth branch
            // builds. Create casts to the full request, and a create-path form can't be
            // PhilHealth, because that needs an existing record.
            if (IsEdit) await _api.UpdateDiscountTypeAsync(Id!, payload);
            else await _api.CreateDiscountTypeAsync((UpsertDiscountTypeRequest)payload);

            Applied?.Invoke();
        }
        catch (SeldarixApiException ex)
        {
            // Server validation messages from every field are joined into one line.
            ErrorMessage = ex.ValidationErrors is { Count: > 0 } errors
                ? string.Join(" ", errors.SelectMany(e => e.Value))
                : ex.Message;
        }
        catch (Exception)
        {
            ErrorMessage = "Couldn't reach the server to save this discount type.";
        }
        finally
        {
            IsSaving = false;
        }
    }

    private UpsertDiscountTypeCommonRequest BuildPayload()
    {
        // The result is ignored because CanSave already required Value to parse.
        TryParseValue(out var parsed);
        var description = string.IsNullOrWhiteSpace(Description) ? null : Description.Trim();

        if (IsPhilhealth)
        {
            // Locked row: only the editable fields are sent.
            return new UpsertDiscountTypeCommonRequest
            {
                Name = Name.Trim(),
                Value = parsed,
                Description = description,
                IsActive = IsActive,
            };
        }

        // An unchecked module list is sent as null, not as an empty list.
        List<string>? modules = [.. Modules.Where(m => m.IsSelected).Select(m => m.Value)];

        return new UpsertDiscountTypeRequest
        {
            Name = Name.Trim(),
            Value = parsed,
            Description = description,
            IsActive = IsActive,
            Code = Code.Trim(),
            Type = _type,
            RequiresId = RequiresId,
            // Hints are only meaningful when an ID is required — clear them otherwise.
            IdLabel = RequiresId && !string.IsNullOrWhiteSpace(IdLabel) ? IdLabel.Trim() : null,
            IdPlaceholder = RequiresId && !string.IsNullOrWhiteSpace(IdPlaceholder) ? IdPlaceholder.Trim() : null,
            // Every module unchecked is sent as null.
            ModulesVisibility = modules.Count > 0 ? modules : null,
            AppliesTo = _appliesTo,
            RequiresApproval = RequiresApproval,
            RequiresVatExemption = RequiresVatExemption,
        };
    }

    /// <summary>
    /// Normalise free text into a code-shaped slug: lowercase, runs of
    /// non-alphanumerics collapsed to underscores, no leading/trailing underscores.
    /// </summary>
    private static string Slugify(string value) =>
        NonSlugChars().Replace(value.ToLowerInvariant(), "_").Trim('_');

    [GeneratedRegex("[^a-z0-9]+")]
    private static partial Regex NonSlugChars();
}

/// <summary>One selectable row in the module-visibility checkbox row.</summary>
public class DiscountModuleOption : ViewModelBase
{
    public DiscountModuleOption(string value, string label)
    {
        Value = value;
        Label = label;
    }

    public string Value { get; }
    public string Label { get; }

    private bool _isSelected;
    public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }
}
