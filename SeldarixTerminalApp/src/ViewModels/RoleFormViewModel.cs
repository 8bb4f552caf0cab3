/*
 * Backs a create-role dialog. Setting Name raises change notifications for the validation values
 * derived from it. SaveAsync sends the trimmed name with an empty permission list, then either
 * passes the server's role to Applied or shows an error. IsSaving disables both commands while a
 * request is running.
 */
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// Modal form for creating an admin role (name only). Raises <see cref="Applied"/> with the created role.
/// </summary>
public sealed class RoleFormViewModel : ViewModelBase
{
    private readonly SeldarixApiClient _api;

    /// <summary>
    /// Set by the owner: Applied gets the role returned by the API, and Cancelled is raised by
    /// CancelCommand.
    /// </summary>
    public Action<AdminRole>? Applied;
    public Action? Cancelled;

    private string _name = "";
    private bool _isSaving;
    /// <summary>
    /// Starts empty rather than null; HasError uses IsNullOrEmpty, so both mean no error.
    /// </summary>
    private string? _errorMessage = "";

    public RoleFormViewModel(SeldarixApiClient api)
    {
        _api = api;
        SaveCommand = new RelayCommand(async _ => await SaveAsync(), _ => CanSave);
        CancelCommand = new RelayCommand(_ => Cancelled?.Invoke(), _ => !IsSaving);
    }

    public string Title => "New Role";

    public RelayCommand SaveCommand { get; }
    public RelayCommand CancelCommand { get; }

    public string Name
    {
        get => _name;
        set
        {
            // Null is stored as "". When the value is unchanged, SetProperty returns false and the
            // dependent notifications are skipped.
            if (!SetProperty(ref _name, value ?? "")) return;
            OnPropertyChanged(nameof(NameError));
            OnPropertyChanged(nameof(HasNameError));
            OnPropertyChanged(nameof(CanSave));
        }
    }

    public string? NameError => string.IsNullOrWhiteSpace(Name) ? "Name is required" : null;
    public bool HasNameError => NameError is not null;
    public bool CanSave => !IsSaving && NameError is null;

    public bool IsSaving
    {
        get => _isSaving;
        private set { if (SetProperty(ref _isSaving, value)) OnPropertyChanged(nameof(CanSave)); }
    }

    public string? ErrorMessage
    {
        get => _errorMessage;
        private set { if (SetProperty(ref _errorMessage, value)) OnPropertyChanged(nameof(HasError)); }
    }

    public bool HasError => !string.IsNullOrEmpty(_errorMessage);

    private async Task SaveAsync()
    {
        // Checked again here so a save that is already running, or a blank name, never sends a
        // request.
        if (!CanSave) return;
        IsSaving = true;
        // Clears the previous failure before trying again.
        ErrorMessage = "";

        try
        {
            var request = new CreateRoleRequest
            {
                Name = Name.Trim(),
                PermissionIds = new List<string>()
            };

            var created = await _api.CreateRoleAsync(request);
            Applied?.Invoke(created);
        }
        catch (SeldarixApiException ex)
        {
            // Every message for every field is joined with spaces; without validation errors the
            // exception's own message is shown.
            ErrorMessage = ex.ValidationErrors is { Count: > 0 } errors
                ? string.Join(" ", errors.SelectMany(kv => kv.Value))
                : ex.Message;
        }
        catch (Exception)
        {
            // Any other failure gets a generic message instead of the exception text.
            ErrorMessage = "Couldn't reach the server to create this role.";
        }
        finally
        {
            // Runs on success and on failure, so the form becomes usable again either way.
            IsSaving = false;
        }
    }
}
