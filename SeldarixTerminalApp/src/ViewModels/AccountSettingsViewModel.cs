/*
 * Edits the signed-in user's name, login email and password through SeldarixApiClient, checking
 * each form locally before any request is sent. A successful name save writes the trimmed values
 * back into the shared ApiUser, so IsNameDirty turns false and Save Name is disabled again. Email
 * and password updates each require their own ProfileOtpStep to have sent a code and to hold a
 * well-formed one. The OTP steps share this view's single toast: ShowToast sets it, and a
 * DispatcherTimer clears it after four seconds. A successful email change hands its message to
 * SignOutRequired instead of a toast, while a successful password change clears the fields and its
 * OTP step.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Seldarix.Terminal.App.Controls;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// The signed-in merchant's own profile controller: name, login email and
/// password changes (each email/password change gated by its own OTP step),
/// with server messages surfaced through a toast.
/// </summary>
public sealed class AccountSettingsViewModel : ViewModelBase
{
    /// <summary>
    /// Every server call goes through this client, and both OTP steps receive the same instance.
    /// </summary>
    private readonly SeldarixApiClient _api;
    /// <summary>
    /// This is the baseline that IsNameDirty compares against, and SaveNameAsync changes its names
    /// in place, so anyone holding the same ApiUser sees the saved values.
    /// </summary>
    private readonly ApiUser _user;
    /// <summary>
    /// Created on the first toast and reused after that, so at most one timer exists per view
    /// model.
    /// </summary>
    private DispatcherTimer? _toastTimer;

    // Name block
    private string _firstName;
    private string _lastName;
    private bool _isSavingName;

    // Email block
    private bool _isUpdatingEmail;

    // Password block
    private bool _isUpdatingPassword;

    // Toast
    private string _toastMessage = "";
    private ToastSeverity _toastSeverity = ToastSeverity.Info;

    public AccountSettingsViewModel(SeldarixApiClient api, ApiUser user)
    {
        _api = api;
        _user = user;
        // Seeding the editable fields from the stored user makes IsNameDirty start out false.
        _firstName = user.FirstName;
        _lastName = user.LastName;

        // The purpose string ("email" or "password") is what RequestProfileOtpAsync receives, and
        // passing ShowToast makes send results appear in this view's toast.
        EmailOtp = new ProfileOtpStep(api, "email", ShowToast);
        PasswordOtp = new ProfileOtpStep(api, "password", ShowToast);

        // Save Name is enabled only when a trimmed-or-not field differs from the stored user and
        // no save is running.
        SaveNameCommand = new AsyncRelayCommand(
            _ => SaveNameAsync(),
            _ => IsNameDirty && !IsSavingName);

        // Update Email stays disabled until EmailOtp.IsSent is true, which SendAsync sets only
        // after the server accepts the send request.
        UpdateEmailCommand = new AsyncRelayCommand(
            _ => UpdateEmailAsync(),
            _ => EmailOtp.IsSent && !IsUpdatingEmail);

        // Works like the email command, but is tied to PasswordOtp; Reset sets IsSent back to
        // false after a successful update.
        UpdatePasswordCommand = new AsyncRelayCommand(
            _ => UpdatePasswordAsync(),
            _ => PasswordOtp.IsSent && !IsUpdatingPassword);
    }

    /// <summary>
    /// Injected — notifies the host after a successful name change.
    /// </summary>
    public Action? NameUpdated { get; set; }

    /// <summary>
    /// Injected — called with the server message after a successful email
    /// change, which forces a re-login.
    /// </summary>
    public Action<string>? SignOutRequired { get; set; }

    /// <summary>
    /// Raised after a successful password update so the host can clear the
    /// password boxes.
    /// </summary>
    public event Action? PasswordFormReset;

    // ───────────────────────── Name ─────────────────────────

    public string FirstName
    {
        get => _firstName;
        set
        {
            // SetProperty returns true only when the value actually changes, and only then is the
            // field's error cleared and IsNameDirty re-announced, because it is computed from both
            // fields.
            if (SetProperty(ref _firstName, value))
            {
                FirstNameError = "";
                OnPropertyChanged(nameof(IsNameDirty));
            }
        }
    }

    public string LastName
    {
        get => _lastName;
        set
        {
            if (SetProperty(ref _lastName, value))
            {
                LastNameError = "";
                OnPropertyChanged(nameof(IsNameDirty));
            }
        }
    }

    /// <summary>True when either field diverges from the stored ApiUser — gates Save Name.</summary>
    public bool IsNameDirty => FirstName != _user.FirstName || LastName != _user.LastName;

    /// <summary>Per-field required/length error; reset on edit.</summary>
    public string FirstNameError
    {
        get => _firstNameError;
        private set
        {
            if (SetProperty(ref _firstNameError, value))
            {
                OnPropertyChanged(nameof(HasFirstNameError));
            }
        }
    }
    /// <summary>
    /// Error texts start empty, so no field shows an error until validation runs.
    /// </summary>
    private string _firstNameError = "";

    /// <summary>True while this field shows a validation error.</summary>
    public bool HasFirstNameError => FirstNameError.Length > 0;

    /// <summary>Per-field required/length error; reset on edit.</summary>
    public string LastNameError
    {
        get => _lastNameError;
        private set
        {
            if (SetProperty(ref _lastNameError, value))
            {
                OnPropertyChanged(nameof(HasLastNameError));
            }
        }
    }
    private string _lastNameError = "";

    /// <summary>True while this field shows a validation error.</summary>
    public bool HasLastNameError => LastNameError.Length > 0;

    public bool IsSavingName
    {
        get => _isSavingName;
        private set
        {
            if (SetProperty(ref _isSavingName, value))
            {
                // The button caption is derived from IsSavingName, so it has to be re-announced
                // here.
                OnPropertyChanged(nameof(SaveNameText));
            }
        }
    }

    public string SaveNameText => IsSavingName ? "Saving…" : "Save Name";

    public ICommand SaveNameCommand { get; }

    private async Task SaveNameAsync()
    {
        // Values are trimmed before validation and before sending. For example "  Ann " is sent as
        // "Ann" (length 3, valid), a whitespace-only name gives "First name is required", and a
        // 101-character name gives "Max 100 characters".
        var first = FirstName.Trim();
        var last = LastName.Trim();
        // Both errors are assigned before the early return, so both fields show their problems in
        // a single pass.
        FirstNameError = first.Length == 0 ? "First name is required" : first.Length > 100 ? "Max 100 characters" : "";
        LastNameError = last.Length == 0 ? "Last name is required" : last.Length > 100 ? "Max 100 characters" : "";
        if (HasFirstNameError || HasLastNameError)
        {
            return;
        }

        // The command's CanExecute checks this flag, which prevents a second concurrent save.
        IsSavingName = true;
        try
        {
            var message = await _api.UpdateProfileNameAsync(first, last);
            // The stored user is updated first so that the IsNameDirty notification below compares
            // against the saved names.
            _user.FirstName = first;
            _user.LastName = last;
            // The backing fields get the trimmed text directly, and the notifications are then
            // raised by hand so the boxes show the trimmed value.
            _firstName = first;
            _lastName = last;
            OnPropertyChanged(nameof(FirstName));
            OnPropertyChanged(nameof(LastName));
            // This now evaluates to false, because the fields equal the stored user.
            OnPropertyChanged(nameof(IsNameDirty));
            // If the server returns a blank message, Blank substitutes the default text.
            ShowToast(Blank(message, "Name updated."), ToastSeverity.Success);
            // The host is notified only on success, after the toast is shown.
            NameUpdated?.Invoke();
        }
        catch (SeldarixApiException ex)
        {
            // SeldarixApiException carries a message meant for the merchant; any other failure gets
            // a generic network message.
            ShowToast(ex.Message, ToastSeverity.Error);
        }
        catch (Exception)
        {
            ShowToast("Couldn't reach the server to save your name.", ToastSeverity.Error);
        }
        finally
        {
            // Runs on success and failure alike, so the button is always re-enabled.
            IsSavingName = false;
        }
    }

    // ───────────────────────── Email ─────────────────────────

    /// <summary>The current login email (display-only).</summary>
    public string CurrentEmail => _user.Email;

    public ProfileOtpStep EmailOtp { get; }

    public string NewEmail
    {
        get => _newEmail;
        set
        {
            if (SetProperty(ref _newEmail, value))
            {
                NewEmailError = "";
            }
        }
    }
    private string _newEmail = "";

    /// <summary>New-email error shown under the field on Update; reset on edit.</summary>
    public string NewEmailError
    {
        get => _newEmailError;
        private set
        {
            if (SetProperty(ref _newEmailError, value))
            {
                OnPropertyChanged(nameof(HasNewEmailError));
            }
        }
    }
    private string _newEmailError = "";

    /// <summary>True while this field shows a validation error.</summary>
    public bool HasNewEmailError => NewEmailError.Length > 0;

    public bool IsUpdatingEmail
    {
        get => _isUpdatingEmail;
        private set
        {
            if (SetProperty(ref _isUpdatingEmail, value))
            {
                OnPropertyChanged(nameof(UpdateEmailText));
            }
        }
    }

    public string UpdateEmailText => IsUpdatingEmail ? "Updating…" : "Confirm & Update Email";

    public ICommand UpdateEmailCommand { get; }

    private async Task UpdateEmailAsync()
    {
        var email = NewEmail.Trim();
        NewEmailError = email.Length == 0 || email.Length > 255 || !IsValidEmail(email)
            ? "Enter a valid email address" : "";
        // ValidateCode runs before the combined check, so a code error appears alongside an email
        // error rather than being short-circuited.
        var codeOk = EmailOtp.ValidateCode();
        if (HasNewEmailError || !codeOk)
        {
            return;
        }

        IsUpdatingEmail = true;
        try
        {
            // ValidateCode trims only a local copy, so the code is trimmed again here; Code itself
            // may still hold surrounding spaces.
            var message = await _api.UpdateProfileEmailAsync(email, EmailOtp.Code.Trim());
            // No success toast is shown; the message, or the default if the server's message is
            // blank, goes to SignOutRequired.
            SignOutRequired?.Invoke(Blank(message, "Email address updated. Please log in again with your new email."));
        }
        catch (SeldarixApiException ex)
        {
            ShowToast(ex.Message, ToastSeverity.Error);
        }
        catch (Exception)
        {
            ShowToast("Couldn't reach the server to update your email.", ToastSeverity.Error);
        }
        finally
        {
            // Reset in finally so the command re-enables whether the request failed or the host
            // handled the sign-out.
            IsUpdatingEmail = false;
        }
    }

    // ───────────────────────── Password ─────────────────────────

    public ProfileOtpStep PasswordOtp { get; }

    public string CurrentPassword
    {
        get => _currentPassword;
        set
        {
            if (SetProperty(ref _currentPassword, value))
            {
                CurrentPasswordError = "";
            }
        }
    }
    private string _currentPassword = "";

    public string NewPassword
    {
        get => _newPassword;
        set
        {
            if (SetProperty(ref _newPassword, value))
            {
                NewPasswordError = "";
            }
        }
    }
    private string _newPassword = "";

    public string ConfirmPassword
    {
        get => _confirmPassword;
        set
        {
            if (SetProperty(ref _confirmPassword, value))
            {
                ConfirmPasswordError = "";
            }
        }
    }
    private string _confirmPassword = "";

    /// <summary>Current-password field error; reset on edit.</summary>
    public string CurrentPasswordError
    {
        get => _currentPasswordError;
        private set
        {
            if (SetProperty(ref _currentPasswordError, value))
            {
                OnPropertyChanged(nameof(HasCurrentPasswordError));
            }
        }
    }
    private string _currentPasswordError = "";

    /// <summary>True while this field shows a validation error.</summary>
    public bool HasCurrentPasswordError => CurrentPasswordError.Length > 0;

    /// <summary>New-password field error; reset on edit.</summary>
    public string NewPasswordError
    {
        get => _newPasswordError;
        private set
        {
            if (SetProperty(ref _newPasswordError, value))
            {
                OnPropertyChanged(nameof(HasNewPasswordError));
            }
        }
    }
    private string _newPasswordError = "";

    /// <summary>True while this field shows a validation error.</summary>
    public bool HasNewPasswordError => NewPasswordError.Length > 0;

    /// <summary>Confirm-password field error; reset on edit.</summary>
    public string ConfirmPasswordError
    {
        get => _confirmPasswordError;
        private set
        {
            if (SetProperty(ref _confirmPasswordError, value))
            {
                OnPropertyChanged(nameof(HasConfirmPasswordError));
            }
        }
    }
    private string _confirmPasswordError = "";

    /// <summary>True while this field shows a validation error.</summary>
    public bool HasConfirmPasswordError => ConfirmPasswordError.Length > 0;

    public bool IsUpdatingPassword
    {
        get => _isUpdatingPassword;
        private set
        {
            if (SetProperty(ref _isUpdatingPassword, value))
            {
                OnPropertyChanged(nameof(UpdatePasswordText));
            }
        }
    }

    public string UpdatePasswordText => IsUpdatingPassword ? "Updating…" : "Confirm & Update Password";

    public ICommand UpdatePasswordCommand { get; }

    private async Task UpdatePasswordAsync()
    {
        // Passwords are checked untrimmed. The current password must be non-empty, the new one at
        // least 8 characters ("abc12345" passes, "abc1234" fails), and the confirmation must match
        // the new one exactly.
        CurrentPasswordError = CurrentPassword.Length == 0 ? "Current password is required" : "";
        NewPasswordError = NewPassword.Length < 8 ? "Password must be at least 8 characters" : "";
        ConfirmPasswordError = ConfirmPassword != NewPassword ? "Passwords do not match" : "";
        // The code is validated before the combined check, so every failing field shows its error
        // at once.
        var codeOk = PasswordOtp.ValidateCode();
        if (HasCurrentPasswordError || HasNewPasswordError || HasConfirmPasswordError || !codeOk)
        {
            return;
        }

        IsUpdatingPassword = true;
        try
        {
            // All three password values are sent along with the trimmed code.
            var message = await _api.UpdateProfilePasswordAsync(
                CurrentPassword, NewPassword, ConfirmPassword, PasswordOtp.Code.Trim());
            // Going through the setters also clears each field's error and raises change
            // notifications.
            CurrentPassword = "";
            NewPassword = "";
            ConfirmPassword = "";
            // Returns the OTP step to its unsent state, which disables Update Password until a new
            // code is sent.
            PasswordOtp.Reset();
            PasswordFormReset?.Invoke();
            // The toast is shown after the form is cleared, with the default text used if the
            // server message is blank.
            ShowToast(Blank(message, "Password updated."), ToastSeverity.Success);
        }
        catch (SeldarixApiException ex)
        {
            ShowToast(ex.Message, ToastSeverity.Error);
        }
        catch (Exception)
        {
            ShowToast("Couldn't reach the server to update your password.", ToastSeverity.Error);
        }
        finally
        {
            // Runs on success and failure alike, so the button is re-enabled either way.
            IsUpdatingPassword = false;
        }
    }

    // ───────────────────────── Toast ─────────────────────────

    /// <summary>In-view toast text ("" when none).</summary>
    public string ToastMessage
    {
        get => _toastMessage;
        // Setting this to "" hides the toast, which is what OnToastTick does.
        set => SetProperty(ref _toastMessage, value);
    }

    /// <summary>Semantic toast severity.</summary>
    public ToastSeverity ToastSeverity
    {
        get => _toastSeverity;
        private set => SetProperty(ref _toastSeverity, value);
    }

    /// <summary>Shows the toast, then auto-hides after 4 s (re-arms on every call so a newer toast gets the full 4 s).</summary>
    private void ShowToast(string message, ToastSeverity severity)
    {
        // Severity is assigned before the message, so it already matches when the message change
        // reaches the view.
        ToastSeverity = severity;
        ToastMessage = message;
        _toastTimer ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        // Removing the handler before adding it keeps exactly one subscription no matter how often
        // ShowToast runs; removing a handler that isn't subscribed does nothing.
        _toastTimer.Tick -= OnToastTick;
        _toastTimer.Tick += OnToastTick;
        // Stop followed by Start restarts the interval. A toast shown 3 s after an earlier one
        // therefore stays for a full 4 s, rather than 1 s.
        _toastTimer.Stop();
        _toastTimer.Start();
    }

    private void OnToastTick(object? sender, EventArgs e)
    {
        // Stopping the timer means each toast is cleared by one tick, and the timer stays idle
        // until the next ShowToast.
        _toastTimer?.Stop();
        ToastMessage = "";
    }

    // ───────────────────────── Helpers ─────────────────────────

    private static bool IsValidEmail(string email)
        => System.Net.Mail.MailAddress.TryCreate(email, out var created)
           && created.Address == email
           && email.Contains('.', StringComparison.Ordinal);

    /// <summary>
    /// A null, empty or whitespace-only server message is replaced by the fallback text.
    /// </summary>
    private static string Blank(string message, string fallback)
        => string.IsNullOrWhiteSpace(message) ? fallback : message;
}
