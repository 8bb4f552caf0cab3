using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Input;
using Seldarix.Terminal.App.Services;
using Seldarix.Terminal.Core.Api;
using Seldarix.Terminal.Core.Offline;

namespace Seldarix.Terminal.App.ViewModels;

public class MainViewModel : ViewModelBase
{
    private readonly SeldarixApiClient _api;
    private readonly ISettingsService _settings;
    private readonly OfflineStore _offline;
    private readonly Func<LoginViewModel> _loginFactory;
    private readonly Func<RegisterViewModel> _registerFactory;
    private readonly Func<DashboardViewModel> _dashboardFactory;
    private readonly IGoogleSignInService _google;
    private readonly System.Windows.Threading.Dispatcher _dispatcher;
    private DashboardViewModel? _dashboardVm;
    private RegisterViewModel? _registerVm;
    private ApiUser? _user;
    private SessionExpiredDialogViewModel? _sessionDialog;
    private ViewModelBase _current = null!;

    // Plan notice for the dashboard banner; set wherever the signed-in user is resolved.
    private void SetUser(ApiUser? user)
    {
        _user = user;
        OnPropertyChanged(nameof(SubscriptionNotice));
    }

    public MainViewModel(SeldarixApiClient api, ISettingsService settings, OfflineStore offline,
        Func<LoginViewModel> loginFactory, Func<RegisterViewModel> registerFactory,
        Func<DashboardViewModel> dashboardFactory, IGoogleSignInService google)
    {
        _api = api;
        _settings = settings;
        _offline = offline;
        _loginFactory = loginFactory;
        _registerFactory = registerFactory;
        _dashboardFactory = dashboardFactory;
        _google = google;
        // Captured here so OnSessionRevoked can marshal back; this assumes the constructor runs on
        // the UI thread.
        _dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;

        // Subscribed for the life of this shell and never removed, so the handler must cope with
        // firing on any screen, including login.
        _api.SessionRevoked += OnSessionRevoked;

        OpenSettingsCommand = new RelayCommand(_ => _dashboardVm?.OpenSettings(),
            _ => _current is DashboardViewModel);
        BackToDashboardCommand = new RelayCommand(_ => ShowDashboard(),
            _ => OnRegister && _dashboardVm != null);
    }

    /// <summary>
    /// Non-null while expiry needs an explicit decision from the signed-in cashier.
    /// It overlays either POS Sale or Dashboard; it must not masquerade as a terminal
    /// auth screen or discard the current shell.
    /// </summary>
    public SessionExpiredDialogViewModel? SessionDialog
    {
        get => _sessionDialog;
        private set => SetProperty(ref _sessionDialog, value);
    }

    public ViewModelBase Current
    {
        get => _current;
        set
        {
            if (SetProperty(ref _current, value))
            {
                OnPropertyChanged(nameof(IsSignedIn));
                OnPropertyChanged(nameof(OnRegister));
                OnPropertyChanged(nameof(ContextLabel));
                OnPropertyChanged(nameof(SubscriptionNotice));
            }
        }
    }

    /// <summary>
    /// Signed in means the dashboard or the register is the current screen; the login screen and
    /// the expiry overlay never count, so the plan notice hides on login.
    /// </summary>
    public bool IsSignedIn => this._current is DashboardViewModel or RegisterViewModel;

    // Banner nudge about the business plan. Only while signed in.
    public SubscriptionNotice? SubscriptionNotice => IsSignedIn ? _user?.SubscriptionNotice : null;

    public bool OnRegister => _current is RegisterViewModel;

    public string ContextLabel => OnRegister ? "" : "— Enterprise";

    /// <summary>Release version for the title bar / footer. Blank in debug builds.</summary>
    public string VersionLabel
    {
        get { var v = AppVersion.Current; return string.IsNullOrEmpty(v) ? "" : "v" + v; }
    }
    public ICommand OpenSettingsCommand { get; }
    public ICommand BackToDashboardCommand { get; }

    /// <summary>Window title carrying the version — i.e. what the cashier sees in the taskbar.</summary>
    public string WindowTitle
    {
        get { var v = AppVersion.Current; return string.IsNullOrEmpty(v) ? "Seldarix POS Terminal" : $"Seldarix POS Terminal V{v}"; }
    }

