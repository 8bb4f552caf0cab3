/*
 * Backs the device settings screen. At construction it loads the saved receipt-printer profiles
 * and the installed Windows printers. It then lets the operator add, edit, remove, test and assign
 * printers, toggle receipt and app options, choose the server, switch theme, print a calibration
 * page for pre-printed forms and check for updates. A printer edit happens on a detached
 * PrinterEditViewModel copy and reaches the shared settings only through CommitEdit, after which
 * Persist saves and makes every PrinterRowViewModel re-raise its properties. Rows call back into
 * the parent for POS/order assignment, so all assignment state lives in the settings object. The
 * update service's staged event is subscribed in the constructor and must be released with
 * Dispose.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Seldarix.Terminal.App.Services;
using Seldarix.Terminal.App.Theming;
using Seldarix.Terminal.Core.Printing;
using Api = Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.ViewModels;

public class DeviceSettingsViewModel : ViewModelBase
{
    private readonly ISettingsService _settings;
    private readonly IReceiptPrintService _printer;
    private readonly IPreprintedInvoicePrinter _formPrinter;
    private readonly IUpdateService _updates;
    /// <summary>
    /// Captured from the constructing thread, so this view model must be built on the UI thread for
    /// OnUpdateStaged's marshalling to land there.
    /// </summary>
    private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;
    /// <summary>
    /// Raised with every non-empty <see cref="StatusMessage"/>, so the view can pop it
    /// as a toast.
    /// </summary>
    public Action<string>? Notify;

    /// <summary>
    /// One row per saved profile, kept in step with _settings.Settings.Printers by hand: CommitEdit
    /// and Remove change both lists.
    /// </summary>
    public ObservableCollection<PrinterRowViewModel> Printers { get; } = new();
    /// <summary>
    /// Snapshot of installed printer names taken once at construction; a printer installed later
    /// appears only after the view model is rebuilt.
    /// </summary>
    public IReadOnlyList<string> WindowsPrinters { get; }

    // The pre-printed-form printer lives on its own rather than joining Printers:
    // that list is the receipt fleet — every profile there gets the POS/Order
    // assignment pickers, and the form printer needs neither.
    private string _formPrinterName;
    private PrinterEditViewModel? _editor;
    private string _statusMessage = "";

    public DeviceSettingsViewModel(
        ISettingsService settings,
        IReceiptPrintService printer,
        IPreprintedInvoicePrinter formPrinter,
        IUpdateService updates)
    {
        _settings = settings;
        _printer = printer;
        _formPrinter = formPrinter;
        _updates = updates;

        // A failing printer enumeration must not break the screen, so the list falls back to empty
        // and the error is shown. Notify is still null at this point because it can only be
        // assigned after construction, so this message reaches the view only through the
        // StatusMessage binding.
        try { WindowsPrinters = _printer.ListPrinters().ToArray(); }
        catch (Exception ex)
        {
            WindowsPrinters = Array.Empty<string>();
            StatusMessage = "Could not list Windows printers: " + ex.Message;
        }

        // Rows wrap the same profile instances the settings hold, so a committed edit to a profile
        // shows on its row once RefreshFromProfile runs.
        foreach (var p in _settings.Settings.Printers)
            Printers.Add(new PrinterRowViewModel(this, p));

        _formPrinterName = _settings.Settings.FormPrinterName;

        AddPrinterCommand = new RelayCommand(_ => BeginAdd());
        // The row commands receive the bound row as their parameter. The CanExecute predicate
        // disables them when no row is passed, and the cast expects a PrinterRowViewModel.
        EditPrinterCommand = new RelayCommand(row => BeginEdit((PrinterRowViewModel)row!), row => row is not null);
        RemovePrinterCommand = new RelayCommand(row => Remove((PrinterRowViewModel)row!), row => row is not null);
        TestPrintCommand = new RelayCommand(row => TestPrint((PrinterRowViewModel)row!), row => row is not null);
        SaveEditCommand = new RelayCommand(_ => CommitEdit());
        // Cancelling just drops the editor: it holds copies of the profile's fields, so nothing in
        // the settings has changed yet.
        CancelEditCommand = new RelayCommand(_ => Editor = null);
        PrintCalibrationCommand = new RelayCommand(_ => PrintCalibration());

        CheckForUpdatesCommand = new AsyncRelayCommand(_ => CheckForUpdatesAsync());
        RestartToInstallCommand = new RelayCommand(_ => _updates.ApplyAndRestart(), _ => IsUpdateReady);
        // The backing fields are set directly, so no change notification or command requery fires
        // before a view is bound. An update already staged shows as ready straight away.
        _isUpdateReady = _updates.IsUpdatePending;
        if (_isUpdateReady)
            _updateStatus = "Version " + _updates.StagedVersion + " is ready to install.";
        // Subscribed last, after the initial state has been read. The service's reference to this
        // handler keeps the view model reachable until Dispose removes it.
        _updates.UpdateStaged += OnUpdateStaged;
    }

    /// <summary>
    /// Call when the screen closes; otherwise the update service keeps invoking OnUpdateStaged on a
    /// discarded view model.
    /// </summary>
    public void Dispose() => _updates.UpdateStaged -= OnUpdateStaged;

    public ICommand AddPrinterCommand { get; }
    public ICommand EditPrinterCommand { get; }
    public ICommand RemovePrinterCommand { get; }
    public ICommand TestPrintCommand { get; }
    public ICommand SaveEditCommand { get; }
    public ICommand CancelEditCommand { get; }

    public ICommand PrintCalibrationCommand { get; }

    public bool HasPreprintedInvoice { get; set; }

    /// <summary>
    /// The Windows printer spooling the pre-printed forms. Persisted straight away on
    /// every change.
    /// </summary>
    public string FormPrinterName
    {
        get => _formPrinterName;
        set
        {
            // A false return means the value did not change, so nothing is saved. A null value is
            // stored in settings as an empty string.
            if (!SetProperty(ref _formPrinterName, value)) return;
            _settings.Settings.FormPrinterName = value ?? "";
            _settings.Save();
        }
    }

    /// <summary>
    /// Sends the fixed sample invoice with calibration: true, using whatever offsets are currently
    /// in settings. Any failure is caught and turned into a status message, so callers never see
    /// the exception.
    /// </summary>
    private void PrintCalibration()
    {
        try
        {
            var paper = _formPrinter.Print(SampleInvoice(), calibration: true);
            StatusMessage = "Calibration page sent — hold it against a real form over light. " +
                paper.Describe();
        }
        catch (Exception ex)
        {
            StatusMessage = "Calibration print failed: " + ex.Message;
        }
    }

    /// <summary>
    /// Prints the calibration page with <b>transient</b> offset/VAT-rule overrides,
    /// restoring whatever was set before once the page has gone.
    /// </summary>
    internal void PrintCalibration(double offsetX, double offsetY, bool vatInclusive)
    {
        // The overrides are written into the shared in-memory settings object without a Save, and
        // the saved values are swapped back in the finally block.
        var settings = _settings.Settings;
        var savedX = settings.InvoicePreprintOffsetX;
        var savedY = settings.InvoicePreprintOffsetY;
        var savedVat = settings.InvoicePreprintVatInclusive;
        settings.InvoicePreprintOffsetX = offsetX;
        settings.InvoicePreprintOffsetY = offsetY;
        settings.InvoicePreprintVatInclusive = vatInclusive;
        try
        {
            PrintCalibration();
        }
        finally
        {
            // Restored even when the job threw.
            settings.InvoicePreprintOffsetX = savedX;
            settings.InvoicePreprintOffsetY = savedY;
            settings.InvoicePreprintVatInclusive = savedVat;
        }
    }

    /// <summary>
    /// Realistic-shape sample for the calibration page, so the operator verifies the
    /// actual print area. A *fixed* sample, never a real invoice: the test print must
    /// reveal nothing of a live transaction.
    /// </summary>
    private static Api.Invoice SampleInvoice() => new()
    {
        InvoiceNo = "TEST",
        IssueDate = DateTime.Today,
        TaxAmount = 214.29m,
        DiscountAmount = 50m,
        Total = 2100m,
        Customer = new Api.Customer
        {
            CompanyName = "Sample Drugstore Inc.",
            Tin = "123-456-789-00000",
            Addresses =
            [
                new Api.CustomerAddress
                {
                    AddressLine1 = "123 Sample St.",
                    City = "Maramag",
                    State = "Bukidnon",
                    IsDefault = true
                }
            ]
        },
        Items =
        [
            new Api.InvoiceItem
            {
                // The four lines cover the tax cases: two taxed lines with no tax class, one
                // vat_exempt and one zero_rated. The totals agree: line totals 1250 + 535.71 + 50
                // + 100 = 1935.71, plus tax 150 + 64.29 = 214.29 gives 2150, and minus the 50
                // discount gives the 2100 Total. First line: 100 × 12.50 = 1250, and 150 is 12% of
                // that.
                Description = "Paracetamol 500mg Tablet",
                LotNumber = "L2401",
                ExpiryDate = new DateTime(2027, 5, 31),
                Quantity = 100,
                Unit = "pcs",
                UnitPrice = 12.50m,
                LineTotal = 1250.00m,
                TaxAmount = 150.00m
            },
            new Api.InvoiceItem
            {
                Description = "Amoxicillin 250mg Capsule",
                LotNumber = "L2402",
                ExpiryDate = new DateTime(2026, 11, 30),
                Quantity = 50,
                Unit = "pcs",
                UnitPrice = 10.71m,
                LineTotal = 535.71m,
                TaxAmount = 64.29m
            },
            new Api.InvoiceItem
            {
                Description = "VAT-Exempt Sample Item",
                LotNumber = "L2403",
                ExpiryDate = new DateTime(2027, 1, 31),
                Quantity = 10,
                Unit = "box",
                UnitPrice = 5.00m,
                LineTotal = 50.00m,
                Product = new Api.InvoiceItemProduct { TaxClass = "vat_exempt" }
            },
            new Api.InvoiceItem
            {
                Description = "Zero-Rated Sample Item",
                LotNumber = "L2404",
                ExpiryDate = new DateTime(2027, 3, 31),
                Quantity = 5,
                Unit = "pcs",
                UnitPrice = 20.00m,
                LineTotal = 100.00m,
                Product = new Api.InvoiceItemProduct { TaxClass = "zero_rated" }
            }
        ]
    };

    public PrinterEditViewModel? Editor
    {
        get => _editor;
        // IsEditorOpen is derived from Editor, so it is re-raised only when the editor really
        // changes.
        private set { if (SetProperty(ref _editor, value)) OnPropertyChanged(nameof(IsEditorOpen)); }
    }

    public bool IsEditorOpen => Editor is not null;

    public string StatusMessage
    {
        get => _statusMessage;
        private set
        {
            // Unlike the other setters, this one always raises PropertyChanged, even for repeated
            // text, so the same message can pop again. Clearing to empty updates the view without
            // a toast.
            _statusMessage = value;
            OnPropertyChanged();
            if (value.Length > 0) Notify?.Invoke(value);
        }
    }

    public string CurrentVersion => _updates.CurrentVersion;

    public ICommand CheckForUpdatesCommand { get; }
    public ICommand RestartToInstallCommand { get; }

    private bool _isChecking;
    public bool IsChecking
    {
        get => _isChecking;
        private set => SetProperty(ref _isChecking, value);
    }

    /// <summary>
    /// Starts empty; the constructor fills it only when an update was already staged.
    /// </summary>
    private string _updateStatus = "";
    /// <summary>
    /// One line, in plain words — "You're up to date." / "Version 1.2.3 is ready to install." /
    /// "Checking for updates…". Never a stack trace.
    /// </summary>
    public string UpdateStatus
    {
        get => _updateStatus;
        private set => SetProperty(ref _updateStatus, value);
    }

    private bool _isUpdateReady;
    /// <summary>Flipped by the background poller (via <see cref="IUpdateService.UpdateStaged"/>) or
    /// by "Check for updates" finding one — drives the "Restart to install" command.</summary>
    public bool IsUpdateReady
    {
        get => _isUpdateReady;
        private set
        {
            // Only on a real change is WPF's CommandManager asked to requery CanExecute, so
            // commands that rely on it, such as RestartToInstallCommand's IsUpdateReady predicate,
            // update without waiting for user input.
            if (SetProperty(ref _isUpdateReady, value))
                System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }
    }

    private async System.Threading.Tasks.Task CheckForUpdatesAsync()
    {
        // IsChecking brackets the await and is cleared in finally, so a check that throws still
        // ends the checking state.
        IsChecking = true;
        UpdateStatus = "Checking for updates…";
        try
        {
            var outcome = await _updates.CheckForUpdatesAsync();
            // Any outcome value not listed maps to an empty status.
            UpdateStatus = outcome switch
            {
                UpdateCheckOutcome.Staged => "Version " + _updates.StagedVersion + " downloaded and ready to install.",
                UpdateCheckOutcome.AlreadyCurrent => "You're up to date.",
                UpdateCheckOutcome.NotConfigured => "Automatic updates aren't configured for this build.",
                UpdateCheckOutcome.Failed => "Couldn't reach the update server. Check your connection and try again.",
                _ => "",
            };
            // The pending flag is ORed in, so a check that finds nothing new, or fails, never
            // hides an update the background poller already staged.
            IsUpdateReady = outcome == UpdateCheckOutcome.Staged || _updates.IsUpdatePending;
        }
        finally
        {
            IsChecking = false;
        }
    }

    private void OnUpdateStaged()
    {
        // The poller's callback may fire on a worker thread; marshal to the UI thread.
        _dispatcher.InvokeAsync(() =>
        {
            IsUpdateReady = true;
            // A status already set by a manual check is left alone; only an empty status gets the
            // ready message.
            if (string.IsNullOrEmpty(UpdateStatus))
                UpdateStatus = "Version " + _updates.StagedVersion + " is ready to install.";
        });
    }

    // --- Printer settings ----------------------------------------------------------

    /// <summary>
    /// Print the receipt automatically after each sale.
    /// </summary>
    public bool AutoPrintReceiptOnSale
    {
        get => _settings.Settings.AutoPrintReceiptOnSale;
        set
        {
            // This toggle and the ones after it compare first, so writing back the same value
            // neither saves nor notifies.
            if (_settings.Settings.AutoPrintReceiptOnSale == value) return;
            _settings.Settings.AutoPrintReceiptOnSale = value;
            _settings.Save();
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Ask "print the receipt?" after each POS sale, right after it's finalized.
    /// </summary>
    public bool AskPrinterAfterSale
    {
        get => _settings.Settings.AskPrinterAfterSale;
        set
        {
            if (_settings.Settings.AskPrinterAfterSale == value) return;
            _settings.Settings.AskPrinterAfterSale = value;
            _settings.Save();
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Print the store-settings header above the receipts — turn OFF once that header is
    /// pre-printed on the paper roll, or the same lines print twice.
    /// </summary>
    public bool ShowReceiptHeader
    {
        get => _settings.Settings.ShowReceiptHeader;
        set
        {
            if (_settings.Settings.ShowReceiptHeader == value) return;
            _settings.Settings.ShowReceiptHeader = value;
            _settings.Save();
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// After saving a purchase order, ask whether to print the store-settings header.
    /// <see cref="ShowReceiptHeader"/> stays the persistent default.
    /// </summary>
    public bool OfferOrderHeaderChoice
    {
        get => _settings.Settings.OfferOrderHeaderChoice;
        set
        {
            if (_settings.Settings.OfferOrderHeaderChoice == value) return;
            _settings.Settings.OfferOrderHeaderChoice = value;
            _settings.Save();
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// After a POS sale, ask whether to print the store-settings header.
    /// <see cref="ShowReceiptHeader"/> stays the persistent default.
    /// </summary>
    public bool OfferPosHeaderChoice
    {
        get => _settings.Settings.OfferPosHeaderChoice;
        set
        {
            if (_settings.Settings.OfferPosHeaderChoice == value) return;
            _settings.Settings.OfferPosHeaderChoice = value;
            _settings.Save();
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Always open the full Add Product dialog instead of the minimal quick-add for a known product.
    /// </summary>
    public bool AlwaysUseAdvancedAdd
    {
        get => _settings.Settings.AlwaysUseAdvancedAdd;
        set
        {
            if (_settings.Settings.AlwaysUseAdvancedAdd == value) return;
            _settings.Settings.AlwaysUseAdvancedAdd = value;
            _settings.Save();
            OnPropertyChanged();
        }
    }

    /// <summary>The main server is the source of truth. Persisted immediately — sign out and back in to connect.</summary>
    public bool IsMainServer
    {
        // Any ServerMode other than "local" in any casing, including an empty one, counts as main.
        get => !string.Equals(_settings.Settings.ServerMode, "local", StringComparison.OrdinalIgnoreCase);
        // A false value is ignored, so the pair behaves like radio buttons: only selecting one
        // option changes the mode.
        set { if (value) ApplyServerMode("main"); }
    }

    /// <summary>A local store server on the branch network.</summary>
    public bool IsLocalServer
    {
        get => string.Equals(_settings.Settings.ServerMode, "local", StringComparison.OrdinalIgnoreCase);
        set { if (value) ApplyServerMode("local"); }
    }

    public string MainServerUrl
    {
        get => _settings.Settings.MainServerUrl;
        set
        {
            if (_settings.Settings.MainServerUrl == value) return;
            // The URL goes through SetServer with the current mode and the other URL passed
            // unchanged, rather than a field write plus Save.
            _settings.SetServer(_settings.Settings.ServerMode, value, _settings.Settings.LocalServerUrl);
            OnPropertyChanged();
            NoteServerChange();
        }
    }

    public string LocalServerUrl
    {
        get => _settings.Settings.LocalServerUrl;
        set
        {
            if (_settings.Settings.LocalServerUrl == value) return;
            _settings.SetServer(_settings.Settings.ServerMode, _settings.Settings.MainServerUrl, value);
            OnPropertyChanged();
            NoteServerChange();
        }
    }

    private void ApplyServerMode(string mode)
    {
        // No equality check here, so re-selecting the current mode still calls SetServer and
        // repeats the status message. Both flags are raised because they derive from the same
        // ServerMode string.
        _settings.SetServer(mode, _settings.Settings.MainServerUrl, _settings.Settings.LocalServerUrl);
        OnPropertyChanged(nameof(IsMainServer));
        OnPropertyChanged(nameof(IsLocalServer));
        NoteServerChange();
    }

    /// <summary>
    /// Reads IsLocalServer after the change, so the message names the mode now in effect.
    /// </summary>
    private void NoteServerChange() =>
        StatusMessage = IsLocalServer
            ? "Set to the local store server — sign out and back in to connect."
            : "Set to the main server — sign out and back in to connect.";

    /// <summary>
    /// Dark mode. Toggling persists immediately and applies the theme, so the restyle
    /// is live.
    /// </summary>
    public bool IsDarkTheme
    {
        get => ThemeManager.IsDark(_settings.Settings.Theme);
        set
        {
            // Theme is stored as "dark" or "light". A matching stored string skips the save and
            // the re-apply.
            var theme = value ? "dark" : "light";
            if (_settings.Settings.Theme == theme) return;
            _settings.Settings.Theme = theme;
            _settings.Save();
            ThemeManager.Apply(value);
            OnPropertyChanged();
        }
    }

    // --- Commands ---------------------------------------------------------------------

    private void BeginAdd()
    {
        // Clearing the status raises no toast, since Notify fires only for non-empty text.
        StatusMessage = "";
        // A blank profile seeded with the global paper width. Its Id is whatever PrinterProfile
        // initializes it to, and that Id is what CommitEdit stores.
        Editor = new PrinterEditViewModel(new PrinterProfile { PaperWidth = _settings.Settings.PaperWidth }, isNew: true);
    }

    private void BeginEdit(PrinterRowViewModel row)
    {
        StatusMessage = "";
        // The editor copies the profile's fields, so changes stay off the live profile until
        // CommitEdit.
        Editor = new PrinterEditViewModel(row.Profile, isNew: false);
    }

    private void CommitEdit()
    {
        // Checks run in order and stop at the first failure, leaving the editor open with
        // ValidationError set.
        var editor = Editor;
        if (editor is null) return;

        // The trimmed label is what gets stored, so "  Front " saves as "Front".
        var label = editor.Label.Trim();
        if (label.Length == 0) { editor.ValidationError = "Give this printer a name."; return; }
        if (string.IsNullOrWhiteSpace(editor.WindowsPrinter)) { editor.ValidationError = "Pick the Windows printer to send to."; return; }

        // The profile being edited is excluded by Id, so saving an edit under its own name and
        // printer is not a clash. For example, renaming "front" to "Front" passes because the only
        // match is itself.
        var existing = _settings.Settings.Printers.Where(p => p.Id != editor.Id).ToList();
        // Case-insensitive: "Front" clashes with an existing "FRONT".
        if (existing.Any(p => string.Equals(p.Label, label, StringComparison.OrdinalIgnoreCase)))
        { editor.ValidationError = $"There's already a printer named \"{label}\"."; return; }

        // Two receipt profiles pointed at one physical printer would interleave their
        // output. Refuse with the occupant named, the same as label uniqueness above.
        var onThisPrinter = existing.FirstOrDefault(p =>
            string.Equals(p.WindowsPrinter, editor.WindowsPrinter, StringComparison.OrdinalIgnoreCase));
        if (onThisPrinter is not null)
        {
            editor.ValidationError = $"\"{onThisPrinter.Label}\" already prints to {onThisPrinter.WindowsPrinter}. " +
                "Edit that printer instead, or pick a different Windows printer.";
            return;
        }

        if (editor.IsNew)
        {
            var profile = new PrinterProfile
            {
                Id = editor.Id,
                Label = label,
                WindowsPrinter = editor.WindowsPrinter,
                PaperWidth = editor.PaperWidth,
                Mode = editor.Mode,
                DriverColumns = editor.DriverColumns,
                Layout = editor.Layout
            };
            // The settings list and the row collection receive the same new instance.
            _settings.Settings.Printers.Add(profile);
            Printers.Add(new PrinterRowViewModel(this, profile));
            // The first printer added takes every receipt assignment.
            if (_settings.Settings.Printers.Count == 1)
            {
                _settings.Settings.ReceiptPrinterId = profile.Id;
                _settings.Settings.PosReceiptPrinterId = profile.Id;
                _settings.Settings.OrderReceiptPrinterId = profile.Id;
            }
        }
        else
        {
            // Edits are copied back onto the stored instance, which the row also wraps, so
            // Persist's refresh shows them.
            var profile = _settings.Settings.Printers.First(p => p.Id == editor.Id);
            profile.Label = label;
            profile.WindowsPrinter = editor.WindowsPrinter;
            profile.PaperWidth = editor.PaperWidth;
            profile.Mode = editor.Mode;
            profile.DriverColumns = editor.DriverColumns;
            profile.Layout = editor.Layout;
        }

        Editor = null;
        Persist();
    }

    private void Remove(PrinterRowViewModel row)
    {
        // Removed from settings by Id and from the view collection by row instance.
        _settings.Settings.Printers.RemoveAll(p => p.Id == row.Profile.Id);
        Printers.Remove(row);
        // Assignments that pointed at the removed printer move to the sole remaining
        // printer, or are blanked when none or several remain.
        var settings = _settings.Settings;
        // Example: with A, B and C, removing B blanks B's assignments because two printers remain;
        // with only A and B, removing B moves them to A.
        var fallback = settings.Printers.Count == 1 ? settings.Printers[0].Id : "";
        if (settings.ReceiptPrinterId == row.Profile.Id) settings.ReceiptPrinterId = fallback;
        if (settings.PosReceiptPrinterId == row.Profile.Id) settings.PosReceiptPrinterId = fallback;
        if (settings.OrderReceiptPrinterId == row.Profile.Id) settings.OrderReceiptPrinterId = fallback;
        // An editor open on the removed profile is closed as well.
        if (Editor?.Id == row.Profile.Id) Editor = null;
        Persist();
    }

    private void TestPrint(PrinterRowViewModel row)
    {
        try
        {
            // Errors from the print service become a status message and toast instead of
            // propagating.
            _printer.PrintTestPage(row.Profile);
            StatusMessage = "Test page sent to " + row.Profile.Label + ".";
        }
        catch (Exception ex)
        {
            StatusMessage = "Test print failed: " + ex.Message;
        }
    }

    // --- POS receipt printer assignment (called from a row's radio box) -----------

    internal void SelectForPos(PrinterRowViewModel row)
    {
        // Re-selecting the current printer returns before saving.
        if (_settings.Settings.PosReceiptPrinterId == row.Profile.Id) return;
        // Stamp the DEDICATED POS assignment, not the shared one: a terminal's POS
        // and order printers are chosen independently.
        _settings.Settings.PosReceiptPrinterId = row.Profile.Id;
        Persist();
    }

    internal void SelectForOrder(PrinterRowViewModel row)
    {
        if (_settings.Settings.OrderReceiptPrinterId == row.Profile.Id) return;
        _settings.Settings.OrderReceiptPrinterId = row.Profile.Id;
        Persist();
    }

    /// <summary>
    /// Compares against the profile the settings service resolves for each role rather than the raw
    /// Id fields; a null result matches no row.
    /// </summary>
    internal bool IsPosPrinter(PrinterProfile profile) => _settings.PosReceiptPrinter?.Id == profile.Id;
    internal bool IsOrderPrinter(PrinterProfile profile) => _settings.OrderReceiptPrinter?.Id == profile.Id;

    private void Persist()
    {
        // Saves first, then re-raises every row's properties, because each row's radio state
        // depends on the shared assignment Ids rather than on anything the row holds.
        _settings.Save();
        foreach (var row in Printers) row.RefreshFromProfile();
    }
}

/// <summary>One row of the printer list. Mutations go through the parent VM's Persist() so the radio-box chips update too.</summary>
public class PrinterRowViewModel : ViewModelBase
{
    /// <summary>
    /// Assignment state is read and written through the parent, never stored in the row.
    /// </summary>
    private readonly DeviceSettingsViewModel _parent;

    public PrinterRowViewModel(DeviceSettingsViewModel parent, PrinterProfile profile)
    {
        _parent = parent;
        Profile = profile;
    }

    public PrinterProfile Profile { get; }
    public string Label => Profile.Label;
    /// <summary>
    /// Example: a Driver profile with the Compact layout and 48 columns on printer P reads "P · 48
    /// cols · Standard".
    /// </summary>
    public string Summary =>
        $"{Profile.WindowsPrinter} · {WidthLabel} · {ModeLabel}";

    /// <summary>
    /// Any mode other than EscPos shows as "Standard".
    /// </summary>
    public string ModeLabel => Profile.Mode == PrintMode.EscPos ? "ESC/POS" : "Standard";

    /// <summary>
    /// Driver profiles show "Full page" or, for any other layout, their column count. All other
    /// modes show the paper width string.
    /// </summary>
    private string WidthLabel =>
        Profile.Mode == PrintMode.Driver
            ? (Profile.Layout == DriverLayout.FullPage ? "Full page" : $"{Profile.DriverColumns} cols")
            : Profile.PaperWidth;

    public bool IsPosReceiptPrinter
    {
        get => _parent.IsPosPrinter(Profile);
        // False is ignored, so only checking this row's radio changes the assignment.
        set { if (value) _parent.SelectForPos(this); }
    }

    public bool IsOrderReceiptPrinter
    {
        get => _parent.IsOrderPrinter(Profile);
        set { if (value) _parent.SelectForOrder(this); }
    }

    internal void RefreshFromProfile()
    {
        // Every one of these is computed from Profile or from the parent's settings and never
        // raises on its own, so this is how the row picks up changes.
        OnPropertyChanged(nameof(Label));
        OnPropertyChanged(nameof(Summary));
        OnPropertyChanged(nameof(ModeLabel));
        OnPropertyChanged(nameof(IsPosReceiptPrinter));
        OnPropertyChanged(nameof(IsOrderReceiptPrinter));
    }
}

/// <summary>The Add/Edit printer panel. Plain observable mutators so the UI just binds to it.</summary>
public class PrinterEditViewModel : ViewModelBase
{
    public PrinterEditViewModel(PrinterProfile profile, bool isNew)
    {
        // The fields are copied from the profile, so the panel never writes back to it; CommitEdit
        // does that.
        Id = profile.Id;
        IsNew = isNew;
        _label = profile.Label;
        _windowsPrinter = profile.WindowsPrinter;
        _paperWidth = profile.PaperWidth;
        _mode = profile.Mode;
        _driverColumns = profile.DriverColumns;
        _layout = profile.Layout;
        // A non-empty incoming label counts as typed, so picking another printer while editing
        // won't overwrite it.
        _labelIsUserTyped = _label.Length > 0;
    }

    public string Id { get; }
    public bool IsNew { get; }
    public string Title => IsNew ? "Add printer" : "Edit printer";

    /// <summary>
    /// Fixed choices offered for DriverColumns; the stored value is not checked against them.
    /// </summary>
    public IReadOnlyList<int> DriverColumnOptions { get; } = new[] { 32, 40, 48, 64, 80 };

    private PrintMode _mode;
    public PrintMode Mode
    {
        get => _mode;
        private set
        {
            // The setter is private: the view changes Mode through the IsEscPosMode/IsDriverMode
            // pair, and every dependent flag, including ShowDriverColumns, is re-raised.
            if (!SetProperty(ref _mode, value)) return;
            OnPropertyChanged(nameof(IsEscPosMode));
            OnPropertyChanged(nameof(IsDriverMode));
            OnPropertyChanged(nameof(ShowDriverColumns));
        }
    }
    /// <summary>
    /// Setting false is ignored, so only selecting an option switches the mode; the layout pair
    /// below works the same way.
    /// </summary>
    public bool IsEscPosMode { get => Mode == PrintMode.EscPos; set { if (value) Mode = PrintMode.EscPos; } }
    public bool IsDriverMode { get => Mode == PrintMode.Driver; set { if (value) Mode = PrintMode.Driver; } }

    private DriverLayout _layout;
    public DriverLayout Layout
    {
        get => _layout;
        private set
        {
            if (!SetProperty(ref _layout, value)) return;
            OnPropertyChanged(nameof(IsCompactLayout));
            OnPropertyChanged(nameof(IsFullPageLayout));
            OnPropertyChanged(nameof(ShowDriverColumns));
        }
    }
    public bool IsCompactLayout { get => Layout == DriverLayout.Compact; set { if (value) Layout = DriverLayout.Compact; } }
    public bool IsFullPageLayout { get => Layout == DriverLayout.FullPage; set { if (value) Layout = DriverLayout.FullPage; } }
    /// <summary>
    /// The column count applies only to Driver mode with the Compact layout, so both the Mode and
    /// Layout setters re-raise this flag.
    /// </summary>
    public bool ShowDriverColumns => IsDriverMode && IsCompactLayout;

    private bool _labelIsUserTyped;
    private string _label;
    public string Label
    {
        get => _label;
        set
        {
            if (!SetProperty(ref _label, value)) return;
            // Any change clears the previous validation error.
            ValidationError = "";
            // Clearing the label back to blank or spaces turns mirroring from WindowsPrinter back
            // on.
            _labelIsUserTyped = value.Trim().Length > 0;
        }
    }

    private string _windowsPrinter;
    public string WindowsPrinter
    {
        get => _windowsPrinter;
        set
        {
            if (!SetProperty(ref _windowsPrinter, value)) return;
            ValidationError = "";
            // Mirror the Windows printer name onto the friendly label until the
            // operator has typed their own.
            if (_labelIsUserTyped || string.IsNullOrWhiteSpace(value)) return;
            // Writes the field under Label's name instead of going through the Label setter, so a
            // mirrored name does not count as typed. Example: choosing "P1" then "P2" leaves Label
            // as "P2"; typing "Front" and then choosing "P3" keeps "Front".
            SetProperty(ref _label, value, nameof(Label));
        }
    }

    private string _paperWidth;
    public string PaperWidth { get => _paperWidth; set => SetProperty(ref _paperWidth, value); }

    private int _driverColumns;
    public int DriverColumns { get => _driverColumns; set => SetProperty(ref _driverColumns, value); }

    private string _validationError = "";
    public string ValidationError { get => _validationError; set => SetProperty(ref _validationError, value); }
}
