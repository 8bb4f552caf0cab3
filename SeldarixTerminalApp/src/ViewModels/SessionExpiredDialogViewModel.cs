/*
 * Signs the same account back in after the server ends its session, by password, PIN or Google,
 * with every path running through SignInAsync. The constructor decides once whether this is a PIN
 * session, which sets the input CanContinue checks and whether Google is offered. SignInAsync runs
 * the chosen sign-in delegate, applies the returned session through LoginViewModel.ApplySession,
 * clears the typed secrets and raises Reauthenticated. If the server reports that a session is
 * already active, it shows a force prompt and records whether Google was used, so ForceCommand
 * retries that same path with force set.
 */
using System.Net.Http;
using System.Windows.Input;
using Seldarix.Terminal.App.Services;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// The server has ended this terminal's session. Signing in again here —
/// password, PIN, or Google — restores the session in place for the same
/// account; Switch account hands off to signing in as someone else instead.
/// </summary>
public sealed class SessionExpiredDialogViewModel : ViewModelBase
{
    private readonly SeldarixApiClient _api;
    private readonly ISettingsService _settings;
    private readonly IGoogleSignInService _google;
    private readonly ApiUser _user;
    private bool _forceIsGoogle;

    public SessionExpiredDialogViewModel(
        SeldarixApiClient api, ISettingsService settings,
        IGoogleSignInService google, ApiUser user)
    {
        _api = api;
        _settings = settings;
        _google = google;
        _user = user;
        // The terminal counts as a PIN session if either the live API context or the stored
        // settings say so.
        IsPinSession = api.Context.IsPinSession || settings.Settings.SessionKind == "pin";
        ContinueCommand = new AsyncRelayCommand(_ => ContinueAsync(force: false), _ => CanContinue());
        GoogleCommand   = new AsyncRelayCommand(_ => GoogleAsync(force: false), _ => !IsBusy && !IsPinSession);
        // _forceIsGoogle is set only when a session-active error is caught, so this retries
        // whichever sign-in path raised the prompt.
        ForceCommand    = new AsyncRelayCommand(_ => _forceIsGoogle ? GoogleAsync(force: true) : ContinueAsync(force: true), _ => !IsBusy);
        SwitchAccountCommand = new RelayCommand(_ => SwitchAccountRequested?.Invoke(), _ => !IsBusy);
        CancelCommand   = new RelayCommand(_ => { });
    }

    public string UserId => _user.Id;
    public string UserName => string.IsNullOrWhiteSpace(_user.FullName) ? _user.Email : _user.FullName;
    public string Email => _user.Email;
    /// <summary>
    /// The signed-in account's name and e-mail as one line.
    /// </summary>
    public string SignedInAs => $"Signed in as {UserName} · {Email}";

    /// <summary>This terminal's session is a PIN session — it signs back in
    /// with the PIN rather than a password or Google.</summary>
    public bool IsPinSession { get; }
    public bool ShowGoogle => !IsPinSession;

    private string _password = "";
    public string Password
    {
        get => _password;
        // Re-queries CanExecute so ContinueCommand turns on as soon as a non-blank password is
        // typed.
        set { if (SetProperty(ref _password, value)) CommandManager.InvalidateRequerySuggested(); }
    }

    private string _pin = "";
    public string Pin
    {
        get => _pin;
        set { if (SetProperty(ref _pin, value)) CommandManager.InvalidateRequerySuggested(); }
    }

    private bool _isBusy;
    public bool IsBusy
    {
        get => _isBusy;
        // Every command's CanExecute depends on IsBusy, so each change re-evaluates them all.
        private set { if (SetProperty(ref _isBusy, value)) CommandManager.InvalidateRequerySuggested(); }
    }

    private string _errorMessage = "";
    public string ErrorMessage
    {
        get => _errorMessage;
        private set { if (SetProperty(ref _errorMessage, value)) OnPropertyChanged(nameof(HasError)); }
    }
    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    private string _statusMessage = "";
    public string StatusMessage
    {
        get => _statusMessage;
        private set { if (SetProperty(ref _statusMessage, value)) OnPropertyChanged(nameof(HasStatus)); }
    }
    public bool HasStatus => !string.IsNullOrEmpty(StatusMessage);

