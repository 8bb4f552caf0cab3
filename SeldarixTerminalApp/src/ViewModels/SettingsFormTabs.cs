/*
 * Settings-tab view models that load tenant settings from a shared TenantSettingsSource, let the
 * user edit them, and write them back. SettingsFormTab gives form tabs a dirty flag: it compares a
 * string snapshot of the editable fields against a baseline taken after each load or save. It also
 * supplies a save command that validates, calls the subclass save and then re-baselines. The
 * company profile and preferences tabs derive from it, and each also listens to the source's
 * Changed event but reseeds only while it has no unsaved edits. The branding tab instead uploads
 * or removes the logo at once, then asks the source to refresh, and it updates its preview
 * whenever Changed delivers settings.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Net.Mail;
using System.Windows;
using System.Windows.Input;
using Seldarix.Terminal.App.Controls;
using Seldarix.Terminal.Core.Api;
using Microsoft.Win32;

namespace Seldarix.Terminal.App.ViewModels;

// ── Shared dirty/save behaviour for tabs that deal in a save button ────────
public abstract class SettingsFormTab : SettingsTabBase
{
    /// <summary>
    /// Callback for user-visible notifications; the owner of the tab decides how a toast is shown.
    /// </summary>
    private readonly Action<string, ToastSeverity> _toast;
    /// <summary>
    /// Until MarkClean first runs this is empty, so IsDirty compares the current snapshot against
    /// the empty string.
    /// </summary>
    private string _baseline = "";
    private bool _isSaving;

    protected SettingsFormTab(Action<string, ToastSeverity> toast)
    {
        _toast = toast;

        // The can-execute test reads IsDirty, IsSaving and IsLoading. SetField and MarkClean call
        // CommandManager.InvalidateRequerySuggested so WPF is prompted to recheck it after edits,
        // loads and saves.
        SaveCommand = new AsyncRelayCommand(
            _ => SaveAsync(),
            _ => IsDirty && !IsSaving && !IsLoading);
    }

    public ICommand SaveCommand { get; }

    public bool IsSaving
    {
        get => _isSaving;
        private set
        {
            // SaveButtonText is raised only when the flag really flips, because the label is
            // derived from it.
            if (SetProperty(ref _isSaving, value))
            {
                OnPropertyChanged(nameof(SaveButtonText));
            }
        }
    }

    /// <summary>
    /// Shows the busy label during a save and the subclass's own label otherwise.
    /// </summary>
    public string SaveButtonText => IsSaving ? "Saving…" : SaveText;
    public abstract string SaveText { get; }

    /// <summary>
    /// A fresh snapshot is built on every read, so writes to raw backing fields count too. The UI
    /// only hears of a change when IsDirty is raised explicitly.
    /// </summary>
    public bool IsDirty => Snapshot() != _baseline;

    // A stable signature of the editable fields, for dirty comparison.
    protected abstract string Snapshot();

    // False stops the save before it touches the network.
    protected virtual bool Validate() => true;

    protected abstract Task SaveCoreAsync();

    protected void Toast(string message, ToastSeverity severity) => _toast(message, severity);

    /// <summary>
    /// Adopts the current field values as the new baseline, so IsDirty reads false until the next
    /// edit. Callers run it after seeding and after a successful save.
    /// </summary>
    protected void MarkClean()
    {
        _baseline = Snapshot();
        OnPropertyChanged(nameof(IsDirty));
        CommandManager.InvalidateRequerySuggested();
    }

    // A setter that flags the tab as edited when something actually changed.
    protected bool SetField<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        // SetProperty returns false when the value equals the current one, and then nothing else
        // is raised. For example, assigning Name its present value leaves dirty state and errors
        // alone.
        if (!SetProperty(ref field, value, name))
        {
            return false;
        }

        OnPropertyChanged(nameof(IsDirty));
        CommandManager.InvalidateRequerySuggested();
        return true;
    }

    /// <summary>
    /// Validate runs before IsSaving is set, so a rejected form never shows the saving label.
    /// </summary>
    private async Task SaveAsync()
    {
        if (!Validate())
        {
            return;
        }

        // While this is true the save command's can-execute is false, which blocks a second
        // concurrent save.
        IsSaving = true;
        try
        {
            await SaveCoreAsync();
            // The baseline moves only after SaveCoreAsync succeeds; on failure the edits stay
            // dirty and can be saved again.
            MarkClean();
        }
        catch (SeldarixApiException ex) { _toast(ex.Message, ToastSeverity.Error); }
        catch (Exception)              { _toast("Couldn't reach the server to save these settings.", ToastSeverity.Error); }
        finally
        {
            // API errors toast their own message, and any other exception gets a generic toast.
            // Either way the flag is cleared here.
            IsSaving = false;
        }
    }

    /// <summary>
    /// Shared load path. It clears Error, awaits the source and hands the settings to seed, which
    /// writes backing fields directly. It then re-baselines so the loaded values count as clean.
    /// Load failures go to Error rather than a toast.
    /// </summary>
    protected async Task LoadFromAsync(TenantSettingsSource source, Action<TenantSettings> seed)
    {
        IsLoading = true;
        Error = "";
        try
        {
            seed(await source.GetAsync());
            MarkClean();
        }
        catch (SeldarixApiException ex) { Error = ex.Message; }
        catch (Exception)              { Error = "Couldn't reach the server to load the settings."; }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Maps optional server strings to empty strings, so text fields and snapshots never hold null.
    /// </summary>
    protected static string Blank(string? s) => s ?? "";
    /// <summary>
    /// Trims the text and uses the invariant culture, so "1.5" parses the same whatever the
    /// machine's regional settings.
    /// </summary>
    protected static bool TryParseDouble(string text, out double value)
        => double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
}

// ── Company Profile ────────────────────────────────────────────────────────
public class CompanyProfileTabViewModel : SettingsFormTab
{
    /// <summary>
    /// Shared settings source whose Changed event delivers newer settings. This tab reseeds from it
    /// only while clean.
    /// </summary>
    private readonly TenantSettingsSource _source;

    public CompanyProfileTabViewModel(TenantSettingsSource source, Action<string, ToastSeverity> toast) : base(toast)
    {
        _source = source;
        // While the tab is dirty the incoming settings are ignored entirely rather than held for
        // later.
        _source.Changed += s =>
        {
            // Refresh only when not mid-edit, to avoid stomping what the user typed.
            if (!IsDirty)
            {
                Seed(s);
                // MarkClean follows Seed so the reseeded values become the new baseline.
                MarkClean();
            }
        };
    }

    public override string Title => "Company Profile";
    public override string SaveText => "Save Changes";

    private string _name = "", _tagline = "", _email = "", _phone = "", _website = "";
    private string _address = "", _city = "", _province = "", _postalCode = "", _country = "";
    private string _tin = "", _fdaLicenseNo = "", _businessPermitNo = "";

    /// <summary>
    /// Editing a field clears its error; errors come back only when Validate runs on save.
    /// </summary>
    public string Name { get => _name; set { if (SetField(ref _name, value)) NameError = ""; } }
    public string Tagline { get => _tagline; set => SetField(ref _tagline, value); }
    public string Email { get => _email; set { if (SetField(ref _email, value)) EmailError = ""; } }
    public string Phone { get => _phone; set => SetField(ref _phone, value); }
    public string Website { get => _website; set { if (SetField(ref _website, value)) WebsiteError = ""; } }
    public string Address { get => _address; set => SetField(ref _address, value); }
    public string City { get => _city; set => SetField(ref _city, value); }
    public string Province { get => _province; set => SetField(ref _province, value); }
    public string PostalCode { get => _postalCode; set => SetField(ref _postalCode, value); }
    public string Country { get => _country; set => SetField(ref _country, value); }
    public string Tin { get => _tin; set => SetField(ref _tin, value); }
    public string FdaLicenseNo { get => _fdaLicenseNo; set => SetField(ref _fdaLicenseNo, value); }
    public string BusinessPermitNo { get => _businessPermitNo; set => SetField(ref _businessPermitNo, value); }

    // Validation is deferred until Save, which surfaces these.
    private string _nameError = "", _emailError = "", _websiteError = "";
    /// <summary>
    /// Each error setter also raises its Has… flag, so bindings on both update together.
    /// </summary>
    public string NameError { get => _nameError; private set { if (SetProperty(ref _nameError, value)) OnPropertyChanged(nameof(HasNameError)); } }
    public bool HasNameError => _nameError.Length > 0;
    public string EmailError { get => _emailError; private set { if (SetProperty(ref _emailError, value)) OnPropertyChanged(nameof(HasEmailError)); } }
    public bool HasEmailError => _emailError.Length > 0;
    public string WebsiteError { get => _websiteError; private set { if (SetProperty(ref _websiteError, value)) OnPropertyChanged(nameof(HasWebsiteError)); } }
    public bool HasWebsiteError => _websiteError.Length > 0;

    protected override Task LoadAsync() => LoadFromAsync(_source, Seed);

    /// <summary>
    /// Assigns backing fields directly, bypassing SetField, so seeding neither raises IsDirty nor
    /// clears errors. Name is taken as-is, while the optional fields are null-coalesced.
    /// </summary>
    private void Seed(TenantSettings s)
    {
        _name = s.Name;
        _tagline = Blank(s.Tagline);
        _email = Blank(s.Email);
        _phone = Blank(s.Phone);
        _website = Blank(s.Website);
        _address = Blank(s.Address);
        _city = Blank(s.City);
        _province = Blank(s.Province);
        _postalCode = Blank(s.PostalCode);
        _country = Blank(s.Country);
        _tin = Blank(s.Tin);
        _fdaLicenseNo = Blank(s.FdaLicenseNo);
        _businessPermitNo = Blank(s.BusinessPermitNo);

        // Raw fields, so a seed must announce every property change explicitly.
        OnPropertyChanged(string.Empty);
    }

    /// <summary>
    /// Fields are joined with a control-character separator, so "ab"+"c" and "a"+"bc" give
    /// different snapshots. Whitespace counts: typing a trailing space marks the tab dirty.
    /// </summary>
    protected override string Snapshot()
        => string.Join("\u001F", _name, _tagline, _email, _phone, _website, _address,
            _city, _province, _postalCode, _country, _tin, _fdaLicenseNo, _businessPermitNo);

    /// <summary>
    /// All three checks always run, so every failing field shows its error at once. Example: Name "
    /// A " trims to "A", length 1, and fails. Empty email and website pass because they are
    /// optional.
    /// </summary>
    protected override bool Validate()
    {
        NameError = Name.Trim().Length < 2 ? "Company name must be at least 2 characters" : "";
        EmailError = Email.Trim().Length > 0 && !MailAddress.TryCreate(Email.Trim(), out _) ? "Invalid email" : "";
        // A non-empty website must parse as an absolute URI with an http or https scheme. A bare
        // host name with no scheme fails the absolute parse, and an ftp address fails the scheme
        // test.
        WebsiteError = Website.Trim().Length > 0
                       && !(Uri.TryCreate(Website.Trim(), UriKind.Absolute, out var web) && (web.Scheme == "http" || web.Scheme == "https"))
            ? "Invalid url"
            : "";
        return !HasNameError && !HasEmailError && !HasWebsiteError;
    }

    protected override async Task SaveCoreAsync()
    {
        // Keys are snake_case. Name, email and website are sent trimmed, matching what Validate
        // checked, while the other fields go exactly as typed.
        await _source.SaveAsync(new
        {
            name = Name.Trim(),
            tagline = Tagline,
            email = Email.Trim(),
            phone = Phone,
            website = Website.Trim(),
            address = Address,
            city = City,
            province = Province,
            postal_code = PostalCode,
            country = Country,
            tin = Tin,
            fda_license_no = FdaLicenseNo,
            business_permit_no = BusinessPermitNo,
        });
        // The toast comes only after the save call returns. The base class then re-baselines.
        Toast("Settings saved.", ToastSeverity.Success);
    }
}

// ── Branding (logo) ────────────────────────────────────────────────────────
// Logo lives outside the settings form: it uploads and removes immediately
// rather than waiting for a save button.
public class BrandingTabViewModel : SettingsTabBase, IDialogHost
{
    private readonly SeldarixApiClient _api;
    private readonly TenantSettingsSource _source;
    private readonly Action<string, ToastSeverity> _toast;

    public BrandingTabViewModel(SeldarixApiClient api, TenantSettingsSource source, Action<string, ToastSeverity> toast)
    {
        _api = api;
        _source = source;
        _toast = toast;

        // No dirty guard is needed because nothing here is edited locally; every Changed delivery
        // updates the preview.
        _source.Changed += Seed;

        // Both commands are disabled during an upload; removal also requires a logo to be present.
        ChooseFileCommand = new RelayCommand(_ => ChooseFile(), _ => !IsUploading);
        AskRemoveCommand = new RelayCommand(_ => AskRemove(), _ => HasLogo && !IsUploading);
    }

    public override string Title => "Branding";
    public ICommand ChooseFileCommand { get; }
    public ICommand AskRemoveCommand { get; }

    private string? _logoUrl;
    public string? LogoUrl
    {
        get => _logoUrl;
        private set { if (SetProperty(ref _logoUrl, value)) OnPropertyChanged(nameof(HasLogo)); }
    }

    /// <summary>
    /// Null and empty URLs both count as no logo.
    /// </summary>
    public bool HasLogo => !string.IsNullOrEmpty(_logoUrl);

    private bool _isUploading;
    public bool IsUploading { get => _isUploading; private set => SetProperty(ref _isUploading, value); }

    // The preview swatch and the live-preview panel both read these.
    private string _companyName = "Company Name";
    public string CompanyName { get => _companyName; private set { if (SetProperty(ref _companyName, value)) OnPropertyChanged(nameof(Initial)); } }
    /// <summary>
    /// Takes the first character of the company name, upper-cased with the invariant culture; for
    /// example "acme" gives "A".
    /// </summary>
    public string Initial => _companyName.Length > 0 ? _companyName[..1].ToUpperInvariant() : "D";

    private string _tagline = "";
    public string Tagline { get => _tagline; private set { if (SetProperty(ref _tagline, value)) OnPropertyChanged(nameof(HasTagline)); } }
    public bool HasTagline => _tagline.Length > 0;

    private string _contactLine = "Address · Phone";
    public string ContactLine { get => _contactLine; private set => SetProperty(ref _contactLine, value); }

    protected override async Task LoadAsync()
    {
        IsLoading = true;
        Error = "";
        try
        {
            Seed(await _source.GetAsync());
        }
        catch (SeldarixApiException ex) { Error = ex.Message; }
        catch (Exception)              { Error = "Couldn't reach the server to load the settings."; }
        finally
        {
            IsLoading = false;
        }
    }

    private void Seed(TenantSettings s)
    {
        LogoUrl = s.LogoUrl;
        // A blank or whitespace name falls back to the placeholder, which keeps Initial non-empty.
        CompanyName = string.IsNullOrWhiteSpace(s.Name) ? "Company Name" : s.Name;
        Tagline = s.Tagline ?? "";
        // Each missing part falls back to its own placeholder. For example, a null phone with
        // address "Main St" gives "Main St · Phone".
        ContactLine = (s.Address ?? "Address") + " · " + (s.Phone ?? "Phone");
    }

    /// <summary>
    /// The dialog opens modally over the main window. The upload is started without awaiting, and
    /// UploadAsync handles its own errors and toasts.
    /// </summary>
    private void ChooseFile()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Choose a logo",
            Filter = "Images (*.jpg;*.jpeg;*.png;*.webp)|*.jpg;*.jpeg;*.png;*.webp",
        };
        if (dialog.ShowDialog(System.Windows.Application.Current.MainWindow) == true)
        {
            _ = UploadAsync(dialog.FileName);
        }
    }

    // Accept type and size are validated client-side before any network call.
    private static readonly Dictionary<string, string> LogoTypes =
        new(StringComparer.OrdinalIgnoreCase)
        {
            [".jpg"] = "image/jpeg",
            [".jpeg"] = "image/jpeg",
            [".png"] = "image/png",
            [".webp"] = "image/webp",
        };

    /// <summary>
    /// Checks run in order: re-entry, then extension, then size. Each rejection returns before
    /// IsUploading is set.
    /// </summary>
    public async Task UploadAsync(string path)
    {
        if (IsUploading)
        {
            return;
        }
        // The extension lookup ignores case, so ".PNG" maps to image/png. A path with no extension
        // yields an empty string and is rejected.
        if (!LogoTypes.TryGetValue(System.IO.Path.GetExtension(path), out var mime))
        {
            _toast("Please upload a JPG, PNG, or WebP file.", ToastSeverity.Error);
            return;
        }
        // 2 × 1024 × 1024 = 2,097,152 bytes. A file of exactly that size passes, because the test
        // is strictly greater.
        const long maxLogoBytes = 2L * 1024 * 1024; // 2MB
        if (new System.IO.FileInfo(path).Length > maxLogoBytes)
        {
            _toast("Logo must be smaller than 2MB.", ToastSeverity.Error);
            return;
        }

        IsUploading = true;
        try
        {
            await _api.UploadTenantLogoAsync(path, mime);
            // LogoUrl is only ever set in Seed, so the preview changes once the refreshed settings
            // are delivered by the source rather than from the upload response.
            await _source.RefreshAsync();
            _toast("Logo updated.", ToastSeverity.Success);
        }
        catch (SeldarixApiException ex) { _toast(ex.Message, ToastSeverity.Error); }
        catch (Exception)              { _toast("Failed to upload logo.", ToastSeverity.Error); }
        finally
        {
            IsUploading = false;
        }
    }

    // Removing needs confirmation, which the shell shows inside the app.
    private ConfirmDialogViewModel? _removeConfirm;
    /// <summary>
    /// Non-null only while the removal confirmation is open.
    /// </summary>
    public object? ActiveDialog => _removeConfirm;

    /// <summary>
    /// Raising ActiveDialog is what opens or closes the confirmation in the view.
    /// </summary>
    private void SetRemoveConfirm(ConfirmDialogViewModel? vm)
    {
        _removeConfirm = vm;
        OnPropertyChanged(nameof(ActiveDialog));
    }

    private void AskRemove()
    {
        var confirm = new ConfirmDialogViewModel
        {
            Title = "Remove Logo",
            Message = "Remove company logo?",
            ConfirmLabel = "Remove",
            Destructive = true,
        };
        confirm.Cancel = () => SetRemoveConfirm(null);
        // The lambda captures this dialog instance, so RemoveAsync can mark it busy and show
        // errors inside it.
        confirm.Confirm = () => _ = RemoveAsync(confirm);
        SetRemoveConfirm(confirm);
    }

    private async Task RemoveAsync(ConfirmDialogViewModel confirm)
    {
        // Ignores a repeated confirm click while the first request is still in flight.
        if (confirm.IsBusy)
        {
            return;
        }
        confirm.IsBusy = true;
        confirm.ErrorMessage = "";
        try
        {
            await _api.RemoveTenantLogoAsync();
            // The dialog closes as soon as the delete succeeds, before the refresh. On failure it
            // stays open and shows the message instead of a toast.
            SetRemoveConfirm(null);
            await _source.RefreshAsync();
            _toast("Logo removed.", ToastSeverity.Success);
        }
        catch (SeldarixApiException ex) { confirm.ErrorMessage = ex.Message; }
        catch (Exception)              { confirm.ErrorMessage = "Failed to remove logo."; }
        finally
        {
            confirm.IsBusy = false;
        }
    }
}

// ── Preferences ────────────────────────────────────────────────────────────
public class PreferencesTabViewModel : SettingsFormTab
{
    private readonly SeldarixApiClient _api;
    private readonly TenantSettingsSource _source;

    public PreferencesTabViewModel(SeldarixApiClient api, ApiUser user, TenantSettingsSource source, Action<string, ToastSeverity> toast) : base(toast)
    {
        _api = api;
        _source = source;
        // Permission and module flags are read once at construction and stay fixed for the tab's
        // life.
        CanManage = user.HasPermission("settings.manage");
        HasPriceLevels = user.HasModule("price_levels");
        // Same clean-only reseed as the company profile tab: unsaved edits are never overwritten.
        _source.Changed += s =>
        {
            if (!IsDirty)
            {
                Seed(s);
                MarkClean();
            }
        };
    }

    public override string Title => "Preferences";
    public override string SaveText => "Save Preferences";

    /// <summary>
    /// Value and label pairs; the value is what gets stored in preferences.
    /// </summary>
    public IReadOnlyList<SettingsOption> Timezones { get; } = new[]
    {
        new SettingsOption("Asia/Manila", "Asia/Manila (PHT)"),
        new SettingsOption("Asia/Singapore", "Asia/Singapore (SGT)"),
        new SettingsOption("UTC", "UTC"),
    };

    public IReadOnlyList<SettingsOption> Currencies { get; } = new[]
    {
        new SettingsOption("PHP", "PHP — Philippine Peso (₱)"),
        new SettingsOption("USD", "USD — US Dollar ($)"),
        new SettingsOption("SGD", "SGD — Singapore Dollar (S$)"),
    };

    public IReadOnlyList<SettingsOption> DateFormats { get; } = new[]
    {
        new SettingsOption("MM/DD/YYYY", "MM/DD/YYYY (03/27/2026)"),
        new SettingsOption("DD/MM/YYYY", "DD/MM/YYYY (27/03/2026)"),
        new SettingsOption("YYYY-MM-DD", "YYYY-MM-DD (2026-03-27)"),
    };

    /// <summary>
    /// Filled in LoadAsync, with an empty-id first entry that stands for the default.
    /// </summary>
    public ObservableCollection<SettingsOption> PosPriceLevels { get; } = new();
    public ObservableCollection<SettingsOption> OrderPriceLevels { get; } = new();

    private string _timezone = "", _currency = "", _dateFormat = "";
    private string _lowStockDays = "", _expiryDays = "";
    private bool _allowLowStock;
    private string _posPriceLevelId = "", _orderPriceLevelId = "";

    public string Timezone { get => _timezone; set => SetField(ref _timezone, value); }
    public string Currency { get => _currency; set => SetField(ref _currency, value); }
    public string DateFormat { get => _dateFormat; set => SetField(ref _dateFormat, value); }

    /// <summary>
    /// Day counts are held as text, so any typed input can sit in the field until Validate checks
    /// it on save.
    /// </summary>
    public string LowStockDays { get => _lowStockDays; set { if (SetField(ref _lowStockDays, value)) LowStockError = ""; } }
    public string ExpiryDays { get => _expiryDays; set { if (SetField(ref _expiryDays, value)) ExpiryError = ""; } }
    public bool AllowLowStock { get => _allowLowStock; set => SetField(ref _allowLowStock, value); }

    // Empty id = "inherit the default".
    public string PosPriceLevelId { get => _posPriceLevelId; set => SetField(ref _posPriceLevelId, value ?? ""); }
    /// <summary>
    /// A null from a cleared picker is stored as empty, which keeps the snapshot and the save
    /// mapping consistent.
    /// </summary>
    public string OrderPriceLevelId { get => _orderPriceLevelId; set => SetField(ref _orderPriceLevelId, value ?? ""); }

    public bool CanManage { get; }
    public bool HasPriceLevels { get; }

    private string _lowStockError = "", _expiryError = "";
    public string LowStockError { get => _lowStockError; private set { if (SetProperty(ref _lowStockError, value)) OnPropertyChanged(nameof(HasLowStockError)); } }
    public bool HasLowStockError => _lowStockError.Length > 0;
    public string ExpiryError { get => _expiryError; private set { if (SetProperty(ref _expiryError, value)) OnPropertyChanged(nameof(HasExpiryError)); } }
    public bool HasExpiryError => _expiryError.Length > 0;

    protected override async Task LoadAsync()
    {
        // Without settings.manage the tab loads nothing, so its fields stay empty.
        if (!CanManage)
        {
            return; // Nothing to load for a read-only viewer.
        }

        // Populate the level pickers once the module is known to be on.
        if (HasPriceLevels)
        {
            // Levels are fetched before the settings are seeded, so the pickers already hold the
            // saved ids when Seed assigns them.
            var levels = await _api.GetPriceLevelsAsync();
            PosPriceLevels.Add(new SettingsOption("", "Base selling price (default)"));
            OrderPriceLevels.Add(new SettingsOption("", "Starred price level (default)"));
            foreach (var l in levels)
            {
                // The label uses the first non-null of Name, Code and Id, and stars the default
                // level. For example, a null Name with Code "WHL" on the default level gives "WHL
                // ★".
                var label = (l.Name ?? l.Code ?? l.Id) + (l.IsDefault ? " ★" : "");
                PosPriceLevels.Add(new SettingsOption(l.Id, label));
                OrderPriceLevels.Add(new SettingsOption(l.Id, label));
            }
        }

        await LoadFromAsync(_source, Seed);
    }

    private void Seed(TenantSettings s)
    {
        // Missing preference keys fall back to defaults: PHP currency, MM/DD/YYYY format, 7 and 30
        // alert days, and low-stock ordering off. Timezone and both price-level ids default to
        // empty.
        var t = s.ToApiTenant();
        _timezone = t.PreferenceString("timezone") ?? "";
        _currency = t.PreferenceString("currency") ?? "PHP";
        _dateFormat = t.PreferenceString("date_format") ?? "MM/DD/YYYY";
        _lowStockDays = t.PreferenceString("low_stock_alert_days") ?? "7";
        _expiryDays = t.PreferenceString("expiry_alert_days") ?? "30";
        _allowLowStock = t.PreferenceBool("allow_low_stock_ordering", false);
        _posPriceLevelId = t.PreferenceString("pos_default_price_level_id") ?? "";
        _orderPriceLevelId = t.PreferenceString("order_default_price_level_id") ?? "";
        OnPropertyChanged(string.Empty);
    }

    /// <summary>
    /// The bool joins as "True" or "False", so toggling AllowLowStock changes the snapshot.
    /// </summary>
    protected override string Snapshot()
        => string.Join("\u001F", _timezone, _currency, _dateFormat, _lowStockDays,
                       _expiryDays, _allowLowStock, _posPriceLevelId, _orderPriceLevelId);

    /// <summary>
    /// Both checks always run. Example: "0" fails the 1–90 range, " 45 " passes after trimming, and
    /// "7.5" fails as not a whole number. The expiry check allows up to 180.
    /// </summary>
    protected override bool Validate()
    {
        LowStockError = int.TryParse(LowStockDays.Trim(), out var low) && low >= 1 && low <= 90
            ? "" : "Enter a whole number from 1 to 90.";
        ExpiryError = int.TryParse(ExpiryDays.Trim(), out var expiry) && expiry >= 1 && expiry <= 180
            ? "" : "Enter a whole number from 1 to 180.";
        return !HasLowStockError && !HasExpiryError;
    }

    protected override async Task SaveCoreAsync()
    {
        // The int.Parse calls are reached only after Validate has accepted both day fields as
        // whole numbers.
        var prefs = new Dictionary<string, object?>
        {
            ["timezone"] = Timezone,
            ["currency"] = Currency,
            ["date_format"] = DateFormat,
            ["low_stock_alert_days"] = int.Parse(LowStockDays.Trim(), CultureInfo.InvariantCulture),
            ["expiry_alert_days"] = int.Parse(ExpiryDays.Trim(), CultureInfo.InvariantCulture),
            ["allow_low_stock_ordering"] = AllowLowStock,
        };
        // Without the price-level module these two keys are omitted from the payload entirely.
        if (HasPriceLevels)
        {
            // Blank tells the server to clear the override and inherit the default.
            prefs["pos_default_price_level_id"] = PosPriceLevelId.Length == 0 ? null : PosPriceLevelId;
            prefs["order_default_price_level_id"] = OrderPriceLevelId.Length == 0 ? null : OrderPriceLevelId;
        }
        // All preferences are sent nested under a single preferences key.
        await _source.SaveAsync(new { preferences = prefs });
        Toast("Settings saved.", ToastSeverity.Success);
    }
}
