/*
 * Backs the Users popups that invite a user, edit one, and set or clear a user's POS PIN.
 * UserFormBase owns the shared save pipeline: SaveCommand runs SaveAsync, which checks CanSave,
 * sets IsSaving, awaits the subclass's SubmitAsync, then invokes Applied or turns the failure into
 * ErrorMessage. UserAssignmentFormBase adds a role id and a branch checklist, and listens to each
 * UserBranchOption so that AllBranches, the branch-required hint and CanSave stay current.
 * Subclasses supply IsValid and the API call, and call RaiseCanSave whenever an input that IsValid
 * reads changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>One assignable role — the id plus the display name.</summary>
public sealed record UserRoleOption(string Id, string Name)
{
    /// <summary>
    /// ToString returns Name, so a control that renders items through ToString shows the role name
    /// instead of the record's generated text.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>One checkbox in the multi-branch picker.</summary>
public sealed class UserBranchOption : ViewModelBase
{
    private bool _isSelected;

    public UserBranchOption(string id, string name)
    {
        Id = id;
        Name = name;
    }

    public string Id { get; }
    public string Name { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    public override string ToString() => Name;
}

/// <summary>Shared state + save pipeline for the Users popups (invite / edit / POS PIN).</summary>
public abstract class UserFormBase : ViewModelBase
{
    /// <summary>Closes the popup after a successful save.</summary>
    public Action? Applied;

    /// <summary>Closes the popup after a cancel.</summary>
    public Action? Cancelled;

    private bool _isSaving;
    private string _errorMessage = "";

    protected UserFormBase()
    {
        // The command discards SaveAsync's task. SaveAsync catches its own exceptions and resets
        // IsSaving in finally, and the command's can-execute predicate mirrors CanSave.
        SaveCommand = new RelayCommand(_ => _ = SaveAsync(), _ => CanSave);
        // Cancel is disabled while a request is in flight, so Cancelled cannot fire mid-save.
        CancelCommand = new RelayCommand(_ => Cancelled?.Invoke(), _ => !IsSaving);
    }

    public abstract string Title { get; }
    public abstract string PrimaryActionText { get; }
    public abstract string BusyCaption { get; }

    public ICommand SaveCommand { get; }
    public ICommand CancelCommand { get; }

    /// <summary>
    /// CanSave combines the busy flag with the subclass's validity. Anything that changes either
    /// one must raise CanSave, which the IsSaving setter and RaiseCanSave do.
    /// </summary>
    public bool CanSave => !IsSaving && IsValid;

    public bool IsSaving
    {
        get => _isSaving;
        protected set { if (SetProperty(ref _isSaving, value)) OnPropertyChanged(nameof(CanSave)); }
    }

    public string ErrorMessage
    {
        get => _errorMessage;
        // HasError is derived from ErrorMessage, so it is raised only when the message actually
        // changes.
        set { if (SetProperty(ref _errorMessage, value)) OnPropertyChanged(nameof(HasError)); }
    }

    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    protected abstract bool IsValid { get; }
    protected void RaiseCanSave() => OnPropertyChanged(nameof(CanSave));

    protected abstract Task SubmitAsync();

    private async Task SaveAsync()
    {
        // The guard repeats the CanSave check, so a call made while saving or while the form is
        // invalid does nothing.
        if (!CanSave) return;
        IsSaving = true;
        // Clearing the error first makes the previous failure's message disappear as soon as a
        // retry starts.
        ErrorMessage = "";
        try
        {
            await SubmitAsync();
            // Applied runs only after SubmitAsync completes without throwing.
            Applied?.Invoke();
        }
        catch (SeldarixApiException e)
        {
            // Field validation messages are flattened into one space-separated line in the
            // dictionary's order. For example, email ["Taken."] and name ["Required."] give
            // "Taken. Required.". Without field errors, the exception's own message is shown.
            ErrorMessage = e.ValidationErrors is { Count: > 0 } errors
                ? string.Join(" ", errors.SelectMany(kv => kv.Value))
                : e.Message;
        }
        catch (Exception)
        {
            // Any other exception shows a fixed connection message instead of the exception text.
            ErrorMessage = "Couldn't reach the server. Check the connection and try again.";
        }
        finally
        {
            // Resetting in finally re-raises CanSave on every path, which re-enables Save and
            // Cancel.
            IsSaving = false;
        }
    }
}

/// <summary>Shared state for the invite / edit forms — both assign one role and an all-or-some branch scope.</summary>
public abstract class UserAssignmentFormBase : UserFormBase
{
    private string _roleId = "";

    protected UserAssignmentFormBase(
        IEnumerable<UserRoleOption> roles,
        IEnumerable<UserBranchOption> branches,
        IEnumerable<string> selectedBranchIds)
    {
        // Roles are copied once. Branches are put into a new ObservableCollection holding the
        // given options.
        Roles = roles.ToList();
        Branches = new ObservableCollection<UserBranchOption>(branches);
        // Initial selection matches by id, and ids that match no branch are ignored. Only branches
        // present at construction get the change handler.
        var selected = selectedBranchIds.ToHashSet();
        foreach (var b in Branches)
        {
            b.IsSelected = selected.Contains(b.Id);
            b.PropertyChanged += OnBranchChanged;
        }
    }

    public System.Collections.Generic.IReadOnlyList<UserRoleOption> Roles { get; }
    public ObservableCollection<UserBranchOption> Branches { get; }

    public bool HasNoBranches => Branches.Count == 0;

    public string RoleId
    {
        get => _roleId;
        // A null role becomes "", so IsValid's length checks never see null.
        set { if (SetProperty(ref _roleId, value ?? "")) RaiseCanSave(); }
    }

    public bool AllBranches
    {
        // With zero branches this reads false, so "all" never appears checked for an empty list.
        get => Branches.Count > 0 && Branches.All(b => b.IsSelected);
        set
        {
            foreach (var b in Branches) b.IsSelected = value;
            // Each branch change already raises AllBranches through OnBranchChanged. The explicit
            // raise covers an empty list, where setting true must still let the checkbox read back
            // false.
            OnPropertyChanged(nameof(AllBranches));
        }
    }

    public bool HasBranchSelected => Branches.Any(b => b.IsSelected);
    public bool ShowBranchRequired => !HasBranchSelected;

    /// <summary>
    /// Ids come back in Branches order. Both invite and edit send them as the user's branch scope.
    /// </summary>
    protected System.Collections.Generic.List<string> SelectedBranchIds()
        => Branches.Where(b => b.IsSelected).Select(b => b.Id).ToList();

    private void OnBranchChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only selection changes affect the derived properties, so other notifications are
        // ignored.
        if (e.PropertyName != nameof(UserBranchOption.IsSelected)) return;
        OnPropertyChanged(nameof(AllBranches));
        OnPropertyChanged(nameof(HasBranchSelected));
        OnPropertyChanged(nameof(ShowBranchRequired));
        RaiseCanSave();
    }
}

/// <summary>Invite popup — name, email, one role, all-or-some branch access.</summary>
public sealed class InviteUserFormViewModel : UserAssignmentFormBase
{
    private readonly SeldarixApiClient _api;
    private string _name = "";
    private string _email = "";

    public InviteUserFormViewModel(SeldarixApiClient api, IEnumerable<UserRoleOption> roles, IEnumerable<UserBranchOption> branches)
        : base(roles, branches, Array.Empty<string>())
    {
        _api = api;
    }

    public override string Title => "Invite User";
    public override string PrimaryActionText => "Send Invitation";
    public override string BusyCaption => "Sending…";

    public string Name
    {
        get => _name;
        set { if (SetProperty(ref _name, value ?? "")) RaiseCanSave(); }
    }

    public string Email
    {
        get => _email;
        set { if (SetProperty(ref _email, value ?? "")) RaiseCanSave(); }
    }

    /// <summary>
    /// The email check only requires an "@" and no spaces, so "a@b" passes and "a b@c" fails. A
    /// role and at least one branch are also required.
    /// </summary>
    protected override bool IsValid =>
        !string.IsNullOrWhiteSpace(Name)
        && Email.Contains('@') && !Email.Contains(' ')
        && RoleId.Length > 0
        && HasBranchSelected;

    /// <summary>
    /// Name and email are trimmed before sending. The role id and branch ids are sent as held.
    /// </summary>
    protected override Task SubmitAsync() => _api.InviteUserAsync(new InviteUserRequest
    {
        Name = Name.Trim(),
        Email = Email.Trim(),
        RoleId = RoleId,
        BranchIds = SelectedBranchIds(),
    });
}

/// <summary>Edit popup — same layout as invite, prefilled; email stays read-only.</summary>
public sealed class EditUserFormViewModel : UserAssignmentFormBase
{
    private readonly SeldarixApiClient _api;
    private readonly string _userId;
    private string _name;
    private bool _isActive;

    /// <summary>
    /// The base constructor pre-selects the user's current branch ids.
    /// </summary>
    public EditUserFormViewModel(SeldarixApiClient api, TenantUser user, IEnumerable<UserRoleOption> roles, IEnumerable<UserBranchOption> branches)
        : base(roles, branches, user.Branches.Select(b => b.Id))
    {
        _api = api;
        _userId = user.Id;
        EmailText = user.Email;
        _name = user.FullName;
        // RoleId is set through its setter after the base constructor runs. A user with no role
        // gets "", which SubmitAsync sends as null.
        RoleId = user.Role?.Id ?? "";
        _isActive = user.IsActive;
    }

    public override string Title => "Edit User";
    public override string PrimaryActionText => "Save Changes";
    public override string BusyCaption => "Saving…";

    public string EmailText { get; }

    public string Name
    {
        get => _name;
        set { if (SetProperty(ref _name, value ?? "")) RaiseCanSave(); }
    }

    public bool IsActive
    {
        get => _isActive;
        set => SetProperty(ref _isActive, value);
    }

    /// <summary>
    /// Only the name is required, so an edit can be saved with no role and no branch selected.
    /// IsActive is not read here, so its setter does not raise CanSave.
    /// </summary>
    protected override bool IsValid => !string.IsNullOrWhiteSpace(Name);

    protected override Task SubmitAsync() => _api.UpdateUserAsync(_userId, new UpdateUserRequest
    {
        Name = Name.Trim(),
        RoleId = RoleId.Length > 0 ? RoleId : null,
        BranchIds = SelectedBranchIds(),
        IsActive = IsActive,
    });
}

/// <summary>POS PIN popup — enter and confirm a new 4-6 digit PIN, or clear the saved one.</summary>
public sealed class PosPinFormViewModel : UserFormBase
{
    private readonly SeldarixApiClient _api;
    private readonly string _userId;
    private bool _isClearing;
    private string _pin = "";
    private string _confirmPin = "";

    public PosPinFormViewModel(SeldarixApiClient api, TenantUser user)
    {
        _api = api;
        _userId = user.Id;
        UserName = user.FullName;
        HasPosPin = user.HasPosPin;
        // Clear is enabled only when the user already has a PIN and no request is running.
        ClearPinCommand = new RelayCommand(_ => _ = ClearAsync(), _ => HasPosPin && !IsSaving);
    }

    public override string Title => "POS PIN";
    public override string PrimaryActionText => HasPosPin ? "Update PIN" : "Set PIN";
    /// <summary>
    /// BusyCaption reads _isClearing, which ClearAsync sets before IsSaving turns true.
    /// </summary>
    public override string BusyCaption => _isClearing ? "Clearing…" : "Saving…";

    public string UserName { get; }
    public bool HasPosPin { get; }
    public ICommand ClearPinCommand { get; }

    /// <summary>Digits only, capped at 6 — anything typed in is stripped on the fly.</summary>
    public string Pin
    {
        get => _pin;
        set
        {
            // The setter bypasses SetProperty and always raises Pin, so the stripped value is
            // pushed back to the box. Typing "12a3" leaves "123", and "1234567" becomes "123456".
            _pin = DigitsOnly(value);
            OnPropertyChanged(nameof(Pin));
            // ConfirmError depends on both fields, so both setters raise it.
            OnPropertyChanged(nameof(ConfirmError));
            OnPropertyChanged(nameof(HasConfirmError));
            RaiseCanSave();
        }
    }

    public string ConfirmPin
    {
        get => _confirmPin;
        set
        {
            _confirmPin = DigitsOnly(value);
            OnPropertyChanged(nameof(ConfirmPin));
            OnPropertyChanged(nameof(ConfirmError));
            OnPropertyChanged(nameof(HasConfirmError));
            RaiseCanSave();
        }
    }

    /// <summary>Shown once the confirm box has content that doesn't match.</summary>
    public string? ConfirmError => _confirmPin.Length > 0 && _confirmPin != _pin ? "PINs don't match." : null;
    public bool HasConfirmError => ConfirmError != null;

    /// <summary>
    /// "1234" confirmed as "1234" is valid, while "123" or a mismatched confirmation is not. The
    /// upper bound can't be exceeded because DigitsOnly caps input at six digits.
    /// </summary>
    protected override bool IsValid => _pin.Length is >= 4 and <= 6 && _pin == _confirmPin;

    /// <summary>
    /// Only Pin is sent. ConfirmPin only gates CanSave.
    /// </summary>
    protected override Task SubmitAsync() => _api.SetPosPinAsync(_userId, _pin);

    private async Task ClearAsync()
    {
        // ClearAsync bypasses SaveAsync and its CanSave guard, so it is gated only by
        // ClearPinCommand's predicate. _isClearing is set first so BusyCaption already reads
        // "Clearing…" when IsSaving's change is raised.
        _isClearing = true;
        IsSaving = true;
        ErrorMessage = "";
        try
        {
            await _api.ClearPosPinAsync(_userId);
            Applied?.Invoke();
        }
        catch (SeldarixApiException e)
        {
            // Only the exception message is shown here; validation errors are not flattened as in
            // SaveAsync.
            ErrorMessage = e.Message;
        }
        catch (Exception)
        {
            ErrorMessage = "Couldn't reach the server. Check the connection and try again.";
        }
        finally
        {
            IsSaving = false;
            // The flag is cleared after IsSaving, so BusyCaption returns to "Saving…" only once
            // the form is idle.
            _isClearing = false;
        }
    }

    /// <summary>
    /// IsAsciiDigit keeps only '0' to '9', so digits from other scripts are dropped. Null input
    /// yields an empty string.
    /// </summary>
    private static string DigitsOnly(string? value)
        => new(value?.Where(char.IsAsciiDigit).Take(6).ToArray() ?? []);
}
