/*
 * Shows one order and drives its actions. The wrapped TransactionDetailViewModel (Core) loads the
 * order. When Core reports detail content, RebuildAsync copies the order into display properties,
 * fetches returns and a credit check in parallel, then ApplyDerived builds return rows, tab
 * titles, the credit bar and the primary action. Every action (confirm, cancel, reject or approve
 * a return, generate an invoice, collect a payment) calls the API, invokes Refresh and reloads,
 * which re-enters that same path. Dialogs surface through ActiveDialog, and a toast timer clears
 * outcome messages.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Seldarix.Terminal.App.Controls;
using Seldarix.Terminal.App.Services;
using Seldarix.Terminal.Core.Api;
using Seldarix.Terminal.Core.Printing;
using RelayCommand = Seldarix.Terminal.App.Controls.RelayCommand;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// ActiveDialog is what the view binds to for modal content; this view model's own dialogs take
/// precedence over Core's.
/// </summary>
public sealed class OrderDetailViewModel : ViewModelBase, IDialogHost
{
    private readonly SeldarixApiClient _api;
    private readonly ApiUser _user;
    private readonly ISettingsService _settings;
    private readonly IPaymentReceiptPrinter _paymentPrinter;
    private readonly string _orderId;
    /// <summary>
    /// Bumped by every RebuildAsync so that only the newest rebuild runs ApplyDerived after its
    /// loads finish.
    /// </summary>
    private int _rebuildVersion;
    /// <summary>
    /// Replaced by each LoadReturnsAsync and emptied when that load fails; ApplyDerived reads it to
    /// build ReturnRows and the pending-approval text.
    /// </summary>
    private List<OrderReturnRecord> _returns = [];

    public System.Action BackRequested;
    public System.Action<string> CustomerRequested;
    /// <summary>
    /// Invoked after every successful mutation and after Core's own refresh, so the host can update
    /// whatever else it shows.
    /// </summary>
    public System.Action Refresh;

    public OrderDetailViewModel(SeldarixApiClient api, ApiUser user, string orderId, string referenceNo,
        ISettingsService settings, IReceiptPrintService salesPrinter, IDeliveryReceiptPrinter deliveryPrinter,
        IPreprintedInvoicePrinter formPrinter, IPaymentReceiptPrinter paymentPrinter)
    {
        _api = api;
        _user = user;
        _settings = settings;
        _paymentPrinter = paymentPrinter;
        _orderId = orderId;
        // "Order" doubles as a placeholder; InitializeAsync sends no reference number while
        // OrderNo still equals it.
        OrderNo = string.IsNullOrWhiteSpace(referenceNo) ? "Order" : referenceNo;
        // Core's refresh reloads this screen without awaiting, then forwards to this view model's
        // Refresh.
        Core = new TransactionDetailViewModel(api, user, salesPrinter, deliveryPrinter, formPrinter, settings)
        {
            Refresh = () =>
            {
                _ = ReloadAsync();
                Refresh?.Invoke();
            }
        };
        // Core's dialogs appear through this view model's ActiveDialog, so a change there must be
        // re-announced here.
        Core.ActiveDialogChanged += () => OnPropertyChanged(nameof(ActiveDialog));
        Core.PropertyChanged += OnCorePropertyChanged;

        Tabs = new ObservableCollection<OrderTab>
        {
            new("items", "Items"),
            new("invoices", "Invoices"),
            new("returns", "Returns"),
            new("payments", "Payments")
        };
        // The Is*Tab properties read Tabs by position, so this order (items, invoices, returns,
        // payments) must not change.
        Tabs[0].IsSelected = true;

        BackCommand    = new RelayCommand(_ => BackRequested?.Invoke());
        SelectTabCommand = new RelayCommand(p => SelectTab(p as OrderTab));
        // Can-execute depends on PrimaryEnabled and IsBusy; ApplyDerived and SetBusy call
        // InvalidateRequerySuggested so the button state follows them.
        PrimaryCommand = new RelayCommand(_ => RunPrimary(), _ => PrimaryEnabled && !IsBusy);
        CancelOrderCommand = new RelayCommand(_ => OpenCancel(), _ => CanCancel && !IsBusy);
        // Execute re-checks CanOpenCustomer because the command can still be invoked after the
        // customer id or permission has changed.
        OpenCustomerCommand = new RelayCommand(_ => { if (CanOpenCustomer) CustomerRequested?.Invoke(CustomerId); }, _ => CanOpenCustomer);
        // Looks the tab up by key; First throws if no tab has the key "returns".
        ReviewReturnCommand = new RelayCommand(_ => SelectTab(Tabs.First(t => t.Key == "returns")));
    }

    public TransactionDetailViewModel Core { get; }

    public ICommand BackCommand { get; }
    public ICommand SelectTabCommand { get; }
    public ICommand PrimaryCommand { get; }
    public ICommand CancelOrderCommand { get; }
    public ICommand OpenCustomerCommand { get; }
    public ICommand ReviewReturnCommand { get; }

    // ---- Permission-derived capabilities ----

    bool CanUpdateOrder => _user.HasPermission("orders.update");
    /// <summary>
    /// Each capability reads the user's permissions on every access; nothing is cached.
    /// </summary>
    bool CanInvoice => _user.HasPermission("invoices.create");
    bool CanCollect => _user.HasPermission("payments.create");
    bool CanApproveReturns => _user.HasPermission("orders.return.approve");
    bool CanViewCustomers => _user.HasPermission("customers.read");

    /// <summary>
    /// Loading happens in Core; this view model receives the result through OnCorePropertyChanged
    /// rather than from the returned task. After the first load, OrderNo holds the server's number,
    /// so later calls send that number as the reference.
    /// </summary>
    public Task InitializeAsync() => Core.OpenAsync(new SalesTransaction
    {
        Id = _orderId,
        Source = "order",
        ReferenceNo = OrderNo == "Order" ? null : OrderNo
    });

    /// <summary>
    /// Reload is a full re-open. The rebuild follows from Core's property notifications, not from
    /// this task.
    /// </summary>
    Task ReloadAsync() => InitializeAsync();

    private void OnCorePropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Any change to Core's loading, content or error state re-announces all four mirrored
        // properties together, so the view never mixes old and new state.
        if (e.PropertyName is nameof(TransactionDetailViewModel.HasDetailContent)
            or nameof(TransactionDetailViewModel.IsDetailLoading)
            or nameof(TransactionDetailViewModel.DetailError))
        {
            OnPropertyChanged(nameof(IsLoading));
            OnPropertyChanged(nameof(HasContent));
            OnPropertyChanged(nameof(LoadError));
            OnPropertyChanged(nameof(HasLoadError));
        }
        // A rebuild starts only when the content notification arrives with content present and an
        // order available. It is not awaited; overlapping rebuilds are resolved by
        // _rebuildVersion.
        if (e.PropertyName == nameof(TransactionDetailViewModel.HasDetailContent)
            && Core.HasDetailContent
            && Core.DetailOrder is { } o)
        {
            _ = RebuildAsync(o);
        }
    }

    public bool IsLoading => Core.IsDetailLoading;
    public bool HasContent => Core.HasDetailContent;
    public string LoadError => Core.DetailError;
    public bool HasLoadError => Core.HasDetailError;

    private async Task RebuildAsync(Order order)
    {
        int version = ++_rebuildVersion;
        // Stored before ApplyOrder because ApplyDerived, called inside it, reads _order.
        _order = order;
        // ApplyOrder already runs ApplyDerived using the returns and credit left from the previous
        // rebuild, so the header appears at once; the second pass below replaces them.
        ApplyOrder(order);
        // Both loads start before either is awaited, so they run concurrently.
        Task returns = LoadReturnsAsync(); Task credit = LoadCreditAsync(order);
        await Task.WhenAll(returns, credit).ConfigureAwait(true);
        // A newer rebuild began during the awaits; its own ApplyDerived takes over, so this one
        // stops.
        if (version != _rebuildVersion) return;
        ApplyDerived();
    }

    private async Task LoadReturnsAsync()
    {
        try
        {
            OrderReturnListResponse result = await _api.ListOrderReturnsAsync(_orderId).ConfigureAwait(true);
            _returns = result.Data;
            OrderReturnSummary s = result.Summary;
            // Example: ReturnCount 2 and TotalReturnedValue 1500 give "2 returns · ₱1,500.00
            // returned". A null summary or a count of zero gives an empty string.
            ReturnSummaryText = s is { ReturnCount: > 0 }
                ? $"{s.ReturnCount} return{(s.ReturnCount == 1 ? "" : "s")} · {Money(s.TotalReturnedValue)} returned"
                : "";
        }
        catch (Exception) { _returns = []; ReturnSummaryText = ""; }
    }

    private async Task LoadCreditAsync(Order order)
    {
        // Cleared first so that an order that is not pending, or has no customer, ends with no
        // credit data and ApplyDerived hides the panel.
        _credit = null;
        if (!string.Equals(order.Status, "pending", StringComparison.OrdinalIgnoreCase)) return;
        // Uses the order's CustomerId, falling back to the nested customer's Id. A null or empty
        // id skips the check.
        if ((order.CustomerId ?? order.Customer?.Id) is not { Length: > 0 }) return;
        try { _credit = await _api.GetOrderCreditCheckAsync(_orderId).ConfigureAwait(true); }
        catch (Exception) { /* advisory only — server re-checks at confirm */ }
    }

    // ---- Document identity ----

    public string OrderNo { get; private set; }
    public string StatusLabel { get; private set; } = "";
    /// <summary>
    /// The *Token properties hold colour keys (see the constants at the end) that the view maps to
    /// badge styles.
    /// </summary>
    public string StatusToken { get; private set; } = Neutral;
    public string PaymentLabel { get; private set; } = "";
    public string PaymentToken { get; private set; } = Neutral;
    public string ReturnLabel { get; private set; } = "";
    /// <summary>
    /// A badge shows only when ApplyOrder produced a non-empty label.
    /// </summary>
    public bool HasPaymentBadge => PaymentLabel.Length > 0;
    public bool HasReturnBadge => ReturnLabel.Length > 0;
    public bool IsCancelled { get; private set; }

    public ObservableCollection<OrderTrackStep> Steps { get; } = new();
    public ObservableCollection<OrderFact> Facts { get; } = new();
    public ObservableCollection<OrderItemRow> Items { get; } = new();
    public ObservableCollection<OrderInvoiceRow> InvoiceRows { get; } = new();
    public ObservableCollection<OrderReturnRow> ReturnRows { get; } = new();

    // ---- Header content (built in ApplyOrder) ----

    public ObservableCollection<TransactionAmountRow> Payments => Core.DetailPayments;
    /// <summary>
    /// Reads Core's collection directly; the view learns of changes from the all-properties
    /// notification that ApplyDerived raises.
    /// </summary>
    public bool HasPayments => Core.DetailPayments.Count > 0;
    public bool HasNotes => Notes.Length > 0;
    public string Notes { get; private set; } = "";
    public string ReturnSummaryText { get; private set; } = "";

    public string CustomerName { get; private set; } = "";
    public string CustomerInitials { get; private set; } = "";
    public string CustomerMeta { get; private set; } = "";
    public string CustomerId { get; private set; }
    /// <summary>
    /// Needs both the customers.read permission and a known customer id, so walk-in orders never
    /// link to a customer.
    /// </summary>
    public bool CanOpenCustomer => CanViewCustomers && !string.IsNullOrEmpty(CustomerId);

    public string GrossText { get; private set; } = "";
    public string LineDiscountText { get; private set; } = "";
    public bool HasLineDiscount { get; private set; }
    public string OrderDiscountText { get; private set; } = "";
    public bool HasOrderDiscount { get; private set; }
    public string ShippingText { get; private set; } = "";
    public bool HasShipping { get; private set; }
    public string TaxText { get; private set; } = "";
    public bool HasTax { get; private set; }
    public string TotalText { get; private set; } = "";
    public string PaidText { get; private set; } = "";
    public string DueText { get; private set; } = "";
    public bool HasDue { get; private set; }

    public bool HasInvoice { get; private set; }
    public string InvoiceNo { get; private set; } = "";

    public string InvoiceToken { get; private set; } = Neutral;
    public string InvoiceStatusLabel { get; private set; } = "";
    public string InvoiceDueText { get; private set; } = "";
    public string InvoiceEmptyText { get; private set; } = "";

    public bool HasCredit { get; private set; }
    public bool CreditOver { get; private set; }
    public string CreditLimitText { get; private set; } = "";
    public string CreditOutstandingText { get; private set; } = "";
    public string CreditOrderText { get; private set; } = "";
    public string CreditAfterText { get; private set; } = "";
    public string CreditOverText { get; private set; } = "";
    public GridLength CreditUsedLen { get; private set; } = new(0, GridUnitType.Star);
    public GridLength CreditOrderLen { get; private set; } = new(0, GridUnitType.Star);
    /// <summary>
    /// Before any credit data arrives, the bar is all "rest": used and order segments are zero.
    /// </summary>
    public GridLength CreditRestLen { get; private set; } = new(1, GridUnitType.Star);

    /// <summary>
    /// The banner is shown exactly when the credit check reports the order as not allowed.
    /// </summary>
    public bool ShowCreditBanner => CreditOver;
    public string CreditBannerText { get; private set; } = "";
    public bool HasPendingReturns { get; private set; }
    public string PendingReturnsText { get; private set; } = "";

    public string PrimaryText { get; private set; } = "";
    public string PrimaryTooltip { get; private set; } = "";

    // ---- Tabs ----

    public ObservableCollection<OrderTab> Tabs { get; }
    /// <summary>
    /// These indexes assume the fixed tab order set in the constructor.
    /// </summary>
    public bool IsItemsTab => Tabs[0].IsSelected;
    public bool IsInvoicesTab => Tabs[1].IsSelected;
    public bool IsReturnsTab => Tabs[2].IsSelected;
    public bool IsPaymentsTab => Tabs[3].IsSelected;

    private void SelectTab(OrderTab tab)
    {
        if (tab is null) return;
        // Matches by reference, so only an instance taken from Tabs selects anything; any other
        // object deselects every tab.
        foreach (OrderTab t in Tabs) t.IsSelected = ReferenceEquals(t, tab);
        OnPropertyChanged(nameof(IsItemsTab));
        OnPropertyChanged(nameof(IsInvoicesTab));
        OnPropertyChanged(nameof(IsReturnsTab));
        OnPropertyChanged(nameof(IsPaymentsTab));
    }

    private void ApplyOrder(Order o)
    {
        // Norm trims and lowercases, so every status comparison below uses lowercase literals.
        string status = Norm(o.Status);
        // The server's number replaces the current one only when the server sends one.
        OrderNo = o.OrderNo ?? OrderNo;
        IsCancelled = status == "cancelled";

        // "pending" is shown as "Draft"; other values go through Title, e.g. "partially_paid"
        // becomes "Partially paid".
        StatusLabel = status == "pending" ? "Draft" : Title(status);
        StatusToken = status switch
        {
            "cancelled" or "returned" => Red,
            "delivered" => Green,
            _ => Blue
        };

        string pay = Norm(o.PaymentStatus);
        PaymentLabel = pay.Length > 0 ? Title(pay) : "";
        // Both "partial" and "partially_paid" map to amber; an empty or unknown payment status
        // stays neutral.
        PaymentToken = pay switch { "paid" => Green, "partial" or "partially_paid" => Amber, _ => Neutral };

        string ret = Norm(o.ReturnStatus);
        // An empty return status or "none" hides the return badge.
        ReturnLabel = ret is "" or "none" ? "" : Title(ret);

        // Outcome track
        Steps.Clear();
        // The collections are cleared and refilled in place rather than replaced, because the view
        // binds to these instances.
        foreach (OrderTrackStep s in BuildSteps(o)) Steps.Add(s);
        Facts.Clear();
        foreach (OrderFact f in BuildFacts(o)) Facts.Add(f);

        // Rows
        Items.Clear();
        foreach (OrderItem i in o.Items) Items.Add(new OrderItemRow(i));
        Notes = o.Notes?.Trim() ?? "";

        // Includes voided invoices for the Invoices tab, while ActiveInvoice below ignores them.
        List<Invoice> linked = LinkedInvoices(o);
        InvoiceRows.Clear();
        foreach (Invoice inv in linked) InvoiceRows.Add(new OrderInvoiceRow(inv));

        // Customer / money
        Customer c = o.Customer;
        CustomerId = o.CustomerId ?? c?.Id;
        // Falls back to "Walk-in" when there is no customer or the display name is empty; Initials
        // then gives "W".
        CustomerName = c?.DisplayName is { Length: > 0 } ? c.DisplayName : "Walk-in";
        CustomerInitials = Initials(CustomerName);
        // Joins the customer number, the payment-terms label and the preferred price level,
        // skipping blank parts; with no customer every part is null and the result is empty.
        CustomerMeta = string.Join(" · ", new[] { c?.CustomerNo, c is null ? null : CustomerDetailViewModel.TermsLabel(c.PaymentTerms), c?.PreferredPriceLevel?.Name }
            .Where(s => !string.IsNullOrWhiteSpace(s)));

        // Adds the line discounts back onto Subtotal to show the gross. Example: Subtotal 900 with
        // line discounts totalling 100 gives GrossText "₱1,000.00" and LineDiscountText
        // "-₱100.00".
        decimal discount = o.Items.Sum(i => i.DiscountAmount);
        GrossText = Money(o.Subtotal + discount);
        LineDiscountText = "-" + Money(discount);
        HasLineDiscount = discount > 0;
        OrderDiscountText = "-" + Money(o.DiscountAmount);
        HasOrderDiscount = o.DiscountAmount > 0;
        ShippingText = Money(o.ShippingAmount);
        HasShipping = o.ShippingAmount > 0;
        TaxText = Money(o.TaxAmount);
        HasTax = o.TaxAmount > 0;
        TotalText = Money(o.Total);
        PaidText = Money(o.AmountPaid);
        DueText = Money(o.AmountDue);
        HasDue = o.AmountDue > 0;

        Invoice active = ActiveInvoice(o);
        HasInvoice = active is not null;
        InvoiceNo = active?.InvoiceNo ?? "";
        InvoiceStatusLabel = active is null ? "" : Title(Norm(active.Status));
        // With no active invoice, Norm(null) is "", so the token falls to blue; HasInvoice is
        // false in that case.
        InvoiceToken = Norm(active?.Status) switch { "paid" => Green, "overdue" => Red, "partial" or "partially_paid" => Amber, _ => Blue };
        InvoiceDueText = active is null ? "" : Money(active.AmountDue);
        // Checked in order: a voided invoice message takes priority, even on a cancelled or
        // returned order, and the "confirm first" text is the final fallback.
        string superseded = o.Invoice is not null && Norm(o.Invoice.Status) == "void"
            ? "The previous invoice was voided."
            : IsCancelled ? "Cancelled orders can’t be invoiced."
            : Norm(o.Status) == "returned" ? "Returned orders can’t be invoiced."
            : IsInvoiceable(o) ? "Not invoiced yet. Generate one from these lines."
            : "Confirm the order to generate an invoice.";
        InvoiceEmptyText = superseded;

        ApplyDerived();
        // An empty property name tells WPF that every property may have changed.
        OnPropertyChanged(string.Empty);
    }

    private void ApplyDerived()
    {
        // Does nothing until the first order has been applied.
        Order o = _order;
        if (o is null) return;

        ReturnRows.Clear();
        foreach (OrderReturnRecord r in _returns)
            ReturnRows.Add(new OrderReturnRow(r, CanApproveReturns, Approve, row => OpenReject(row)));
        List<OrderReturnRecord> pending = _returns.Where(r => Norm(r.ApprovalStatus) == "pending").ToList();
        HasPendingReturns = pending.Count > 0;
        // One pending return is named by its number; two or more are counted.
        PendingReturnsText = pending.Count switch
        {
            0 => "",
            1 => $"{pending[0].ReturnNo} is waiting for approval. Stock is restored once someone with return rights approves it.",
            _ => $"{pending.Count} returns are waiting for approval. Stock is restored once someone with return rights approves them."
        };

        // Tab titles carry counts, e.g. "Items (3)". The returns count uses every loaded return,
        // not only the pending ones.
        Tabs[0].Title = $"Items ({o.Items.Count})";
        Tabs[1].Title = $"Invoices ({InvoiceRows.Count})";
        Tabs[2].Title = $"Returns ({_returns.Count})";
        Tabs[3].Title = $"Payments ({Core.DetailPayments.Count})";

        // Credit headroom. Only ever relevant before confirmation.
        HasCredit = false;
        CreditOver = false;
        // The credit panel needs an applicable check with a positive limit on an order that is
        // still pending. The positive limit also keeps the divisions below from dividing by zero.
        if (_credit is { Applicable: true, CreditLimit: > 0 } credit
            && Norm(o.Status) == "pending")
        {
            // Null amounts count as zero.
            decimal limit = credit.CreditLimit ?? 0, outstanding = credit.Outstanding ?? 0, order = credit.OrderTotal ?? 0;
            HasCredit = true;
            CreditOver = !credit.Allowed;
            CreditLimitText = Money(limit);
            CreditOutstandingText = Money(outstanding);
            CreditOrderText = Money(order);
            // This can go negative. Example: limit 10000, outstanding 8000 and order 3000 give
            // "₱-1,000.00".
            CreditAfterText = Money(limit - outstanding - order);
            CreditOverText = Money(credit.OverBy ?? 0);
            // Using the same numbers: usedFrac is 0.8, orderFrac is min(3000, 2000) / 10000 = 0.2,
            // and the rest is 0. When outstanding is 12000, usedFrac clamps to 1 and orderFrac is
            // 0, because the headroom max(0, limit − outstanding) is 0.
            double usedFrac = Clamp01((double)(outstanding / limit));
            double orderFrac = Clamp01((double)(Math.Min(order, Math.Max(0, limit - outstanding)) / limit));
            CreditUsedLen = new GridLength(usedFrac, GridUnitType.Star);
            CreditOrderLen = new GridLength(Math.Min(orderFrac, 1 - usedFrac), GridUnitType.Star);
            CreditRestLen = new GridLength(Math.Max(0, 1 - usedFrac - orderFrac), GridUnitType.Star);
            CreditBannerText = $"Can’t confirm yet — over credit by {CreditOverText}. Stock stays reserved. Ask the customer to pay down at least that amount, then confirm.";
        }

        // Must run after the credit block because ComputePrimary reads CreditOver.
        ComputePrimary(o);
        OnPropertyChanged(string.Empty);
        // Makes WPF re-query every command's can-execute after the primary state changes.
        CommandManager.InvalidateRequerySuggested();
    }

    // ---- Outcome track ----

    private static IEnumerable<OrderTrackStep> BuildSteps(Order o)
    {
        // Builds one of two tracks. A five-step track (LegacySteps) is used for processing,
        // shipped and delivered; any other status gets the four-step Draft/Confirmed/Invoiced/Paid
        // track.
        string status = Norm(o.Status);
        Invoice invoice = ActiveInvoice(o);
        string actor = o.CreatedBy?.FullName ?? "";
        string draftMeta = string.Join(" · ", new[] { o.OrderDate is { } orderDate ? Seldarix.Terminal.Core.Formatting.DateFmt.Date(orderDate) : "", actor }.Where(s => s.Length > 0));

        if (status is "processing" or "shipped" or "delivered")
        {
            int idx = Array.IndexOf(LegacySteps, status);
            bool allDone = status == "delivered";
            for (int i = 0; i < LegacySteps.Length; i++)
            {
                string key = LegacySteps[i];
                string name = key == "pending" ? "Draft" : Title(key);
                // The draft step shows the order date and creator; delivered shows its date when
                // one is known; other steps show "Done" up to the current one and "—" after it.
                string when = key switch
                {
                    "pending" => draftMeta,
                    "delivered" when o.DeliveredAt is { } d => Seldarix.Terminal.Core.Formatting.DateFmt.Date(d),
                    _ => i <= idx ? "Done" : "—"
                };
                yield return new OrderTrackStep(name, when, i < idx || allDone ? "done" : i == idx ? "current" : "todo");
            }
            yield break;
        }

        // Every status other than pending counts as confirmed here, including cancelled and
        // returned.
        bool confirmed = status != "pending";
        bool paid = Norm(o.PaymentStatus) == "paid";
        decimal due = invoice?.AmountDue ?? 0;

        yield return new OrderTrackStep("Draft", draftMeta, confirmed ? "done" : "current");
        yield return new OrderTrackStep("Confirmed", confirmed ? "Stock deducted" : "Deducts stock, locks the order",
            confirmed ? "done" : "todo");
        yield return new OrderTrackStep("Invoiced", invoice?.InvoiceNo ?? "—",
            invoice is not null ? "done" : confirmed ? "current" : "todo");
        // The Paid step is current whenever an active invoice exists and the payment status is not
        // "paid"; its text shows the invoice's amount due when that is above zero.
        yield return new OrderTrackStep("Paid", paid ? "Settled" : invoice is not null && due > 0 ? Money(due) + " due" : "—",
            paid ? "done" : invoice is not null ? "current" : "todo");
    }

    private static IEnumerable<OrderFact> BuildFacts(Order o)
    {
        // Closed orders (cancelled or returned) get no "in N days" hint on the delivery date.
        bool closed = Norm(o.Status) is "cancelled" or "returned";
        string actor = o.CreatedBy?.FullName ?? "";
        yield return new OrderFact("Order date",
            Seldarix.Terminal.Core.Formatting.DateFmt.Date(o.OrderDate, "—"),
            actor.Length > 0 ? "by " + actor : "");

        // A delivered date takes priority over the relative hint in the secondary text.
        yield return new OrderFact("Deliver by",
            o.ExpectedDeliveryDate is { } due ? Seldarix.Terminal.Core.Formatting.DateFmt.Date(due) : "Pick-up / not set",
            o.DeliveredAt is { } done ? "Delivered " + Seldarix.Terminal.Core.Formatting.DateFmt.Date(done)
            : o.ExpectedDeliveryDate is { } d && !closed ? RelativeDay(d) : "");

        // Ship-from is the delivering warehouse, falling back to the branch.
        yield return o.Warehouse?.Name is { Length: > 0 } warehouse
            ? new OrderFact("Ship from", warehouse, o.Branch?.Name ?? "")
            : new OrderFact("Ship from", o.Branch?.Name ?? "—", "Branch default warehouse");

        // Uses the single distinct line price level if there is one, "Mixed" for several,
        // otherwise the customer's preferred level, and finally "Standard".
        List<string> levels = o.Items.Select(i => i.PriceLevel?.Name).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct().ToList();
        yield return new OrderFact("Price level",
            levels.Count == 1 ? levels[0] : levels.Count > 1 ? "Mixed" : o.Customer?.PreferredPriceLevel?.Name ?? "Standard",
            new Func<string>(() => { var n = o.Items.Count(i => i.DiscountAmount > 0); return n > 0 ? $"{n} line{(n == 1 ? "" : "s")} discounted" : "No line discounts"; })());
    }

    private static string RelativeDay(DateTime date)
    {
        // Compares calendar days with the local date. Example: a date two days back gives -2,
        // shown as "2 days ago"; tomorrow gives "In 1 day".
        int days = (date.Date - LocalToday()).Days;
        return days switch
        {
            0 => "Today",
            < 0 => $"{-days} day{(days == -1 ? "" : "s")} ago",
            _ => $"In {days} day{(days == 1 ? "" : "s")}"
        };
    }

    private static DateTime LocalToday() => DateTime.Today;

    // ---- Invoices ----

    // The live invoice — voided ones are superseded.
    private static Invoice ActiveInvoice(Order o)
    {
        // Treats a voided invoice as no invoice, so the primary action can offer a new one.
        Invoice v = o.Invoice;
        return v is not null && Norm(v.Status) != "void" ? v : null;
    }

    private static List<Invoice> LinkedInvoices(Order o)
    {
        // Copies the order's invoice list and puts the order's current invoice first when no entry
        // with its Id is already in the list.
        List<Invoice> all = [.. o.Invoices];
        Invoice v = o.Invoice;
        if (v is not null && all.All(i => i.Id != v.Id)) all.Insert(0, v);
        return all;
    }

    /// <summary>
    /// Statuses from which an invoice may be generated; pending, cancelled and returned are not in
    /// the list.
    /// </summary>
    private static readonly string[] InvoiceableStatuses =
        ["confirmed", "processing", "shipped", "delivered"];
    private static readonly string[] LegacySteps =
        ["pending", "confirmed", "processing", "shipped", "delivered"];
    private static bool IsInvoiceable(Order o) =>
        InvoiceableStatuses.Contains(Norm(o.Status));

    // ---- Primary action ----
    public bool HasPrimary { get; private set; }
    public bool PrimaryEnabled { get; private set; }
    /// <summary>
    /// Cancelling is offered only for pending orders and only to users with orders.update.
    /// </summary>
    public bool CanCancel => _order is not null && Norm(_order.Status) == "pending" && CanUpdateOrder;

    private Action _primary;

    /// <summary>
    /// Resets the state, then takes the first matching case. A pending order gets "Confirm order",
    /// disabled while over credit. An invoiceable order with no active invoice gets "Generate
    /// invoice". An active invoice with an amount due and a known customer gets "Collect payment".
    /// Any other order has no primary action. HasPrimary follows the permission; PrimaryEnabled
    /// does not.
    /// </summary>
    private void ComputePrimary(Order o)
    {
        HasPrimary = false;
        PrimaryEnabled = false;
        PrimaryTooltip = "";
        _primary = null;

        string status = Norm(o.Status);
        Invoice invoice = ActiveInvoice(o);

        if (status == "pending")
        {
            HasPrimary = CanUpdateOrder;
            PrimaryText = "Confirm order";
            PrimaryEnabled = !CreditOver;
            PrimaryTooltip = CreditOver ? "Over credit by " + CreditOverText : "";
            _primary = OpenConfirm;
        }
        else if (IsInvoiceable(o) && invoice is null)
        {
            HasPrimary = CanInvoice;
            // Says "new" when the order's last invoice was voided.
            PrimaryText = Norm(o.Invoice?.Status) == "void" ? "Generate new invoice" : "Generate invoice";
            PrimaryEnabled = true;
            // The task is discarded because GenerateInvoiceAsync reports its own errors through
            // toasts.
            _primary = () => _ = GenerateInvoiceAsync();
        }
        else if (invoice is not null && invoice.AmountDue > 0 && !string.IsNullOrEmpty(CustomerId))
        {
            HasPrimary = CanCollect;
            PrimaryText = "Collect payment";
            PrimaryEnabled = true;
            _primary = OpenCollectPayment;
        }
    }

    private void RunPrimary() => _primary?.Invoke();

    public bool IsBusy { get; private set; }

    /// <summary>
    /// Announces IsBusy and re-queries the commands, so Primary and Cancel become unavailable while
    /// an action is running.
    /// </summary>
    private void SetBusy(bool busy)
    {
        IsBusy = busy;
        OnPropertyChanged(nameof(IsBusy));
        CommandManager.InvalidateRequerySuggested();
    }

    // ---- Dialog host ----
    public object ActiveDialog => _collect as object ?? _confirm as object ?? Core.ActiveDialog;

    /// <summary>
    /// The collect-payment dialog outranks the confirm dialog, which outranks Core's dialog.
    /// </summary>
    private CollectPaymentViewModel _collect;
    private CollectPaymentViewModel Collect
    {
        get => _collect;
        // ActiveDialog is re-announced only when the value actually changes.
        set { if (SetProperty(ref _collect, value)) OnPropertyChanged(nameof(ActiveDialog)); }
    }
    private ConfirmDialogViewModel _confirm;
    private ConfirmDialogViewModel Confirm
    {
        get => _confirm;
        set { if (SetProperty(ref _confirm, value)) OnPropertyChanged(nameof(ActiveDialog)); }
    }

    // ---- Confirm dialogs ----

    private void OpenConfirm()
    {
        // Names the order's warehouse in the warning, with a generic phrase when none is known.
        string warehouse = _order?.Warehouse?.Name ?? "the warehouse";
        var dlg = new ConfirmDialogViewModel
        {
            Title = "Confirm order — this is final",
            Message = $"Stock is deducted from {warehouse} immediately and the order can no longer be edited. To undo, you’ll need to process a return.",
            ConfirmLabel = "Confirm order"
        };
        // Cancelling only closes the dialog; nothing is sent to the server.
        dlg.Cancel = () => Confirm = null;
        // RunDialogAsync closes the dialog and reloads on success, and keeps it open with the
        // error message on failure.
        dlg.Confirm = () => _ = RunDialogAsync(dlg, async () =>
        {
            await _api.ConfirmOrderAsync(_orderId).ConfigureAwait(true);
            ShowToast("Order confirmed.", ToastSeverity.Success);
        });
        Confirm = dlg;
    }

    private void OpenCancel()
    {
        var dlg = new ConfirmDialogViewModel
        {
            Title = "Cancel this order?",
            Message = "The reserved stock is released and the order can’t be invoiced or changed.",
            ConfirmLabel = "Cancel order",
            Destructive = true
        };
        dlg.Cancel = () => Confirm = null;
        dlg.Confirm = () => _ = RunDialogAsync(dlg, async () =>
        {
            await _api.CancelOrderAsync(_orderId).ConfigureAwait(true);
            ShowToast("Order cancelled.", ToastSeverity.Success);
        });
        Confirm = dlg;
    }

    /// <summary>
    /// The 5-character minimum goes to the dialog through MinInputLength; the 500-character maximum
    /// is checked in Confirm below.
    /// </summary>
    private void OpenReject(OrderReturnRow row)
    {
        var dlg = new ConfirmDialogViewModel
        {
            Title = "Reject " + row.ReturnNo + "?",
            Message = "No stock changes. The requester sees your reason.",
            InputWatermark = "Reason for rejecting (5–500 characters)",
            RequiresInput = true,
            MinInputLength = 5,
            ConfirmLabel = "Reject return",
            Destructive = true
        };
        dlg.Cancel = () => Confirm = null;
        dlg.Confirm = () =>
        {
            // Input that is too long sets an error and returns, leaving the dialog open without
            // calling the API.
            if (dlg.Input.Trim().Length > 500) { dlg.ErrorMessage = "Keep the reason under 500 characters."; return; }
            _ = RunDialogAsync(dlg, async () =>
            {
                await _api.RejectOrderReturnAsync(_orderId, row.Id, dlg.Input.Trim()).ConfigureAwait(true);
                ShowToast("Return rejected.", ToastSeverity.Success);
            });
        };
        Confirm = dlg;
    }

    /// <summary>
    /// Guards against a second run while one is in progress. Success closes the dialog, notifies
    /// the host and reloads. An API error keeps the dialog open with the server's message, re-runs
    /// the credit check and ApplyDerived so the credit banner and the confirm button reflect the
    /// current credit. Any other exception shows a connection message.
    /// </summary>
    private async Task RunDialogAsync(ConfirmDialogViewModel dlg, Func<Task> action)
    {
        if (dlg.IsBusy) return;
        dlg.IsBusy = true;
        dlg.ErrorMessage = "";
        try
        {
            await action().ConfigureAwait(true);
            // The dialog is closed before the reload, so ActiveDialog clears even if the reload
            // takes a while.
            Confirm = null;
            Refresh?.Invoke();
            await ReloadAsync().ConfigureAwait(true);
        }
        catch (SeldarixApiException ex)
        {
            dlg.ErrorMessage = ex.Message;
            if (_order is { } o)
            {
                await LoadCreditAsync(o).ConfigureAwait(true);
                ApplyDerived();
            }
        }
        catch (Exception) { dlg.ErrorMessage = "Couldn't reach the server. Check the connection and try again."; }
        finally { dlg.IsBusy = false; }
    }

    // ---- Non-dialog actions ----

    private async Task GenerateInvoiceAsync()
    {
        // There is no re-entry guard here; PrimaryCommand's can-execute reading IsBusy is what
        // blocks a second run.
        SetBusy(true);
        try
        {
            Invoice invoice = await _api.GenerateInvoiceAsync(_orderId).ConfigureAwait(true);
            ShowToast("Invoice " + invoice.InvoiceNo + " generated.", ToastSeverity.Success);
            Refresh?.Invoke();
            await ReloadAsync().ConfigureAwait(true);
        }
        catch (SeldarixApiException ex) { ShowToast(ex.Message, ToastSeverity.Error); }
        catch (Exception) { ShowToast("Couldn't generate the invoice. Check the connection and try again.", ToastSeverity.Error); }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// This is async void because it is passed to rows as a plain callback; every exception is
    /// caught inside, and the IsBusy check stops overlapping approvals.
    /// </summary>
    private async void Approve(OrderReturnRow row)
    {
        if (IsBusy) return;
        SetBusy(true);
        try
        {
            await _api.ApproveOrderReturnAsync(_orderId, row.Id).ConfigureAwait(true);
            ShowToast("Return approved.", ToastSeverity.Success);
            Refresh?.Invoke();
            await ReloadAsync().ConfigureAwait(true);
        }
        catch (SeldarixApiException ex) { ShowToast(ex.Message, ToastSeverity.Error); }
        catch (Exception) { ShowToast("Couldn't approve the return. Check the connection and try again.", ToastSeverity.Error); }
        finally { SetBusy(false); }
    }

    private void OpenCollectPayment()
    {
        // Collecting needs a customer and a loaded order.
        if (string.IsNullOrEmpty(CustomerId) || _order is null) return;

        Order o = _order;
        Invoice active = ActiveInvoice(o);
        // Preselects the active invoice in the payment dialog; with no active invoice, nothing is
        // preselected.
        PayableInvoice preselect = active is null ? null : new PayableInvoice
        {
            Id = active.Id,
            InvoiceNo = active.InvoiceNo,
            IssueDate = active.IssueDate,
            Total = active.Total,
            AmountPaid = active.AmountPaid,
            AmountDue = active.AmountDue,
            Status = active.Status
        };

        // The starting balance is the customer's outstanding balance, or the order's amount due
        // when that is unknown.
        var vm = new CollectPaymentViewModel(_api, CustomerId, o.Customer?.OutstandingBalance ?? o.AmountDue, preselect,
            o.Customer?.DisplayName);
        vm.Cancelled = () => Collect = null;
        vm.Applied = () =>
        {
            // The payment ids are read before the dialog is cleared, and then used for printing.
            IReadOnlyList<string> paymentIds = vm.PaymentIds;
            Collect = null;
            ShowToast("Payment collected successfully.", ToastSeverity.Success);
            Refresh?.Invoke();
            _ = ReloadAsync();
            // Printing runs on its own, not awaited, and turns its failures into warnings, so the
            // success toast and the reload are not affected.
            _ = PrintPaymentReceiptAsync(paymentIds);
        };
        vm.Failed = m => ShowToast(string.IsNullOrWhiteSpace(m) ? "Payment failed." : m, ToastSeverity.Error);
        // Not awaited, so the dialog appears at once and finishes loading on its own.
        vm.InitializeAsync();
        Collect = vm;
    }

    // The payments are already saved, so a missing or failed printer must not
    // be reported as a failed payment.
    private async Task PrintPaymentReceiptAsync(IReadOnlyList<string> paymentIds)
    {
        // Nothing to print when the payment produced no ids.
        if (paymentIds.Count == 0) return;
        PrinterProfile printer = _settings.ReceiptPrinter;
        if (printer is null)
        {
            ShowToast("No receipt printer is configured (Settings → Printers).", ToastSeverity.Warning);
            return;
        }
        try
        {
            PaymentReceiptDocument document = await _api.GetPaymentReceiptAsync(paymentIds).ConfigureAwait(true);
            _paymentPrinter.Print(document, printer);
        }
        catch (Exception ex)
        {
            // Any failure to fetch or print becomes a warning that still says the payment was
            // saved.
            ShowToast("Payment saved, but the acknowledgement didn't print: " + ex.Message, ToastSeverity.Warning);
        }
    }

    // ---- Toast ----
    private DispatcherTimer _toastTimer;

    /// <summary>
    /// An empty message hides the toast.
    /// </summary>
    private string _toastMessage = "";
    public string ToastMessage { get => _toastMessage; set => SetProperty(ref _toastMessage, value); }

    private ToastSeverity _toastSeverity = ToastSeverity.Info;
    public ToastSeverity ToastSeverity { get => _toastSeverity; private set => SetProperty(ref _toastSeverity, value); }

    private void ShowToast(string message, ToastSeverity severity)
    {
        ToastSeverity = severity;
        ToastMessage = message;
        // The timer is created once. Removing the handler before adding it keeps it attached only
        // once. Stop then Start restarts the 4-second countdown, so a new message gets the full
        // time.
        _toastTimer ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        _toastTimer.Tick -= OnToastTick;
        _toastTimer.Tick += OnToastTick;
        _toastTimer.Stop();
        _toastTimer.Start();
    }

    private void OnToastTick(object sender, EventArgs e)
    {
        // One shot: stops at the first tick and clears the message.
        _toastTimer?.Stop();
        ToastMessage = "";
    }

    // ---- Helpers ----

    private const string Neutral = "neutral";
    /// <summary>
    /// Colour keys used for the status, payment and invoice badges.
    /// </summary>
    private const string Red = "red";
    private const string Green = "green";
    private const string Blue = "blue";
    private const string Amber = "amber";

    private Order _order;
    /// <summary>
    /// Filled by LoadCreditAsync; null means the credit panel is hidden.
    /// </summary>
    private OrderCreditCheck _credit;
    /// <summary>
    /// Null becomes "", so callers can compare without null checks.
    /// </summary>
    private static string Norm(string s) => s?.Trim().ToLowerInvariant() ?? "";

    /// <summary>
    /// Replaces underscores with spaces and uppercases only the first character, e.g.
    /// "partially_paid" becomes "Partially paid"; empty input gives "".
    /// </summary>
    private static string Title(string s)
    {
        if (s.Length == 0) return "";
        string w = s.Replace('_', ' ');
        return char.ToUpperInvariant(w[0]) + w[1..];
    }

    /// <summary>
    /// Uses the invariant culture, so 1234.5 gives "₱1,234.50" whatever the machine's locale.
    /// </summary>
    private static string Money(decimal v) => "₱" + v.ToString("N2", CultureInfo.InvariantCulture);

    /// <summary>
    /// NaN becomes 0; other values are clamped to the range 0 to 1.
    /// </summary>
    private static double Clamp01(double v) => double.IsNaN(v) ? 0 : Math.Max(0, Math.Min(1, v));

    /// <summary>
    /// Takes the first letters of the first two words, e.g. "red oak store" gives "RO"; a name with
    /// no words gives "?".
    /// </summary>
    private static string Initials(string name)
    {
        string[] parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length == 0 ? "?" : new string(parts.Take(2).Select(p => char.ToUpperInvariant(p[0])).ToArray());
    }
}