    public async Task StartAsync()
    {
        var token = _settings.GetToken();
        // The terminal token is applied even when no user token is saved, so login can use it.
        _api.Context.TerminalToken = _settings.GetTerminalToken();
        if (!string.IsNullOrEmpty(token))
        {
            _api.Context.BaseUrl = _settings.Settings.ServerUrl;
            _api.Context.TenantSlug = _settings.Settings.TenantSlug;
            _api.Context.BranchId = _settings.Settings.BranchId;
            _api.Context.Token = token;
            // Only the exact stored value "pin" marks a PIN session; any other or missing value is
            // treated as a full login, which decides which logout call is used.
            _api.Context.IsPinSession = _settings.Settings.SessionKind == "pin";
            try
            {
                var me = await _api.MeAsync();
                ShowDashboard(me);
            }
            catch (SeldarixApiException)
            {
                // The server rejected the token.
                _settings.SetToken(null);
                ShowLogin("Your previous session has ended. Please sign in again.");
            }
            catch
            {
                // Anything else (e.g. network down, timeout): trust the local
                // token and last-known user so the cashier stays signed in instead
                // of being bounced to login on a transient error.
                var cached = ReadCachedUser();
                // With no cached user there is nothing to show a dashboard for, so the cashier
                // goes to login even though the saved token is kept.
                if (cached != null)
                {
                    ShowDashboard(cached);
                    return;
                }
                ShowLogin();
            }
            return;
        }
        ShowLogin();
    }

    // Last-known user from the offline cache, so we can resume into the dashboard
    // when /me can't be reached (network down).
    private ApiUser? ReadCachedUser()
    {
        try
        {
            var raw = _offline.GetValue("user");
            return raw == null ? null : JsonSerializer.Deserialize<ApiUser>(raw, ApiJson.Options);
        }
        catch { return null; }
    }

    private void ShowLogin(string? reason = null)
    {
        // Clearing first drops any expiry overlay, deactivates the old dashboard and forgets the
        // register, so nothing from the previous user survives onto the login screen.
        ResetShell();
        var vm = _loginFactory();
        if (!string.IsNullOrEmpty(reason)) vm.ErrorMessage = reason;
        vm.LoginSucceeded += ShowDashboard;
        Current = vm;
    }

    private void ResetShell()
    {
        SessionDialog = null;
        _dashboardVm?.Deactivate();
        _dashboardVm = null;
        _registerVm = null;
        SetUser(null);
    }

    private void ShowDashboard(ApiUser user)
    {
        SetUser(user);
        // The dashboard is built and wired once per shell; later calls only re-initialise it, so
        // the event handlers are never attached twice.
        if (_dashboardVm == null)
        {
            _dashboardVm = _dashboardFactory();
            _dashboardVm.RegisterRequested += OpenRegister;
            _dashboardVm.PosSessionClosed += id =>
            {
                // Forget the register only when it is the one whose till session closed, so the
                // next OpenRegister builds a fresh one.
                if (_registerVm?.Session?.Id == id) _registerVm = null;
            };
            _dashboardVm.LogoutRequested += SignOutFromShell;
            _dashboardVm.SessionEnded += OnSessionEnded;
        }
        _dashboardVm.Initialize(user);
        Current = _dashboardVm;
    }

    private void ShowDashboard()
    {
        if (_dashboardVm != null) Current = _dashboardVm;
    }

    private void OpenRegister()
    {
        // An existing register is reused as is, keeping its cart; only the first open needs a
        // user.
        if (_registerVm != null) { Current = _registerVm; return; }
        var user = _user;
        if (user == null) return;
        var vm = _registerFactory();
        vm.LoggedOut += ShowLogin;
        _registerVm = vm;
        Current = vm;
        // Started without awaiting so the screen switches at once; a failure here is not observed
        // by this shell.
        _ = vm.InitializeAsync(user);
    }

