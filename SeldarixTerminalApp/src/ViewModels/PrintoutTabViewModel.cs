/*
 * Edits how documents print, plus the preprinted-invoice options, reading them from a shared
 * TenantSettingsSource and saving them back as a preference dictionary. Seed reads each preference
 * with a default and fills the backing fields directly. The source's Changed event reseeds the
 * form only while there are no unsaved edits, so in-progress changes are never overwritten.
 * Offsets stay as text until Validate checks them against ±10 mm. They are turned into numbers for
 * saving and for the alignment test print through DeviceSettingsViewModel.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Seldarix.Terminal.App.Controls;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.ViewModels;

//
// Settings → Printout — document display settings (header, header source,
// branch contact, BIR notice, footer) plus the preprinted-invoice print
// settings, stored as tenant preferences.
//
public class PrintoutTabViewModel : SettingsFormTab
{
    private readonly TenantSettingsSource _source;
    private readonly DeviceSettingsViewModel _device;

    public PrintoutTabViewModel(
        TenantSettingsSource source,
        DeviceSettingsViewModel device,
        System.Action<string, ToastSeverity> toast)
        : base(toast)
    {
        _source = source;
        _device = device;
        // When the form has no edits, newer settings replace it and MarkClean makes them the
        // baseline; when it has edits, the event is ignored.
        _source.Changed += s =>
        {
            if (!IsDirty) { Seed(s); MarkClean(); }
        };

        // The test print uses the offsets and VAT flag currently typed in, saved or not.
        AlignmentTestCommand = new RelayCommand(_ => PrintAlignmentTest());
    }

    public override string Title => "Printout";

    public override string SaveText => "Save Printout Settings";

    /// <summary>
    /// Seed maps any stored value other than exactly "company", including a missing one, to
    /// "branch".
    /// </summary>
    public IReadOnlyList<SettingsOption> HeaderSources { get; } = new[]
    {
        new SettingsOption("branch", "Branch name"),
        new SettingsOption("company", "Company name"),
    };

    public System.Windows.Input.ICommand AlignmentTestCommand { get; }

    private bool _docShowHeader;
    public bool DocShowHeader
    {
        get => _docShowHeader;
        set => SetField(ref _docShowHeader, value);
    }

    private string _headerSource = "branch";
    public string HeaderSource
    {
        get => _headerSource;
        set => SetField(ref _headerSource, value);
    }

    private bool _showBranchContact;
    public bool ShowBranchContact
    {
        get => _showBranchContact;
        set => SetField(ref _showBranchContact, value);
    }

    private bool _showBirNotice;
    public bool ShowBirNotice
    {
        get => _showBirNotice;
        set => SetField(ref _showBirNotice, value);
    }

    private string _docFooter = "";
    public string DocFooter
    {
        get => _docFooter;
        set => SetField(ref _docFooter, value);
    }

    private bool _preprintEnabled;
    public bool PreprintEnabled
    {
        get => _preprintEnabled;
        set => SetField(ref _preprintEnabled, value);
    }

    // True when the tenant has a preprinted-invoice template uploaded.
    public bool HasPreprintedInvoice { get; private set; }

    private bool _vatInclusive;
    public bool VatInclusive
    {
        get => _vatInclusive;
        set => SetField(ref _vatInclusive, value);
    }

    private string _offsetX = "0";
    public string OffsetX
    {
        get => _offsetX;
        // Editing either offset clears the error straight away; Validate recomputes it.
        set { if (SetField(ref _offsetX, value)) OffsetError = ""; }
    }

    private string _offsetY = "0";
    public string OffsetY
    {
        get => _offsetY;
        set { if (SetField(ref _offsetY, value)) OffsetError = ""; }
    }

    private string _offsetError = "";
    public string OffsetError
    {
        get => _offsetError;
        private set { if (SetProperty(ref _offsetError, value)) OnPropertyChanged(nameof(HasOffsetError)); }
    }

    public bool HasOffsetError => _offsetError.Length > 0;

    protected override Task LoadAsync() => LoadFromAsync(_source, Seed);

    private void Seed(TenantSettings s)
    {
        // The second argument to each reader is its fallback: header and BIR notice default on,
        // every other flag off.
        var api = s.ToApiTenant();
        _docShowHeader = api.PreferenceBool("document_show_header", true);
        _headerSource = api.PreferenceString("print_header_source") == "company" ? "company" : "branch";
        _showBranchContact = api.PreferenceBool("print_show_branch_contact", false);
        _showBirNotice = api.PreferenceBool("document_show_bir_notice", true);
        _docFooter = api.PreferenceString("document_footer") ?? "";
        // Comes from the settings object rather than a preference and is left out of Snapshot, so
        // it never affects dirtiness. It has no notification of its own; the blanket notification
        // below covers it.
        HasPreprintedInvoice = s.HasPreprintedInvoice;
        _preprintEnabled = api.PreferenceBool("invoice_preprint_enabled", false);
        _vatInclusive = api.PreferenceBool("invoice_preprint_vat_inclusive", false);
        // The stored text is kept verbatim, and a missing value becomes "0".
        _offsetX = api.PreferenceString("invoice_preprint_offset_x") ?? "0";
        _offsetY = api.PreferenceString("invoice_preprint_offset_y") ?? "0";
        OnPropertyChanged(string.Empty);
    }

    /// <summary>
    /// U+001F keeps adjacent values from merging, so "1","23" and "12","3" produce different
    /// snapshots.
    /// </summary>
    protected override string Snapshot()
        => string.Join("\u001F", _docShowHeader, _headerSource, _showBranchContact, _showBirNotice,
            _docFooter, _preprintEnabled, _vatInclusive, _offsetX, _offsetY);

    /// <summary>
    /// Unparseable text becomes 0, so "abc" passes Validate and is saved as 0.
    /// </summary>
    private static double Offset(string text) => TryParseDouble(text, out var n) ? n : 0;

    protected override bool Validate()
    {
        // One message covers both axes: 10 and -10 pass, while 10.5 or -11 on either axis fails.
        OffsetError = System.Math.Abs(Offset(OffsetX)) > 10 || System.Math.Abs(Offset(OffsetY)) > 10
            ? "Offsets must be between -10 and 10 mm."
            : "";
        return !HasOffsetError;
    }

    protected override async Task SaveCoreAsync()
    {
        // The offsets are sent as parsed numbers, not the typed text; header source is always
        // "branch" or "company".
        await _source.SaveAsync(new Dictionary<string, object?>
        {
            ["document_show_header"] = DocShowHeader,
            ["print_header_source"] = HeaderSource,
            ["print_show_branch_contact"] = ShowBranchContact,
            ["document_show_bir_notice"] = ShowBirNotice,
            ["document_footer"] = DocFooter,
            ["invoice_preprint_enabled"] = PreprintEnabled,
            ["invoice_preprint_vat_inclusive"] = VatInclusive,
            ["invoice_preprint_offset_x"] = Offset(OffsetX),
            ["invoice_preprint_offset_y"] = Offset(OffsetY),
        });
        // Shown only after SaveAsync completes without throwing.
        Toast("Settings saved.", ToastSeverity.Success);
    }

    /// <summary>
    /// Passes the parsed offsets (0 for unparseable text) straight to the calibration print without
    /// the ±10 check in Validate.
    /// </summary>
    private void PrintAlignmentTest()
        => _device.PrintCalibration(Offset(OffsetX), Offset(OffsetY), VatInclusive);
}
