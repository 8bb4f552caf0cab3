using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using Seldarix.Terminal.App.Services;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.ViewModels;

public class LoginViewModel : ViewModelBase
{
    private readonly SeldarixApiClient _api;
    private readonly ISettingsService _settings;
    private readonly IUpdateService _updates;
    private readonly IGoogleSignInService _google;
    private readonly Dispatcher _dispatcher;
    private bool _forceNext;
    private bool _forceIsGoogle;
    private ApiUser? _pendingUser;

    private string _email = "";
    private string _password = "";
    private string _pin = "";
    private bool _isPinMode;
    private bool _isEnrollStep;
    private string _errorMessage = "";
    private bool _isBusy;
    private bool _showForcePrompt;
    private bool _isTrialExpired;
    private string _statusMessage = "";

    // Renewal checkout for an expired trial (#2764).
    private string _renewalNote = "";

    // Self-service plan choice once a lapsed trial needs a new subscription (#2835).
    private bool _isChoosingPlan;
    private PlanOptionRow? _selectedRenewalPlan;
    public ObservableCollection<PlanOptionRow> RenewalPlans { get; } = [];

    // Desktop auto-update state surfaced on the sign-in screen.
    private bool _updateAvailable;

    public LoginViewModel(
        SeldarixApiClient api,
        ISettingsService settings,
        IUpdateService updates,
        IGoogleSignInService google)
    {
        _api = api;
        _settings = settings;
        _updates = updates;
        _google = google;
        _dispatcher = Dispatcher.CurrentDispatcher;

        _serverUrl = settings.Settings.ServerUrl;
        _tenantSlug = settings.Settings.TenantSlug;
        // Started without awaiting and before the terminal token is read; it catches every
        // exception itself, so a failure only leaves SubscriptionNotice null.
        LoadSubscriptionNoticeAsync();
        _api.Context.TerminalToken = settings.GetTerminalToken();
        // A till that already holds a terminal token opens in PIN mode.
        _isPinMode = HasEnrolledTerminal;

        LoginCommand = new AsyncRelayCommand(_ => LoginAsync(), _ => CanLogin());
        GoogleLoginCommand = new AsyncRelayCommand(_ => GoogleLoginAsync(), _ => CanGoogleLogin());
        PinLoginCommand = new AsyncRelayCommand(_ => PinLoginAsync(), _ => CanPinLogin());
        ForceLoginCommand = new AsyncRelayCommand(_ =>
        {
            // Set before the retry so LoginAsync or GoogleLoginAsync reads it when building the
            // request; SignInAsync resets it afterwards.
            _forceNext = true;
            return _forceIsGoogle ? GoogleLoginAsync() : LoginAsync();
        });
        CancelForceCommand = new RelayCommand(_ => { _forceNext = false; ShowForcePrompt = false; });
        UsePasswordCommand = new RelayCommand(_ => { IsPinMode = false; ClearTrialExpired(); });
        UseDifferentAccountCommand = new RelayCommand(_ => ClearTrialExpired(), _ => !IsBusy);
        UsePinCommand = new RelayCommand(_ => IsPinMode = true, _ => HasEnrolledTerminal);
        EnrollDeviceCommand = new AsyncRelayCommand(_ => EnrollDeviceAsync(), _ => !IsBusy);
        SkipEnrollCommand = new RelayCommand(_ => Continue(), _ => !IsBusy);
        ApplyUpdateCommand = new RelayCommand(_ => ApplyUpdate(), _ => UpdateAvailable && !IsBusy);
        RenewCommand = new AsyncRelayCommand(_ => RenewAsync(), _ => CanRenew());
        ChoosePlanCommand = new AsyncRelayCommand(_ => LoadPlansAsync(),
            _ => !IsBusy && IsTrialExpired && !IsChoosingPlan);

        // Seeded from the service because an update may already be staged before this view model
        // subscribes.
        _updateAvailable = _updates.IsUpdatePending;
        _updates.UpdateStaged += OnUpdateStaged;
    }

