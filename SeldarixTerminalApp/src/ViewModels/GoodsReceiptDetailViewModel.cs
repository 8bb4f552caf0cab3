/*
 * Loads one goods receipt by id through the API client and turns it into the display strings and
 * observable collections for the header, the two-step track, the info facts, the received-line
 * rows and the timeline. InitializeAsync has to run after construction. Until it finishes,
 * IsLoading stays true and HasContent stays false. Confirm and Delete open a
 * ConfirmDialogViewModel through ActiveDialog, and the dialog's callbacks start the API call. A
 * successful confirm reloads the receipt and shows a toast that a DispatcherTimer clears after
 * four seconds, while a successful delete hands its message to the Deleted callback.
 * GoodsReceiptItemRow turns each received line into table cell text, including expiry warnings.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using Seldarix.Terminal.App.Controls;
using Seldarix.Terminal.Core.Api;
using Seldarix.Terminal.Core.Formatting;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// One goods receipt: the stock that actually came in on a purchase, confirmed to
/// update inventory. Mirrors the web goods-receipt view: a header (goods-in icon,
/// number, DRAFT / CONFIRMED badge, created meta, Edit / Confirm / Delete), an info
/// strip (supplier, received date, receiving warehouse, reference), then the received-
/// line table. A confirmed receipt is read-only; only a draft can be edited, confirmed
/// (which receives the items into stock) or deleted.
/// </summary>
public sealed class GoodsReceiptDetailViewModel : ViewModelBase, IDialogHost
{
    private readonly SeldarixApiClient _api;
    private readonly ApiUser _user;
    private readonly string _receiptId;
    /// <summary>
    /// Set only after Populate succeeds and never reset, so a later failed reload hides the content
    /// through HasLoadError instead.
    /// </summary>
    private bool _loaded;

    public ObservableCollection<OrderTrackStep> Steps { get; } = new();
    public ObservableCollection<OrderFact> Facts { get; } = new();
    public ObservableCollection<GoodsReceiptItemRow> Items { get; } = new();
    public ObservableCollection<BatchTimelineEvent> Timeline { get; } = new();

    /// <summary>
    /// Starts true so the view shows its loading state before InitializeAsync has run.
    /// </summary>
    public bool IsLoading { get; private set; } = true;
    public string LoadError { get; private set; } = "";

    public string ReceiptNo { get; private set; } = "";
    public string SubtitleText { get; private set; } = "";
    /// <summary>
    /// The amber/Draft defaults describe a draft until Populate replaces them with the loaded
    /// status.
    /// </summary>
    public string StatusToken { get; private set; } = "amber";
    public string StatusLabel { get; private set; } = "Draft";

    public string NotesText { get; private set; } = "";
    public string SubtotalText { get; private set; } = "";
    public string TaxText { get; private set; } = "";
    public string TotalText { get; private set; } = "";

    /// <summary>
    /// Plain delegates the host assigns; when left null, the Back and Edit commands do nothing.
    /// </summary>
    public System.Action? BackRequested;
    public System.Action<string>? EditRequested;
    /// <summary>Fires with a toast message once the receipt is deleted.</summary>
    public System.Action<string>? Deleted;

    public ICommand BackCommand { get; }
    public ICommand EditCommand { get; }
    public ICommand ConfirmCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand SelectTabCommand { get; }

    public ObservableCollection<OrderTab> Tabs { get; }

    public bool HasLoadError => LoadError.Length > 0;
    public bool HasContent => !IsLoading && !HasLoadError && _loaded;

    /// <summary>True while still a draft — the only state that may be edited, confirmed or
    /// deleted.</summary>
    public bool IsDraft { get; private set; }

    /// <summary>A confirmed receipt is final; drafts may be confirmed if the user holds
    /// the permission.</summary>
    public bool CanReceive => IsDraft && _user.HasPermission("inventory.receive");

    /// <summary>
    /// Computed in Populate from the loaded lines; it stays false until a receipt has been loaded.
    /// </summary>
    public bool HasVariants { get; private set; }

    /// <summary>Hides the variant column when the receipt has no variants.</summary>
    public GridLength VariantColWidth => HasVariants ? new(100) : new(0);

    /// <summary>Unit cost and line-total columns are cost-sensitive — tenant admins only.</summary>
    public bool ShowCost => _user.IsTenantAdmin;

    public bool HasNotes => NotesText.Length > 0;
    /// <summary>
    /// True only when TaxAmount is above zero, so a zero or negative tax hides the tax row.
    /// </summary>
    public bool HasTax { get; private set; }

    public GoodsReceiptDetailViewModel(SeldarixApiClient api, ApiUser user, string receiptId)
    {
        _api = api;
        _user = user;
        _receiptId = receiptId;
        BackCommand = new RelayCommand(_ => BackRequested?.Invoke());
        // Edit, Confirm and Delete all use CanReceive, so Edit also needs the inventory.receive
        // permission. Their enabled state is re-read when InitializeAsync calls
        // InvalidateRequerySuggested.
        EditCommand = new RelayCommand(_ => EditRequested?.Invoke(_receiptId), _ => CanReceive);
        ConfirmCommand = new RelayCommand(_ => AskConfirm(), _ => CanReceive);
        DeleteCommand = new RelayCommand(_ => AskDelete(), _ => CanReceive);
        // Does nothing on purpose: there is only the single Items tab, so there is nothing to
        // switch to.
        SelectTabCommand = new RelayCommand(_ => { }); // single (Items) tab
        Tabs = new ObservableCollection<OrderTab>
        {
            new("items", "Items") { IsSelected = true },
        };
    }

    /// <summary>Loads the receipt and its received lines from the API.</summary>
    public async Task InitializeAsync()
    {
        IsLoading = true;
        LoadError = "";
        // An empty property name is the INotifyPropertyChanged way of marking every property
        // changed, so the plain auto-properties set here refresh without separate notifications.
        OnPropertyChanged(string.Empty);
        try
        {
            // _loaded is set only when both the fetch and Populate complete without throwing.
            Populate(await _api.GetGoodsReceiptAsync(_receiptId));
            _loaded = true;
        }
        catch (SeldarixApiException ex)
        {
            // API errors show their own message. Any other failure, such as a network fault, gets
            // the generic text below.
            LoadError = ex.Message;
        }
        catch (Exception)
        {
            LoadError = "Couldn't load the goods receipt. Check the connection and try again.";
        }
        finally
        {
            IsLoading = false;
            OnPropertyChanged(string.Empty);
            // IsDraft may have changed, so the commands' CanExecute checks must run again to
            // enable or disable the buttons.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    private void Populate(GoodsReceipt r)
    {
        IsDraft = !r.IsConfirmed;
        // A blank or whitespace receipt number falls back to the heading "Goods Receipt".
        ReceiptNo = string.IsNullOrWhiteSpace(r.ReceiptNo) ? "Goods Receipt" : r.ReceiptNo!;
        StatusToken = r.IsConfirmed ? "green" : "amber";
        StatusLabel = r.IsConfirmed ? "Confirmed" : "Draft";

        string createdBy = r.CreatedBy?.FullName ?? "";
        string confirmedBy = r.ConfirmedBy?.FullName ?? "";
        // For example, "Created by <name> · <date time>", or "Created · <date time>" when the
        // creator has no name.
        SubtitleText = "Created" + (createdBy.Length > 0 ? " by " + createdBy : "") + " · " +
                       DateFmt.DateTime(r.CreatedAt, "—");

        Steps.Clear();
        Steps.Add(new OrderTrackStep("Drafted",
            DateFmt.Date(r.CreatedAt, "—"), "done"));
        // A draft shows this step as current with "Awaiting confirmation". A confirmed receipt
        // shows its confirm date, or an empty detail when ConfirmedAt has no value.
        Steps.Add(new OrderTrackStep("Received into stock",
            r.IsConfirmed ? DateFmt.Date(r.ConfirmedAt, "") : "Awaiting confirmation",
            r.IsConfirmed ? "done" : "current"));

        Facts.Clear();
        // Or trims the value or shows a dash when it is blank. The contact and warehouse sub-lines
        // fall back to empty text instead.
        Facts.Add(new OrderFact("SUPPLIER", Or(r.SupplierName), r.SupplierContact?.Trim() ?? ""));
        Facts.Add(new OrderFact("RECEIVED", DateFmt.Date(r.ReceivedDate, "—"), ""));
        Facts.Add(new OrderFact("BRANCH", Or(r.Branch?.Name), r.Warehouse?.Name ?? ""));
        Facts.Add(new OrderFact("REFERENCE NO.", Or(r.ReferenceNo), ""));

        Items.Clear();
        // Computed before the rows are built, because every row needs the same flag to size its
        // variant column.
        HasVariants = r.Items.Any(i => !string.IsNullOrWhiteSpace(i.Variant?.Name));
        foreach (GoodsReceiptItem it in r.Items)
            Items.Add(new GoodsReceiptItemRow(it, HasVariants));
        // Two spaces separate the label and the count, for example "Items  3".
        Tabs[0].Title = $"Items  {Items.Count}";

        Timeline.Clear();
        Timeline.Add(new BatchTimelineEvent("Created",
            Join(createdBy.Length > 0 ? "by " + createdBy : "",
                 DateFmt.DateTime(r.CreatedAt, "—")), "normal"));
        // Join drops empty parts, so a confirmed receipt with no confirmer name and no ConfirmedAt
        // gets an empty detail.
        Timeline.Add(r.IsConfirmed
            ? new BatchTimelineEvent("Confirmed — stock updated",
                Join(confirmedBy.Length > 0 ? "by " + confirmedBy : "",
                     r.ConfirmedAt is null ? "" : DateFmt.DateTime(r.ConfirmedAt, "—")), "normal")
            : new BatchTimelineEvent("Confirmation", "Awaiting confirmation", "future"));

        NotesText = r.Notes?.Trim() ?? "";
        HasTax = r.TaxAmount > 0;
        SubtotalText = Money(r.Subtotal);
        TaxText = Money(r.TaxAmount);
        TotalText = Money(r.TotalAmount);
    }

    /// <summary>
    /// Example: "  ACME " becomes "ACME", while null, "" or "   " become "—".
    /// </summary>
    private static string Or(string? s) => string.IsNullOrWhiteSpace(s) ? "—" : s.Trim();

    /// <summary>
    /// Example: Join("", "date") gives "date", and Join("by A", "date") gives "by A · date".
    /// </summary>
    private static string Join(params string[] parts) =>
        string.Join(" · ", parts.Where(p => p.Length > 0));

    /// <summary>
    /// Invariant N2 always uses a comma for thousands and two decimals, for example 1234.5 becomes
    /// "₱1,234.50". The item rows reuse this formatter.
    /// </summary>
    internal static string Money(decimal n) => "₱" + n.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);

    // ---------- IDialogHost ----------

    private object? _activeDialog;
    public object? ActiveDialog { get => _activeDialog; private set => SetProperty(ref _activeDialog, value); }

    private void AskConfirm()
    {
        var dialog = new ConfirmDialogViewModel
        {
            Title = "Confirm goods receipt?",
            Message = "Receipt " + ReceiptNo + " will update inventory with its received items. This can't be undone.",
            ConfirmLabel = "Confirm & update stock",
        };
        // Cancel only closes the dialog. Confirm starts ConfirmAsync without awaiting it, and that
        // method catches its own errors and shows them in the dialog.
        dialog.Cancel = () => ActiveDialog = null;
        dialog.Confirm = () => _ = ConfirmAsync(dialog);
        ActiveDialog = dialog;
    }

    private async Task ConfirmAsync(ConfirmDialogViewModel dialog)
    {
        // Busy covers the request. On failure the dialog stays open with the error so the user can
        // try again or cancel.
        dialog.IsBusy = true;
        dialog.ErrorMessage = "";
        try
        {
            await _api.ConfirmGoodsReceiptAsync(_receiptId);
            // The dialog closes before the reload. InitializeAsync catches its own failures, so
            // the toast still appears, using ReceiptNo as it stands after the reload.
            ActiveDialog = null;
            await InitializeAsync();
            ShowToast("Receipt " + ReceiptNo + " confirmed — stock updated", ToastSeverity.Success);
        }
        catch (SeldarixApiException ex) { dialog.ErrorMessage = ex.Message; }
        catch (Exception) { dialog.ErrorMessage = "Couldn't confirm the receipt. Try again."; }
        finally { dialog.IsBusy = false; }
    }

    private void AskDelete()
    {
        var dialog = new ConfirmDialogViewModel
        {
            Title = "Delete draft receipt?",
            Message = "Receipt " + ReceiptNo + " will be permanently removed. This can't be undone.",
            ConfirmLabel = "Delete",
            Destructive = true,
        };
        dialog.Cancel = () => ActiveDialog = null;
        dialog.Confirm = () => _ = DeleteAsync(dialog);
        ActiveDialog = dialog;
    }

    private async Task DeleteAsync(ConfirmDialogViewModel dialog)
    {
        dialog.IsBusy = true;
        dialog.ErrorMessage = "";
        try
        {
            await _api.DeleteGoodsReceiptAsync(_receiptId);
            ActiveDialog = null;
            // No reload happens here, because the receipt no longer exists. The host decides what
            // to show next from the message.
            Deleted?.Invoke("Receipt " + ReceiptNo + " deleted");
        }
        catch (SeldarixApiException ex) { dialog.ErrorMessage = ex.Message; }
        catch (Exception) { dialog.ErrorMessage = "Couldn't delete the receipt. Try again."; }
        finally { dialog.IsBusy = false; }
    }

    // ---------- Toast ----------

    private string _toastMessage = "";
    public string ToastMessage { get => _toastMessage; set => SetProperty(ref _toastMessage, value); }

    private ToastSeverity _toastSeverity = ToastSeverity.Info;
    public ToastSeverity ToastSeverity { get => _toastSeverity; private set => SetProperty(ref _toastSeverity, value); }

    private System.Windows.Threading.DispatcherTimer? _toastTimer;

    private void ShowToast(string message, ToastSeverity severity)
    {
        ToastSeverity = severity;
        ToastMessage = message;
        // Created on the first toast and reused for every later toast.
        _toastTimer ??= new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        // Removing the handler before adding it keeps exactly one subscription, however many
        // toasts are shown.
        _toastTimer.Tick -= OnToastTick;
        _toastTimer.Tick += OnToastTick;
        // Stopping and then starting again restarts the four-second countdown, so a new toast
        // always gets the full time.
        _toastTimer.Stop();
        _toastTimer.Start();
    }

    private void OnToastTick(object? sender, EventArgs e)
    {
        // Stopping the timer makes each toast clear once instead of ticking every four seconds.
        _toastTimer?.Stop();
        ToastMessage = "";
    }
}

/// <summary>
/// One received line on the Items tab. Mirrors the web receipt table: the variant column
/// hides when the receipt has no variants; lot/expiry stay, and the expiry cell flags
/// expired or soon-to-expire dates.
/// </summary>
public sealed class GoodsReceiptItemRow
{
    /// <summary>Dates within this many days (and past) get a warning tone.</summary>
    private const int ExpiringSoonDays = 90;

    public GoodsReceiptItemRow(GoodsReceiptItem it, bool hasVariants)
    {
        HasVariants = hasVariants;
        VariantColWidth = new GridLength(hasVariants ? 100 : 0);
        // Falls back from the product name to the line description, then to a dash.
        ProductName = it.Product?.Name ?? it.Description ?? "—";
        ProductSku = it.Product?.Sku ?? "";
        HasProductSku = ProductSku.Length > 0;
        VariantText = string.IsNullOrWhiteSpace(it.Variant?.Name) ? "—" : it.Variant!.Name!;
        LotText = string.IsNullOrWhiteSpace(it.LotNumber) ? "—" : it.LotNumber!;
        ExpiryTone = "normal";
        if (it.ExpiryDate is { } exp)
        {
            // Both sides are dates at midnight, so the difference is a whole number of days. An
            // expiry today gives 0 and shows "· 0d" in amber. Yesterday gives -1 and shows "·
            // expired" in red. A date 91 or more days away keeps the plain date and the normal
            // tone.
            int days = (int)Math.Ceiling((exp.Date - DateTime.Today).TotalDays);
            ExpiryText = DateFmt.Date(exp);
            if (days < 0) { ExpiryText += " · expired"; ExpiryTone = "red"; }
            else if (days <= ExpiringSoonDays) { ExpiryText += $" · {days}d"; ExpiryTone = "amber"; }
        }
        else ExpiryText = "—";
        // SKU/barcode column: the item's own barcode — else the product barcode/SKU falls back.
        SkuText = !string.IsNullOrWhiteSpace(it.Barcode) ? it.Barcode
            : !string.IsNullOrWhiteSpace(it.Product?.Barcode) ? it.Product!.Barcode
            : string.IsNullOrWhiteSpace(it.Sku) ? ProductSku : it.Sku!;
        // Barcode sub-line — only when the item carries its own barcode.
        BarcodeText = it.Barcode ?? "";
        // SkuText can still be empty when the item barcode, product barcode, item SKU and product
        // SKU are all blank. In that case the whole cell hides.
        HasSkuBarcode = SkuText.Length > 0 || BarcodeText.Length > 0;
        // Example: 1500.25 with unit " pcs " becomes "1,500.25 pcs", and 12 with no unit becomes
        // "12". Up to four decimals are kept.
        QtyText = it.Quantity.ToString("#,##0.####", System.Globalization.CultureInfo.InvariantCulture) +
                   (string.IsNullOrWhiteSpace(it.Unit) ? "" : " " + it.Unit!.Trim());
        // The cost cells are always filled in. Whether they are shown is decided by ShowCost on
        // the parent view model.
        UnitCostText = GoodsReceiptDetailViewModel.Money(it.UnitCost);
        LineTotalText = GoodsReceiptDetailViewModel.Money(it.LineTotal);
    }

    public string ProductName { get; }
    public string ProductSku { get; }
    public bool HasProductSku { get; }
    public bool HasVariants { get; }
    public GridLength VariantColWidth { get; }
    public string VariantText { get; }
    public string LotText { get; }
    public string ExpiryText { get; }
    public string ExpiryTone { get; }
    public string SkuText { get; }
    public string BarcodeText { get; }
    public bool HasSkuBarcode { get; }
    public string QtyText { get; }
    public string UnitCostText { get; }
    public string LineTotalText { get; }
}