    private bool _showForcePrompt;
    public bool ShowForcePrompt
    {
        get => _showForcePrompt;
        private set => SetProperty(ref _showForcePrompt, value);
    }

    public ICommand ContinueCommand { get; }
    public ICommand GoogleCommand { get; }
    public ICommand ForceCommand { get; }
    public ICommand SwitchAccountCommand { get; }
    public ICommand CancelCommand { get; }

    /// <summary>
    /// Raised with the signed-in user once signing in again succeeds.
    /// </summary>
    public event Action<ApiUser>? Reauthenticated;
    /// <summary>
    /// Raised when the user chooses to sign in as a different account.
    /// </summary>
    public event Action? SwitchAccountRequested;

    /// <summary>
    /// Checks only the field for the current session kind: in a PIN session, a typed password with
    /// a blank PIN still leaves Continue disabled.
    /// </summary>
    private bool CanContinue() => !IsBusy && !string.IsNullOrWhiteSpace(IsPinSession ? Pin : Password);

    private Task ContinueAsync(bool force) => IsPinSession
        ? SignInAsync(
            isGoogle: false,
            sessionKind: "pin",
            signIn: () => _api.PinLoginAsync(_user.Email, Pin))
        : SignInAsync(
            isGoogle: false,
            sessionKind: "password",
            signIn: () => _api.LoginAsync(_user.Email, Password, force));

    private Task GoogleAsync(bool force) => SignInAsync(
        isGoogle: true,
        sessionKind: "password",
        signIn: async () =>
        {
            // A null client id means Google sign-in is off on this server; the exception is caught
            // in SignInAsync and shown as the error.
            var clientId = await _api.GetGoogleDesktopClientIdAsync()
                ?? throw new GoogleSignInException("Google sign-in is not enabled on this server.");
            // Shown while AuthorizeAsync waits for the browser flow to finish.
            StatusMessage = "Continue in your browser to sign in with Google…";
            var auth = await _google.AuthorizeAsync(clientId);
            StatusMessage = "";
            return await _api.GoogleLoginAsync(auth.Code, auth.CodeVerifier, auth.RedirectUri, force);
        });

    /// <summary>
    /// Shared pipeline for all sign-in paths: reset the feedback, run the delegate, then either
    /// apply the session or map the failure to a message.
    /// </summary>
    private async Task SignInAsync(bool isGoogle, string sessionKind, Func<Task<LoginResponse>> signIn)
    {
        IsBusy = true;
        ErrorMessage = "";
        StatusMessage = "";
        // Hides any earlier force prompt so it only reflects this attempt's result.
        ShowForcePrompt = false;
        try
        {
            var response = await signIn();
            // Google sign-ins are stored with the "password" session kind, since only PIN sessions
            // use the other kind.
            LoginViewModel.ApplySession(_api, _settings, response, sessionKind);
            // Typed secrets are cleared only on success, so after a failure the user can correct
            // the entry and retry.
            Password = "";
            Pin = "";
            Reauthenticated?.Invoke(response.User);
        }
        catch (SeldarixApiException ex) when (ex.IsSessionActive)
        {
            ErrorMessage = ex.Message;
            // Records which path hit the active-session error so ForceCommand repeats that one.
            _forceIsGoogle = isGoogle;
            ShowForcePrompt = true;
        }
        catch (SeldarixApiException ex) when (ex.ErrorCode == "TRIAL_EXPIRED")
        {
            // A lapsed trial can't sign back in from here either.
            ErrorMessage = ex.Message + " Log in with another account to renew.";
        }
        catch (SeldarixApiException ex)
        {
            ErrorMessage = ex.Message;
        }
        catch (GoogleSignInException ex)
        {
            ErrorMessage = ex.Message;
        }
        catch (HttpRequestException ex)
        {
            // Network failures get a prefix so they read differently from API error messages.
            ErrorMessage = "Cannot reach the server: " + ex.Message;
        }
        catch (InvalidOperationException ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            // Also clears the browser prompt when AuthorizeAsync throws before its own reset runs.
            StatusMessage = "";
            IsBusy = false;
        }
    }
}