    /// <summary>
    /// A new version has been downloaded and is pending restart. Hooked to the sign-in
    /// screen so the banner can show even when the till boots straight to a PIN sign-in and the
    /// boot-time notification is never seen.
    /// </summary>
    public bool UpdateAvailable
    {
        get => _updateAvailable;
        private set
        {
            if (SetProperty(ref _updateAvailable, value))
            {
                OnPropertyChanged(nameof(UpdateVersionLabel));
                // Forces WPF to requery ApplyUpdateCommand, whose CanExecute depends on this
                // value.
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    /// <summary>
    /// "Version 1.1.23 is ready — restart to update", followed by the release notes when there
    /// are any, or empty when nothing is staged.
    /// </summary>
    public string UpdateVersionLabel
    {
        get
        {
            if (_updates.StagedVersion is not { } v) return "";
            var label = $"Version {v} is ready — restart to update";
            var notes = _updates.StagedNotes?.Trim();
            // Notes are trimmed first so whitespace-only notes add no blank lines; for example
            // version 1.2.0 with notes "Fixes" gives the label, two newlines, then "Fixes".
            return string.IsNullOrEmpty(notes) ? label : label + "\n\n" + notes;
        }
    }

    public RelayCommand ApplyUpdateCommand { get; }

    /// <summary>
    /// UpdateStaged may fire off the UI thread, so the property change is marshalled onto the
    /// dispatcher captured at construction.
    /// </summary>
    private void OnUpdateStaged() => _dispatcher.InvokeAsync(() => UpdateAvailable = true);

    /// <summary>Restart into the staged update unless a sign-in is in progress.</summary>
    private void ApplyUpdate()
    {
        // Checked again here because the command may run from a stale CanExecute; restarting mid
        // sign-in would drop the attempt.
        if (!UpdateAvailable || IsBusy) return;
        _updates.ApplyAndRestart();
    }

    private string _serverUrl;
    public string ServerUrl
    {
        get => _serverUrl;
        set => SetProperty(ref _serverUrl, value);
    }

    public bool IsServerUrlEditable => !_settings.IsServerUrlManaged;

    private string _tenantSlug;
    public string TenantSlug
    {
        get => _tenantSlug;
        set => SetProperty(ref _tenantSlug, value);
    }

    public string Email
    {
        get => _email;
        set => SetProperty(ref _email, value);
    }

    public string Password
    {
        get => _password;
        set => SetProperty(ref _password, value);
    }

    public string Pin
    {
        get => _pin;
        set => SetProperty(ref _pin, value);
    }

    public bool IsPinMode
    {
        get => _isPinMode;
        set
        {
            // IsRenewing depends on IsPinMode, so its bindings need re-evaluating on change (#2835).
            if (SetProperty(ref _isPinMode, value)) NotifyRenewingChanged();
        }
    }

    /// <summary>
    /// Changes re-raise ShowSignInForms, which hides the forms during enrolment.
    /// </summary>
    public bool IsEnrollStep
    {
        get => _isEnrollStep;
        private set
        {
            if (SetProperty(ref _isEnrollStep, value))
                OnPropertyChanged(nameof(ShowSignInForms));
        }
    }

    /// <summary>The sign-in forms are hidden during the one-time enrolment step and a lapsed-trial renewal (#2835).</summary>
    public bool ShowSignInForms => !IsEnrollStep && !IsRenewing;

    /// <summary>Explains why a password sign-in is being used when a PIN would remove the session conflict.</summary>
    public string EnrollmentNudgeText =>
        "This till signs in with a password, which shares one session with the web app. " +
        "If this account logs in on the web and chooses \"log in anyway\", this register is " +
        "signed out. Enroll this PC below so cashiers use their PIN instead — PIN sessions " +
        "are unaffected by web logins. Cashiers still pick their terminal when they open a session.";

    /// <summary>Whether this till has already been enrolled and can use PIN sign-in.</summary>
    public bool HasEnrolledTerminal => !string.IsNullOrEmpty(_api.Context.TerminalToken);

    /// <summary>Name of the enrolled register, shown on the PIN button.</summary>
    public string EnrolledTerminalName => string.IsNullOrEmpty(_settings.Settings.EnrolledDeviceName)
        ? _settings.Settings.EnrolledTerminalName
        : _settings.Settings.EnrolledDeviceName;

    public string ErrorMessage
    {
        get => _errorMessage;
        set => SetProperty(ref _errorMessage, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        set => SetProperty(ref _isBusy, value);
    }

    public bool ShowForcePrompt
    {
        get => _showForcePrompt;
        set => SetProperty(ref _showForcePrompt, value);
    }

    /// <summary>
    /// Set when a lapsed trial blocks sign-in (#2764) and stays set while the renewal panel is
    /// shown. The panel always relates to an email + password sign-in, so it is implicitly
    /// disabled in PIN mode via <see cref="IsRenewing"/>.
    /// </summary>
    public bool IsTrialExpired
    {
        get => _isTrialExpired;
        private set
        {
            // Unchanged values return early so plan state is not cleared repeatedly; plans are
            // only dropped when the flag turns false.
            if (!SetProperty(ref _isTrialExpired, value)) return;
            NotifyRenewingChanged();
            if (value) return;
            IsChoosingPlan = false;
            RenewalPlans.Clear();
            SelectedRenewalPlan = null;
        }
    }

    /// <summary>
    /// True while the renewal panel owns the screen, i.e. a lapsed trial outside PIN mode (#2835).
    /// The sign-in forms hide (<see cref="ShowSignInForms"/>) and the header shows the brand
    /// rather than the staff pill (#2764, #2769).
    /// </summary>
    public bool IsRenewing => IsTrialExpired && !IsPinMode;

    private void NotifyRenewingChanged()
    {
        OnPropertyChanged(nameof(IsRenewing));
        OnPropertyChanged(nameof(ShowSignInForms));
    }

    /// <summary>Leaves the renewal panel back to a normal sign-in (#2835).</summary>
    private void ClearTrialExpired()
    {
        IsTrialExpired = false;
        ErrorMessage = "";
        RenewalNote = "";
    }

    /// <summary>Backs out of the renewal panel to a normal sign-in (#2835).</summary>
    public RelayCommand UseDifferentAccountCommand { get; }

    /// <summary>True once a lapsed trial needs a new plan and the options are on screen (#2835).</summary>
    public bool IsChoosingPlan
    {
        get => _isChoosingPlan;
        private set => SetProperty(ref _isChoosingPlan, value);
    }

    /// <summary>The chosen new plan (#2835).</summary>
    public PlanOptionRow? SelectedRenewalPlan
    {
        get => _selectedRenewalPlan;
        set
        {
            // Renew's CanExecute depends on the selection, so commands are requeried when it
            // changes.
            if (SetProperty(ref _selectedRenewalPlan, value)) CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>Loads the intro plans for the renewal panel and switches it into choice mode (#2835).</summary>
    public AsyncRelayCommand ChoosePlanCommand { get; }

    /// <summary>Status text shown in the renewal panel once a Stripe Checkout has been opened (#2764).</summary>
    public string RenewalNote
    {
        get => _renewalNote;
        private set => SetProperty(ref _renewalNote, value);
    }

    /// <summary>Starts subscribing a lapsed trial in the browser (#2764).</summary>
    public AsyncRelayCommand RenewCommand { get; }

    /// <summary>
    /// Renewal needs the typed email and password because the checkout is created from those
    /// credentials, and it is blocked in PIN mode where the panel is hidden.
    /// </summary>
    private bool CanRenew() =>
        !IsBusy && IsTrialExpired && !IsPinMode &&
        !string.IsNullOrWhiteSpace(Email) && !string.IsNullOrWhiteSpace(Password) &&
        (!IsChoosingPlan || SelectedRenewalPlan != null);

    private async Task RenewAsync()
    {
        IsBusy = true;
        RenewalNote = "Preparing checkout…";
        try
        {
            _api.Context.BaseUrl = ServerUrl.Trim().TrimEnd('/');
            _api.Context.TenantSlug = TenantSlug.Trim().ToLowerInvariant();
            // The plan the subscriber chose, when choice mode is on (#2835).
            var planId = IsChoosingPlan ? SelectedRenewalPlan?.Id : null;
            var checkout = await _api.CreateTrialRenewalCheckoutAsync(Email.Trim(), Password, planId);
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(checkout.CheckoutUrl) { UseShellExecute = true });
            RenewalNote =
                "Checkout opened in your browser. Pay with GCash, Maya, or card, then sign in again once the payment is confirmed.";
        }
        catch (SeldarixApiException ex) when (ex.IsPlanRequired && !IsChoosingPlan)
        {
            // Trial lapsed with no live plan: offer self-service subscription choice (#2835).
            await LoadPlansAsync();
        }
        catch (SeldarixApiException ex) { RenewalNote = ex.Message; }
        catch (HttpRequestException ex) { RenewalNote = "Cannot reach the server: " + ex.Message; }
        finally { IsBusy = false; }
    }

    /// <summary>Fetches the intro plans and switches the renewal panel into choice mode (#2835).</summary>
    private async Task LoadPlansAsync()
    {
        IsBusy = true;
        RenewalNote = "Loading plans…";
        try
        {
            _api.Context.BaseUrl = ServerUrl.Trim().TrimEnd('/');
            _api.Context.TenantSlug = TenantSlug.Trim().ToLowerInvariant();
            var plans = await _api.GetSubscriptionPlansAsync();
            RenewalPlans.Clear();
            foreach (var row in PlanOptionRow.From(plans, currentPlanId: null, switchStartsAt: null))
                RenewalPlans.Add(row);
            // A single plan is preselected so Renew is enabled at once; with several plans the
            // user must pick one.
            SelectedRenewalPlan = RenewalPlans.Count == 1 ? RenewalPlans[0] : null;
            // An empty list leaves choice mode off, so ChoosePlanCommand stays available to try
            // again.
            IsChoosingPlan = RenewalPlans.Count > 0;
            RenewalNote = IsChoosingPlan
                ? ""
                : "No plans are open for self-service right now. Please contact support to subscribe.";
        }
        catch (SeldarixApiException ex) { RenewalNote = ex.Message; }
        catch (HttpRequestException ex) { RenewalNote = "Cannot reach the server: " + ex.Message; }
        finally { IsBusy = false; }
    }

    public AsyncRelayCommand LoginCommand { get; }
    public AsyncRelayCommand GoogleLoginCommand { get; }
    public AsyncRelayCommand PinLoginCommand { get; }
    public AsyncRelayCommand ForceLoginCommand { get; }
    public RelayCommand CancelForceCommand { get; }
    public RelayCommand UsePasswordCommand { get; }
    public RelayCommand UsePinCommand { get; }
    public AsyncRelayCommand EnrollDeviceCommand { get; }
    public RelayCommand SkipEnrollCommand { get; }

    public event Action<ApiUser>? LoginSucceeded;

    // --- PIN login ------------------------------------------------------

    private bool CanPinLogin() =>
        !IsBusy && !string.IsNullOrWhiteSpace(Email) && !string.IsNullOrWhiteSpace(Pin);

    private async Task PinLoginAsync()
    {
        IsBusy = true;
        ErrorMessage = "";
        IsTrialExpired = false;
        RenewalNote = "";
        try
        {
            // PIN sign-in always uses the saved server and tenant, not the editable fields, since
            // the terminal token belongs to the tenant the till was enrolled with.
            _api.Context.BaseUrl = _settings.Settings.ServerUrl.TrimEnd('/');
            _api.Context.TenantSlug = _settings.Settings.TenantSlug;

            var login = await _api.PinLoginAsync(Email.Trim(), Pin);
            // Cleared before ApplyLogin and the event, so the PIN is not left in memory once the
            // session is adopted; on failure it stays for correction.
            Pin = "";
            ApplyLogin(login, "pin");
            LoginSucceeded?.Invoke(login.User);
        }
        catch (SeldarixApiException ex)
        {
            // The trial lapsed after enrolment (#2764); the PIN cannot start a session either.
            if (ex.ErrorCode == "TRIAL_EXPIRED")
            {
                // Set even in PIN mode, where IsRenewing stays false, so the renewal panel appears
                // only after switching to password sign-in.
                IsTrialExpired = true;
                ErrorMessage = ex.Message + " An administrator can renew: switch to password sign-in.";
            }
            else if (ex.ErrorCode is "TERMINAL_TOKEN_REQUIRED" or "TERMINAL_INACTIVE")
            {
                ErrorMessage = ex.Message + " Switch to password sign-in and re-enroll this till.";
            }
            else if (ex.StatusCode == System.Net.HttpStatusCode.Unauthorized && ex.ErrorCode != "INVALID_PIN")
            {
                // The server rejected our terminal token itself, not a wrong PIN — the
                // enrollment is stale (the device was deactivated or re-enrolled elsewhere).
                // Discard it so the till stops looping on a dead token; the next sign-in
                // offers enrollment again.
                DiscardEnrollment();
                ErrorMessage =
                    "This till's enrolment is no longer valid on the server. Sign in with a " +
                    "password and enroll it again.";
            }
            else
            {
                ErrorMessage = ex.Message;
            }
        }
        catch (HttpRequestException ex)
        {
            ErrorMessage = "Cannot reach the server: " + ex.Message;
        }
        catch (InvalidOperationException ex)
        {
            ErrorMessage = ex.Message;
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Forgets a device enrollment the server no longer recognises, so PIN sign-in stops
    /// retrying a dead token on every attempt.
    /// </summary>
    private void DiscardEnrollment()
    {
        // Cleared in memory, in the stored token and in the saved terminal fields together;
        // HasEnrolledTerminal reads only the in-memory token, so leaving it set would keep PIN
        // mode reachable.
        _api.Context.TerminalToken = null;
        _settings.SetTerminalToken(null);
        _settings.Settings.EnrolledTerminalId = "";
        _settings.Settings.EnrolledTerminalName = "";
        _settings.Save();
        // Setting this also re-raises IsRenewing and ShowSignInForms through the IsPinMode setter.
        IsPinMode = false;
        Pin = "";
        OnPropertyChanged(nameof(HasEnrolledTerminal));
        OnPropertyChanged(nameof(EnrolledTerminalName));
        CommandManager.InvalidateRequerySuggested();
    }

    // --- Password login -------------------------------------------------

    private bool CanLogin() =>
        !IsBusy && !string.IsNullOrWhiteSpace(ServerUrl) &&
        !string.IsNullOrWhiteSpace(TenantSlug) && !string.IsNullOrWhiteSpace(Email) &&
        !string.IsNullOrWhiteSpace(Password);

    private Task LoginAsync() => SignInAsync(isGoogle: false, () =>
    {
        _api.Context.BaseUrl = ServerUrl.Trim().TrimEnd('/');
        _api.Context.TenantSlug = TenantSlug.Trim().ToLowerInvariant();
        return _api.LoginAsync(Email.Trim(), Password, _forceNext);
    });

    private bool CanGoogleLogin() =>
        !IsBusy && !string.IsNullOrWhiteSpace(ServerUrl) &&
        !string.IsNullOrWhiteSpace(TenantSlug);

    /// <summary>
    /// Sign in with Google: the browser opens Google's authorize URL directly, then
    /// exchanges the code at the server for the same Terminal session a password
    /// login returns. No global system credentials are touched.
    /// </summary>
    private Task GoogleLoginAsync() => SignInAsync(isGoogle: true, async () =>
    {
        _api.Context.BaseUrl = ServerUrl.Trim().TrimEnd('/');
        _api.Context.TenantSlug = TenantSlug.Trim().ToLowerInvariant();

        // A null client id means the server has Google sign-in turned off; the thrown exception is
        // reported through the GoogleSignInException handler.
        var clientId = await _api.GetGoogleDesktopClientIdAsync()
            ?? throw new GoogleSignInException("Google sign-in is not enabled on this server.");

        // Shown while the browser flow is pending; SignInAsync clears it again in finally if
        // authorisation fails.
        StatusMessage = "Continue in your browser to sign in with Google…";
        var authorization = await _google.AuthorizeAsync(clientId);
        StatusMessage = "";

        return await _api.GoogleLoginAsync(
            authorization.Code, authorization.CodeVerifier, authorization.RedirectUri, _forceNext);
    });

    private SubscriptionNotice? _subscriptionNotice;
    public SubscriptionNotice? SubscriptionNotice
    {
        get => _subscriptionNotice;
        private set => SetProperty(ref _subscriptionNotice, value);
    }

    private async Task LoadSubscriptionNoticeAsync()
    {
        // Skipped when either saved value is blank, for example on first run, so no request goes
        // to an empty base address.
        if (string.IsNullOrWhiteSpace(_serverUrl) || string.IsNullOrWhiteSpace(_tenantSlug)) return;
        try
        {
            // Writes the shared client context, which every sign-in path sets again before its own
            // request.
            _api.Context.BaseUrl = _serverUrl.Trim().TrimEnd('/');
            _api.Context.TenantSlug = _tenantSlug.Trim().ToLowerInvariant();
            SubscriptionNotice = await _api.GetSubscriptionNoticeAsync();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>Progress text shown under the sign-in buttons (e.g. waiting on the browser).</summary>
    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    /// <summary>
    /// Runs one email sign-in attempt and routes the outcome the same way for
    /// password and Google. A staff member allowed to manage terminals on a till
    /// that is not yet enrolled is offered the one-time enrollment step first.
    /// </summary>
    private async Task SignInAsync(bool isGoogle, Func<Task<LoginResponse>> signIn)
    {
        IsBusy = true;
        ErrorMessage = "";
        StatusMessage = "";
        ShowForcePrompt = false;
        IsTrialExpired = false;
        RenewalNote = "";
        try
        {
            var login = await signIn();
            _forceNext = false;
            ApplyLogin(login, "password");

            // The enrolment step is offered only when the till holds no terminal token and the
            // user may manage terminals; the user is parked in _pendingUser and LoginSucceeded
            // waits until Continue runs.
            if (!HasEnrolledTerminal && login.User.HasPermission("pos.terminals.manage"))
            {
                _pendingUser = login.User;
                IsEnrollStep = true;
            }
            else
            {
                LoginSucceeded?.Invoke(login.User);
            }
        }
        catch (SeldarixApiException ex) when (ex.IsSessionActive)
        {
            ErrorMessage = ex.Message;
            // Remembers which route hit the active-session conflict so ForceLoginCommand replays
            // the same sign-in (Google or password) with the force flag set.
            _forceIsGoogle = isGoogle;
            ShowForcePrompt = true;
        }
        catch (SeldarixApiException ex)
        {
            ErrorMessage = ex.Message;
            // Renewal is password-only: there is no email + password to check out with (#2764).
            IsTrialExpired = !isGoogle && ex.ErrorCode == "TRIAL_EXPIRED";
        }
        catch (GoogleSignInException ex)
        {
            ErrorMessage = ex.Message;
        }
        catch (HttpRequestException ex)
        {
            ErrorMessage = "Cannot reach the server: " + ex.Message;
        }
        finally
        {
            // Cleared on every outcome, not just success, so a forced attempt never carries over:
            // only the very next attempt after ForceLoginCommand sends the force flag.
            _forceNext = false;
            StatusMessage = "";
            IsBusy = false;
        }
    }

    // --- Device enrollment ----------------------------------------------

    private async Task EnrollDeviceAsync()
    {
        IsBusy = true;
        ErrorMessage = "";
        try
        {
            var deviceId = _settings.GetOrCreateDeviceId();
            var deviceName = Environment.MachineName;
            var result = await _api.EnrollDeviceAsync(deviceId, deviceName);
            _settings.SetTerminalToken(result.Token);
            // Falls back to this machine's name when the server returns a blank device name, so
            // the PIN button always has a label.
            _settings.Settings.EnrolledDeviceName = string.IsNullOrWhiteSpace(result.Device.Name)
                ? deviceName
                : result.Device.Name;
            _settings.Save();
            // HasEnrolledTerminal reads the client context, so the new token must already be in it
            // for these notifications to show a change.
            OnPropertyChanged(nameof(HasEnrolledTerminal));
            OnPropertyChanged(nameof(EnrolledTerminalName));
            Continue();
        }
        catch (SeldarixApiException ex)
        {
            ErrorMessage = ex.Message;
        }
        catch (HttpRequestException ex)
        {
            ErrorMessage = "Enrolment failed: " + ex.Message;
        }
        finally { IsBusy = false; }
    }

    private void Continue()
    {
        // Taken and cleared before raising the event so a second Continue (skip after enrol, or a
        // double click) raises LoginSucceeded at most once.
        var user = _pendingUser;
        _pendingUser = null;
        IsEnrollStep = false;
        if (user is not null)
            LoginSucceeded?.Invoke(user);
    }

    private void ApplyLogin(LoginResponse login, string sessionKind)
    {
        // Unhooked before the session is stamped so a staged update no longer flips the banner
        // once a user is signed in; the handler is only added in the constructor, so a later visit
        // to this view model never re-subscribes.
        _updates.UpdateStaged -= OnUpdateStaged;
        ApplySession(_api, _settings, login, sessionKind);
        Password = "";
    }

    /// <summary>
    /// Adopts a freshly issued Terminal session: server URL, the recorded tenant slug, staff
    /// identity, local-desktop branch context and tenant branding. Shared by the login screen
    /// and the renewal return on the register so both stamp a session identically.
    /// </summary>
    internal static void ApplySession(
        SeldarixApiClient api, ISettingsService settings, LoginResponse login, string sessionKind)
    {
        var s = settings.Settings;
        var user = login.User;
        var tenant = user.Tenant;

        // Saved from the client context, which the caller has already normalised, rather than from
        // the typed field.
        s.ServerUrl = api.Context.BaseUrl;

        // Keep each server mode's address current so switching between the logged-in
        // mode and its counterpart does not reapply a stale address.
        if (string.Equals(s.ServerMode, "local", StringComparison.OrdinalIgnoreCase))
        {
            s.LocalServerUrl = s.ServerUrl;
        }
        else
        {
            s.MainServerUrl = s.ServerUrl;
        }

        s.TenantSlug = api.Context.TenantSlug;
        s.UserFullName = user.FullName;
        // The open shift is resolved after login so it can be switched per cashier.
        s.SessionKind = sessionKind;
        // Only the "pin" kind marks the client as a PIN session; every other value, including the
        // "password" used for Google, counts as a password session.
        api.Context.IsPinSession = sessionKind == "pin";

        // Keeps the previously saved branch when the user still has it, otherwise falls back to
        // the first branch; with no branches all branch fields become empty strings.
        var branch = user.Branches.FirstOrDefault(b => b.Id == s.BranchId)
            ?? user.Branches.FirstOrDefault();
        s.BranchId = branch?.Id ?? "";
        s.BranchName = branch?.Name ?? "";
        s.BranchAddress1 = branch?.AddressLine1 ?? "";
        s.BranchAddress2 = branch?.AddressLine2 ?? "";
        s.BranchCity = branch?.City ?? "";
        s.BranchPhone = branch?.Phone ?? "";
        api.Context.BranchId = s.BranchId;

        settings.ApplyTenantPreferences(tenant);
        // The session token is stored last, after the tenant preferences are applied.
        settings.SetToken(login.Token);
    }
}