    // Server-initiated session loss. Two cases:
    //   * Revoked (a reason is given) — sign out to the login screen with the
    //     server's reason, unless the register is open.
    //   * Token expired (no reason) — show a reauth dialog over the current
    //     view and keep the session, cart and drawer.
    private void OnSessionRevoked()
    {
        // Fires on whichever thread an API call ran on. It mutates _current and
        // the stored token, so every one of those writes must happen on the UI thread.
        if (!_dispatcher.CheckAccess()) { _dispatcher.BeginInvoke(new Action(OnSessionRevoked)); return; }

        // Guard against duplicate fires. Already on the login screen → nothing to do.
        if (_current is LoginViewModel) return;

        // The stored token is cleared before either branch, so a restart after this point never
        // resumes the old session even when the register stays on screen.
        _settings.SetToken(null);

        var reason = _api.RevokeReason;
        if (reason != null)
        {
            // Real removal/deactivation: sign out, with the server's reason on the
            // login screen.
            //
            // While the register is open the screen is left in place so the sale
            // being rung up is not discarded.
            if (_registerVm != null) return;
            ShowLogin(reason);
            return;
        }

        // No removal reason → ordinary token expiry. Overlay-only: keep the shell,
        // cart and offline sales in memory so the cashier loses nothing.
        // Idempotent: a second failure while the dialog is open must not stack it.
        if (SessionDialog != null || _user == null) return;

        var overlay = new SessionExpiredDialogViewModel(_api, _settings, _google, _user);
        overlay.Reauthenticated += OnReauthenticated;
        overlay.SwitchAccountRequested += SwitchAccountFromDialog;
        SessionDialog = overlay;
    }

    // The cashier re-authenticated in place. If it is the SAME account, resume
    // with dashboard and cart exactly where they were — no reload, no lost work.
    // A DIFFERENT account gets a fresh dashboard and no register so the two
    // sessions never mix.
    private void OnReauthenticated(ApiUser user)
    {
        var previous = _user;
        // The previous user is read before the overlay is closed, since the comparison below needs
        // it.
        SessionDialog = null;

        if (previous == null || user.Id != previous.Id)
        {
            // The outgoing user's till session ends first, while `_user` and
            // `_dashboardVm` still name them, before the new token is stored and
            // the shell is rebuilt.
            _registerVm?.EndSession("", notify: false);
            // The new token is stored only after the old till session has ended, so that ending
            // still runs as the outgoing user.
            _settings.SetToken(_api.Context.Token);
            ResetShell();
            ShowDashboard(user);
            return;
        }

        SetUser(user);
        // Same account: the register keeps its cart and only resumes; the dashboard is not
        // rebuilt.
        _registerVm?.ResumeSession();
        // Reload the current section's data via its Refresh command.
        RefreshDashboardSection();
    }

    // Reload whichever dashboard section is visible so permissions and data match
    // the just-resumed login.
    private void RefreshDashboardSection()
    {
        if (_dashboardVm == null) return;
        var section = _dashboardVm.CurrentSection;
        // The section's own RefreshCommand is looked up by name through reflection; sections
        // without one fall back to the dashboard's refresh.
        var refresh = section?.GetType().GetProperty("RefreshCommand")?.GetValue(section) as ICommand
                      ?? _dashboardVm.RefreshCommand;
        if (refresh.CanExecute(null)) refresh.Execute(null);
    }

    // "Sign in with a different account" — abandon the session entirely.
    private void SwitchAccountFromDialog()
    {
        SessionDialog = null;
        // With a register open, ending its session routes to login through its LoggedOut event
        // instead of dropping the sale screen here.
        if (_registerVm != null)
            _registerVm.EndSession("Signed out. Sign in to continue.");
        else
            ShowLogin();
    }

    // The dashboard reported that the session has ended; clear the token and
    // tear down the shell.
    private void OnSessionEnded(string message)
    {
        // The in-memory token is cleared too, so no later API call goes out with it.
        _api.Context.Token = null;
        _settings.SetToken(null);
        if (_registerVm != null) _registerVm.EndSession(message);
        else ShowLogin(message);
    }

    /// <summary>
    /// async void because it is an event handler; every failure of the logout call is caught inside
    /// so nothing escapes.
    /// </summary>
    private async void SignOutFromShell()
    {
        // Unsent sales are still held on this device; send the cashier to the
        // register instead of signing out.
        if (_offline.PendingCount() > 0)
        {
            // Pending offline sales block sign-out: the cashier lands on the register and the
            // token stays stored.
            OpenRegister();
            return;
        }

        try
        {
            if (_api.Context.IsPinSession) await _api.PinLogoutAsync();
            else await _api.LogoutAsync();
        }
        catch { /* swallow; we still wipe local state */ }
        // Local sign-out happens whether or not the server call succeeded.
        _settings.SetToken(null);
        ShowLogin();
    }
}
