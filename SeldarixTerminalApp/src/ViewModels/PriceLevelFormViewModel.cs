/*
 * Backs the create/edit dialog for a price level. It keeps the fields as text and flags, validates
 * the name and markup text each time they are read, and sends one upsert request on save. The Name
 * and MarkupPercent setters re-raise their error properties and CanSave, so the form updates as
 * the user types. SaveAsync checks CanSave again, parses the markup again, calls update when an Id
 * exists or create otherwise, then invokes Applied or sets ErrorMessage.
 */
using System.Globalization;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>Create/edit price level modal. <see cref="Id"/> is null for create.</summary>
public class PriceLevelFormViewModel : ViewModelBase
{
    private readonly SeldarixApiClient _api;
    public string? Id { get; }
    public bool IsEdit { get; }
    public string Title => IsEdit ? "Edit Price Level" : "Add Price Level";
    public string PrimaryActionText => IsEdit ? "Save Changes" : "Add Price Level";
    public Action? Applied;
    public Action? Cancelled;

    public RelayCommand SaveCommand { get; }
    public RelayCommand CancelCommand { get; }

    public PriceLevelFormViewModel(SeldarixApiClient api, PriceLevel? level)
    {
        _api = api;
        Id = level?.Id;
        // An empty Id counts as create, the same as a null one.
        IsEdit = !string.IsNullOrEmpty(Id);

        if (level is not null)
        {
            // Fields are written directly, so no change notifications fire during construction.
            _name = level.Name ?? "";
            _code = level.Code ?? "";
            _description = level.Description ?? "";
            // Uses at most two decimals with the invariant culture, so 25.50 shows as "25.5" and
            // 30 as "30". A null markup becomes empty, which means unset.
            _markupPercent = level.MarkupPercent?.ToString("0.##", CultureInfo.InvariantCulture) ?? "";
            _isDefault = level.IsDefault;
            _isActive = level.IsActive;
        }

        SaveCommand = new RelayCommand(_ => _ = SaveAsync(), _ => CanSave);
        CancelCommand = new RelayCommand(_ => Cancelled?.Invoke());
    }

    private string _name = "";
    public string Name
    {
        get => _name;
        set
        {
            // An unchanged value returns early, so nothing is re-raised.
            if (!SetProperty(ref _name, value)) return;
            OnPropertyChanged(nameof(NameError));
            OnPropertyChanged(nameof(HasNameError));
            OnPropertyChanged(nameof(CanSave));
        }
    }

    private string _code = "";
    public string Code { get => _code; set => SetProperty(ref _code, value); }

    private string _description = "";
    public string Description { get => _description; set => SetProperty(ref _description, value); }

    private string _markupPercent = "";
    /// <summary>Percentage uplift over cost (e.g. 25 for +25%). Empty means unset.</summary>
    public string MarkupPercent
    {
        get => _markupPercent;
        set
        {
            if (!SetProperty(ref _markupPercent, value)) return;
            OnPropertyChanged(nameof(MarkupError));
            OnPropertyChanged(nameof(HasMarkupError));
            OnPropertyChanged(nameof(CanSave));
        }
    }

    private bool _isDefault;
    public bool IsDefault { get => _isDefault; set => SetProperty(ref _isDefault, value); }

    private bool _isActive = true;
    public bool IsActive { get => _isActive; set => SetProperty(ref _isActive, value); }

    public string? NameError => string.IsNullOrWhiteSpace(Name) ? "Level name is required." : null;
    public bool HasNameError => NameError is not null;

    /// <summary>Parses the markup text with the invariant culture. Returns false on non-numeric
    /// input so the form can flag it rather than silently ignore it.</summary>
    private bool TryParseMarkup(out decimal value) =>
        decimal.TryParse(MarkupPercent.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out value);

    /// <summary>
    /// Blank text is allowed. "abc" gives "Enter a number." Because NumberStyles.Number accepts
    /// thousands separators, "1,500" parses to 1500 and gets the range message. "12.5" passes.
    /// </summary>
    public string? MarkupError
    {
        get
        {
            if (string.IsNullOrWhiteSpace(MarkupPercent)) return null;
            if (!TryParseMarkup(out var value)) return "Enter a number.";
            // Both bounds are inclusive, so 0 and 1000 are valid.
            return value is < 0 or > 1000 ? "Markup must be between 0 and 1000." : null;
        }
    }
    public bool HasMarkupError => MarkupError is not null;

    /// <summary>
    /// Recomputed on every read from the current fields; nothing is cached.
    /// </summary>
    public bool CanSave => !IsSaving && NameError is null && MarkupError is null;

    private bool _isSaving;
    /// <summary>
    /// Re-raising CanSave disables Save while a request is in flight.
    /// </summary>
    public bool IsSaving { get => _isSaving; private set { if (SetProperty(ref _isSaving, value)) OnPropertyChanged(nameof(CanSave)); } }
    public string BusyCaption => IsEdit ? "Saving…" : "Creating…";

    private string _errorMessage = "";
    /// <summary>
    /// HasError is re-raised only when the message actually changes.
    /// </summary>
    public string ErrorMessage { get => _errorMessage; set { if (SetProperty(ref _errorMessage, value)) OnPropertyChanged(nameof(HasError)); } }
    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    private async Task SaveAsync()
    {
        // Repeats the command's guard so invalid input is never sent.
        if (!CanSave) return;
        IsSaving = true;
        ErrorMessage = "";
        try
        {
            var request = new UpsertPriceLevelRequest
            {
                Name = Name.Trim(),
                Code = string.IsNullOrWhiteSpace(Code) ? null : Code.Trim(),
                Description = string.IsNullOrWhiteSpace(Description) ? null : Description.Trim(),
                MarkupPercent = TryParseMarkup(out var markup) ? markup : null,
                IsDefault = IsDefault,
                IsActive = IsActive,
            };
            // Id is not null here because IsEdit requires a non-empty Id.
            if (IsEdit) await _api.UpdatePriceLevelAsync(Id!, request);
            else await _api.CreatePriceLevelAsync(request);
            Applied?.Invoke();
        }
        catch (SeldarixApiException ex)
        {
            // When ValidationErrors is null the comparison is false, so the server's message is
            // used instead.
            ErrorMessage = ex.ValidationErrors?.Count > 0
                ? string.Join(" ", ex.ValidationErrors.SelectMany(kv => kv.Value))
                : ex.Message;
        }
        catch (Exception)
        {
            // Any non-API exception, such as a network failure, gets fixed text.
            ErrorMessage = "Couldn't reach the server to save this price level.";
        }
        finally { IsSaving = false; }
    }
}
