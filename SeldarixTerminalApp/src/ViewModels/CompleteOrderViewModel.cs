/*
 * Works out the checkout money breakdown and validates it before handing it to the host. The total
 * is the subtotal minus the order discount (floored at zero) plus shipping. Selected credit notes
 * offset that total, and the tendered amount is split into applied payment, change and on-account
 * balance. The constructor builds the pay options and credit lines. Picking a channel, editing
 * amounts or toggling a credit pre-fills the tender and re-raises the derived money properties,
 * and ValidationMessage gates CanConfirm. Confirm passes a CompleteOrderResult through Confirmed,
 * and MarkCompleted or MarkCompletedSale then set IsDone, which locks editing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.ViewModels
{
    /// <summary>
    /// State for the checkout "Complete Order" screen.
    ///
    /// A channel is chosen explicitly: "No Payment" (offered only with a
    /// customer) takes no money now; any other method takes the tendered
    /// amount here. Cash and cheque may exceed what is due and owe change.
    /// </summary>
    public class CompleteOrderViewModel : ViewModelBase
    {
        /// <summary>
        /// Subtotal and order discount are fixed for the life of the screen; only shipping and
        /// credits move Total afterwards.
        /// </summary>
        private readonly decimal _subtotal;
        private readonly decimal _orderDiscount;
        private readonly string _discountLabel;
        private readonly string _walkInName;

        /// <summary>
        /// Host callbacks, each invoked with ?. so an unset one is simply skipped. Confirmed
        /// receives the result built in Confirm.
        /// </summary>
        public Action<CompleteOrderResult> Confirmed;
        public Action Cancelled;
        public Action PrintToFormRequested;
        /// <summary>
        /// Raised by the SelectedPay setter whenever a channel that takes money is chosen.
        /// </summary>
        public Action FocusAmountRequested;
        public Action AddCustomerRequested;

        private readonly bool _canAddCustomer;
        private PayOption _selectedPay;
        private DateTime? _checkDate;
        private bool _isBusy;
        private bool _isDone;

        /// <summary>
        /// For a customer, "No Payment" is added first and the constructor relies on it being at
        /// index 0. Active methods follow in input order.
        /// </summary>
        public ObservableCollection<PayOption> PayOptions { get; } = new ObservableCollection<PayOption>();
        public ObservableCollection<CreditLine> CreditLines { get; } = new ObservableCollection<CreditLine>();

        private string _bankNameText = "";
        private string _accountNameText = "";
        private string _accountNumberText = "";
        private string _checkNumberText = "";
        private string _amountText = "";
        private string _referenceText = "";
        private string _shippingText = "";
        private string _notesText = "";
        private string _resultText = "";
        private string _errorText = "";

        /// <summary>
        /// methods must not be null, since Where throws on a null source. applicableCredits may be
        /// null, which offers no credits.
        /// </summary>
        public CompleteOrderViewModel(Customer customer, decimal subtotal, decimal orderDiscount,
                                      IEnumerable<PaymentMethod> methods, bool invoicePreprintEnabled,
                                      bool isOffline, IEnumerable<ApplicableCredit> applicableCredits = null,
                                      bool canAddCustomer = true, string discountLabel = null, string walkInName = null)
        {
            Customer = customer;
            _discountLabel = discountLabel;
            // A blank or whitespace walk-in name becomes null, so CustomerName and ShowAddCustomer
            // treat it as absent.
            _walkInName = string.IsNullOrWhiteSpace(walkInName) ? null : walkInName.Trim();
            _canAddCustomer = canAddCustomer;
            _subtotal = subtotal;
            _orderDiscount = orderDiscount;
            InvoicePreprintEnabled = invoicePreprintEnabled;
            IsOffline = isOffline;

            // Credits are offered only to a customer while online.
            if (HasCustomer && !isOffline && applicableCredits != null)
            {
                // Expired and zero-balance credits are dropped. Each line gets RecomputeCredit so
                // toggling it or editing its amount refreshes the totals here.
                foreach (var c in applicableCredits.Where(c => !c.IsExpired && c.RemainingAmount > 0m))
                    CreditLines.Add(new CreditLine(c, RecomputeCredit));
            }

            if (HasCustomer)
                PayOptions.Add(new PayOption(null, "No Payment"));

            foreach (var m in methods.Where(m => m.IsActive))
                PayOptions.Add(new PayOption(m, m.Name));

            // A customer parks by default; the walk-in default is cash, so the
            // common counter sale needs no change of channel.
            _selectedPay = HasCustomer
                ? PayOptions[0]
                : PayOptions.FirstOrDefault(o => o.IsCash) ?? PayOptions.FirstOrDefault()
                  ?? new PayOption(null, "No Payment");
            // Sets the field rather than the property, so the setter's pre-fill, notifications and
            // focus request do not run during construction. With no customer and no active
            // methods, the fallback option is not in PayOptions and is never shown.
            _selectedPay.IsSelected = true;

            // Shipping is still zero and no credit is selected here, so this is max(0, subtotal −
            // discount). Example: subtotal 120, discount 20 gives "100.00".
            if (!_selectedPay.IsNoPayment)
                _amountText = CashPayableText;

            // Parameters that are not a PayOption are ignored, and the command is always
            // executable.
            SelectPayCommand = new RelayCommand(p =>
            {
                if (p is PayOption o) SelectedPay = o;
            }, null);
            // Confirm checks CanConfirm again, because the command can run without a CanExecute
            // query.
            ConfirmCommand = new RelayCommand(_ => Confirm(), _ => CanConfirm);
            CancelCommand = new RelayCommand(_ => Cancelled?.Invoke(), _ => !IsBusy);
            PrintToFormCommand = new RelayCommand(_ => PrintToFormRequested?.Invoke(), _ => CanPrintToForm);
            AddCustomerCommand = new RelayCommand(_ => AddCustomerRequested?.Invoke(),
                _ => IsEditable && _canAddCustomer);
        }

        public Customer Customer { get; }
        public bool HasCustomer => Customer != null;
        /// <summary>
        /// Falls back from the customer's display name, to the trimmed walk-in name, to "Walk-in".
        /// </summary>
        public string CustomerName => Customer?.DisplayName ?? _walkInName ?? "Walk-in";
        public bool InvoicePreprintEnabled { get; }
        public bool IsOffline { get; }

        public RelayCommand SelectPayCommand { get; }
        public RelayCommand ConfirmCommand { get; }
        public RelayCommand CancelCommand { get; }
        public RelayCommand PrintToFormCommand { get; }
        public RelayCommand AddCustomerCommand { get; }

        /// <summary>
        /// Both delegate to SaleRouting with two inputs: whether a customer is attached and whether
        /// the channel is cash. Title, ConfirmLabel and ValidationMessage depend on them.
        /// </summary>
        public bool IsPosRoute => Core.Cart.SaleRouting.IsPosRoute(HasCustomer, SelectedPay.IsCash);
        public bool RequiresCustomer => Core.Cart.SaleRouting.NeedsCustomer(HasCustomer, SelectedPay.IsCash);

        public string Title => IsPosRoute ? "Complete Sale" : "Complete Order";

        /// <summary>
        /// Offered only without a customer, and with a walk-in name only when
        /// the chosen channel needs a customer.
        /// </summary>
        public bool ShowAddCustomer =>
            !HasCustomer && IsEditable && _canAddCustomer &&
            (_walkInName == null || RequiresCustomer);

        /// <summary>
        /// Without a customer, Shipping reads as zero even if shipping text was typed.
        /// </summary>
        public bool ShowShipping => HasCustomer;

        public bool HasCreditLimit => Customer?.HasCreditLimit ?? false;

        /// <summary>
        /// A null customer or a null RemainingCredit both show "Unlimited".
        /// </summary>
        public string RemainingCreditText =>
            Customer?.RemainingCredit is decimal r
                ? r.ToString("N2", CultureInfo.InvariantCulture)
                : "Unlimited";

        /// <summary>
        /// Why the account can NOT take this order, or null when it can.
        /// </summary>
        public string AccountWarning
        {
            get
            {
                var c = Customer;
                if (c is null) return null;
                // A non-transactable account is reported before any credit-limit check, with
                // "blocked" used when no status is given.
                if (!c.IsTransactable)
                    return $"This customer's account is {c.AccountStatus ?? "blocked"} and cannot be billed.";
                // A one-cent tolerance applies. With 50.00 remaining, 50.01 on account passes and
                // 50.02 warns. A null RemainingCredit counts as zero here.
                if (HasCreditLimit && OnAccount - 0.01m > (c.RemainingCredit ?? 0m))
                    return $"Order leaves {OnAccount.ToString("N2", CultureInfo.InvariantCulture)} on account, " +
                           $"over the {RemainingCreditText} credit remaining.";
                return null;
            }
        }

        public bool HasAccountWarning => AccountWarning != null;

        public bool ShowCredits => CreditLines.Count > 0;

        /// <summary>Credit actually applied against this order (≤ Total).</summary>
        public decimal CreditApplied =>
            Math.Min(Total, CreditLines.Where(l => l.IsSelected).Sum(l => l.Applied));

        /// <summary>
        /// CreditApplied sums the selected lines and caps the sum at Total. Example: lines of 80
        /// and 50 on a total of 100 apply 100, which makes CashPayable 0.
        /// </summary>
        public string CreditAppliedText => CreditApplied.ToString("N2", CultureInfo.InvariantCulture);

        public bool HasCreditApplied => CreditApplied > 0m;

        /// <summary>
        /// What the customer still pays in cash/etc after credit offsets the
        /// order. This is the amount paid, applied and on-account are based on.
        /// </summary>
        public decimal CashPayable => Math.Max(0m, Total - CreditApplied);

        public string CashPayableText => CashPayable.ToString("N2", CultureInfo.InvariantCulture);

        /// <summary>
        /// Called by CreditLine. It writes the field directly and raises AmountText itself, so any
        /// typed tender is replaced by the new payable whenever a channel takes money.
        /// </summary>
        private void RecomputeCredit()
        {
            // Keep the tender pre-filled on "what they owe" as selections change.
            if (HasPayment)
                _amountText = CashPayableText;
            OnPropertyChanged(nameof(AmountText));
            OnPropertyChanged(nameof(CreditApplied));
            OnPropertyChanged(nameof(CreditAppliedText));
            OnPropertyChanged(nameof(HasCreditApplied));
            RaiseMoney();
        }

        public PayOption SelectedPay
        {
            get => _selectedPay;
            set
            {
                // Re-selecting the current option does nothing, so the typed amount is not reset.
                if (value == null || ReferenceEquals(_selectedPay, value)) return;
                // Keeps exactly one entry in PayOptions marked selected.
                foreach (var p in PayOptions) p.IsSelected = ReferenceEquals(p, value);
                _selectedPay = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(HasPayment));
                OnPropertyChanged(nameof(ShowsReference));
                OnPropertyChanged(nameof(ShowsBankPanel));
                OnPropertyChanged(nameof(ShowsCheckFields));
                OnPropertyChanged(nameof(IsPosRoute));
                OnPropertyChanged(nameof(RequiresCustomer));
                OnPropertyChanged(nameof(ShowAddCustomer));
                OnPropertyChanged(nameof(Title));
                OnPropertyChanged(nameof(ConfirmLabel));

                // Pre-fill with what the customer owes — after credit — and
                // focus the field, so "just cash" is two keystrokes.
                AmountText = value.IsNoPayment ? "" : CashPayableText;
                // The AmountText setter raises money only when the text actually changes. This
                // call also refreshes channel-dependent values such as AmountPaid and AllowsChange
                // when the text stays the same.
                RaiseMoney();
                // Focus is only requested when an amount is expected.
                if (!value.IsNoPayment)
                    FocusAmountRequested?.Invoke();
            }
        }

        public bool HasPayment => !SelectedPay.IsNoPayment;
        /// <summary>
        /// A paying channel that is neither cash nor cheque needs a reference. A bank payment shows
        /// both the reference and the bank panel.
        /// </summary>
        public bool ShowsReference => HasPayment && !SelectedPay.IsCash && !SelectedPay.IsCheck;
        public bool ShowsBankPanel => SelectedPay.IsBank || SelectedPay.IsCheck;
        public bool ShowsCheckFields => SelectedPay.IsCheck;

        public string BankNameText { get => _bankNameText; set => SetProperty(ref _bankNameText, value); }
        public string AccountNameText { get => _accountNameText; set => SetProperty(ref _accountNameText, value); }
        public string AccountNumberText { get => _accountNumberText; set => SetProperty(ref _accountNumberText, value); }
        public string CheckNumberText { get => _checkNumberText; set => SetProperty(ref _checkNumberText, value); }
        public DateTime? CheckDate { get => _checkDate; set => SetProperty(ref _checkDate, value); }

        /// <summary>
        /// Amount and shipping edits change the money figures; a reference edit only affects
        /// validation.
        /// </summary>
        public string AmountText { get => _amountText; set { if (SetProperty(ref _amountText, value)) RaiseMoney(); } }
        public string ReferenceText { get => _referenceText; set { if (SetProperty(ref _referenceText, value)) { OnPropertyChanged(nameof(ValidationMessage)); OnPropertyChanged(nameof(CanConfirm)); } } }
        public string ShippingText { get => _shippingText; set { if (SetProperty(ref _shippingText, value)) RaiseMoney(); } }
        public string NotesText { get => _notesText; set => SetProperty(ref _notesText, value); }

        /// <summary>
        /// Parses with the invariant culture and NumberStyles.Number, so "1,250.50" gives 1250.50,
        /// which matches the N2 pre-fill. Text that is unparseable, negative or zero yields 0.
        /// </summary>
        private static decimal Parse(string text) =>
            decimal.TryParse(text, System.Globalization.NumberStyles.Number, CultureInfo.InvariantCulture, out var v) && v > 0m ? v : 0m;

        public decimal Shipping => ShowShipping ? Parse(ShippingText) : 0m;

        /// <summary>
        /// What the customer hands over for the payment channel; zero when
        /// nothing is paid now.
        /// </summary>
        public decimal AmountPaid => HasPayment ? Parse(AmountText) : 0m;

        /// <summary>
        /// A discount above the subtotal floors at zero before shipping is added. Example: subtotal
        /// 50, discount 60, shipping 10 gives 10.
        /// </summary>
        public decimal Total => Math.Max(0m, _subtotal - _orderDiscount) + Shipping;
        public bool AllowsChange => HasPayment && (SelectedPay.IsCash || SelectedPay.IsCheck);

        /// <summary>
        /// Cash and cheque tender may exceed what is due — the extra is change.
        /// Other channels owe the exact amount.
        /// </summary>
        public decimal Change => AllowsChange ? Math.Max(0m, AmountPaid - CashPayable) : 0m;

        /// <summary>
        /// The part of the tender applied to the order; what is payable past
        /// it stays on account.
        /// </summary>
        public decimal AppliedPayment => Math.Min(AmountPaid, CashPayable);

        /// <summary>
        /// Example with Total 100 and credit 30, so CashPayable is 70. Cash of 100 gives applied
        /// 70, change 30 and on account 0. Card of 40 gives applied 40, change 0 and on account 30.
        /// </summary>
        public decimal OnAccount => Math.Max(0m, CashPayable - AppliedPayment);

        /// <summary>
        /// All money text uses N2 with the invariant culture: thousands separators and two
        /// decimals.
        /// </summary>
        public string SubtotalText => _subtotal.ToString("N2", CultureInfo.InvariantCulture);
        public string OrderDiscountText => _orderDiscount.ToString("N2", CultureInfo.InvariantCulture);
        public string ShippingSummaryText => Shipping.ToString("N2", CultureInfo.InvariantCulture);
        public string TotalText => Total.ToString("N2", CultureInfo.InvariantCulture);
        public string AmountPaidText => AmountPaid.ToString("N2", CultureInfo.InvariantCulture);
        public string ChangeText => Change.ToString("N2", CultureInfo.InvariantCulture);
        public bool HasChange => Change > 0m;
        public string BalanceText => OnAccount.ToString("N2", CultureInfo.InvariantCulture);

        public bool HasOrderDiscount => _orderDiscount > 0m;
        /// <summary>
        /// A blank label falls back to the generic "Order discount".
        /// </summary>
        public string OrderDiscountLabel =>
            string.IsNullOrWhiteSpace(_discountLabel) ? "Order discount" : "Discount · " + _discountLabel;
        public bool HasShipping => Shipping > 0m;

        /// <summary>
        /// Every money figure is computed on read and nothing is stored, so bindings refresh only
        /// through these notifications. A new derived value must be added here or its display goes
        /// stale.
        /// </summary>
        private void RaiseMoney()
        {
            OnPropertyChanged(nameof(Shipping));
            OnPropertyChanged(nameof(ShippingSummaryText));
            OnPropertyChanged(nameof(HasShipping));
            OnPropertyChanged(nameof(Total));
            OnPropertyChanged(nameof(TotalText));
            OnPropertyChanged(nameof(CreditApplied));
            OnPropertyChanged(nameof(CreditAppliedText));
            OnPropertyChanged(nameof(HasCreditApplied));
            OnPropertyChanged(nameof(CashPayable));
            OnPropertyChanged(nameof(CashPayableText));
            OnPropertyChanged(nameof(AmountPaid));
            OnPropertyChanged(nameof(AmountPaidText));
            OnPropertyChanged(nameof(AllowsChange));
            OnPropertyChanged(nameof(Change));
            OnPropertyChanged(nameof(ChangeText));
            OnPropertyChanged(nameof(HasChange));
            OnPropertyChanged(nameof(AppliedPayment));
            OnPropertyChanged(nameof(OnAccount));
            OnPropertyChanged(nameof(BalanceText));
            OnPropertyChanged(nameof(AccountWarning));
            OnPropertyChanged(nameof(HasAccountWarning));
            OnPropertyChanged(nameof(ValidationMessage));
            OnPropertyChanged(nameof(CanConfirm));
        }

        public string ValidationMessage
        {
            get
            {
                // Rules are checked in order and the first failure is returned, so a blocked
                // account outranks every other message.
                if (Customer is { IsTransactable: false }) return AccountWarning;
                // Offline only the walk-in sale route can go through.
                if (IsOffline && !IsPosRoute)
                    return "Offline: walk-in cash sales only. Remove the customer or reconnect to place an order.";
                // RequiresCustomer is checked only after the offline rule has passed.
                if (RequiresCustomer) return "Add a customer for card, bank, e-wallet or cheque payments.";
                // Parse maps unreadable text to 0, so garbage in the amount field shows this
                // message.
                if (HasPayment && AmountPaid <= 0m) return "Enter the payment amount.";
                if (ShowsReference && string.IsNullOrWhiteSpace(ReferenceText)) return "Enter the reference no.";
                // The check applies only to exact channels, with a one-cent tolerance. With 70.00
                // payable, 70.01 passes and 70.02 is rejected.
                if (HasPayment && !AllowsChange && AmountPaid - 0.01m > CashPayable)
                    return "Payment exceeds the amount due.";
                // What the account still owes must clear what it can owe…
                if (HasCreditLimit && OnAccount - 0.01m > (Customer.RemainingCredit ?? 0m))
                    return AccountWarning;
                // Null means valid, and CanConfirm depends on exactly that.
                return null;
            }
        }

        public bool CanConfirm => IsEditable && ValidationMessage == null;

        /// <summary>
        /// Runs from ConfirmCommand. The guard stops a stale or direct invocation from sending an
        /// invalid result.
        /// </summary>
        private void Confirm()
        {
            if (!CanConfirm) return;
            var selections = BuildCappedCreditSelections();
            // Method?.Id is null for "No Payment". Notes and reference are trimmed, or null when
            // blank or hidden. The capped credit selections go out in two shapes along with their
            // sum.
            Confirmed?.Invoke(new CompleteOrderResult(
                IsPosRoute,
                Shipping,
                string.IsNullOrWhiteSpace(NotesText) ? null : NotesText.Trim(),
                SelectedPay.Method?.Id,
                SelectedPay.IsCash,
                AmountPaid,
                AppliedPayment,
                Change,
                ShowsReference && !string.IsNullOrWhiteSpace(ReferenceText) ? ReferenceText.Trim() : null,
                BuildBankDetails(),
                selections
                    .Select(s => new CreditApplicationPayload { CreditNoteId = s.Id, Amount = s.Amount })
                    .ToList(),
                selections.Sum(s => s.Amount),
                selections
                    .Select(s => new CreditNoteApplication
                    {
                        AmountApplied = s.Amount,
                        CreditNote = new CreditNoteRef { CreditNoteNo = s.Number },
                    })
                    .ToList()));
        }

        /// <summary>
        /// Selections in the cashier's order, trimmed so the applied amounts
        /// never exceed the order total.
        /// </summary>
        private List<(string Id, string Number, decimal Amount)> BuildCappedCreditSelections()
        {
            // Credits are capped against Total, not CashPayable. Example: Total 100 with selected
            // lines of 80 then 50 yields 80 and 20.
            var result = new List<(string, string, decimal)>();
            var remaining = Total;
            foreach (var line in CreditLines.Where(l => l.IsSelected && l.Applied > 0m))
            {
                // Once the total is covered, later selected lines are left out entirely.
                if (remaining <= 0m) break;
                var amount = Math.Min(line.Applied, remaining);
                if (amount <= 0m) continue;
                result.Add((line.Id, line.CreditNoteNo, amount));
                remaining -= amount;
            }
            return result;
        }

        private BankDetailsPayload BuildBankDetails()
        {
            // Other channels send no bank details even if the fields hold text.
            if (!ShowsBankPanel) return null;   // only bank and cheque payments carry details
            var details = new BankDetailsPayload
            {
                BankName = TrimOrNull(BankNameText),
                AccountName = TrimOrNull(AccountNameText),
                AccountNumber = TrimOrNull(AccountNumberText),
                CheckNumber = ShowsCheckFields ? TrimOrNull(CheckNumberText) : null,
                CheckDate = ShowsCheckFields
                    ? CheckDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                    : null,
            };
            // When every field is empty, null is returned instead of an empty details object.
            return details.BankName == null && details.AccountName == null &&
                   details.AccountNumber == null && details.CheckNumber == null &&
                   details.CheckDate == null
                ? null
                : details;
        }

        public bool IsBusy
        {
            get => _isBusy;
            // Set by the host around the submission. It toggles editability, the confirm label and
            // the add-customer button.
            set { if (SetProperty(ref _isBusy, value)) { OnPropertyChanged(nameof(IsEditable)); OnPropertyChanged(nameof(CanConfirm)); OnPropertyChanged(nameof(ConfirmLabel)); OnPropertyChanged(nameof(ShowAddCustomer)); } }
        }

        public bool IsDone
        {
            get => _isDone;
            // Private, so only MarkCompleted and MarkCompletedSale can finish the screen.
            // Finishing enables print-to-form and locks further edits.
            private set { if (SetProperty(ref _isDone, value)) { OnPropertyChanged(nameof(IsEditable)); OnPropertyChanged(nameof(CanConfirm)); OnPropertyChanged(nameof(CanPrintToForm)); OnPropertyChanged(nameof(ShowAddCustomer)); } }
        }

        public bool IsEditable => !IsBusy && !IsDone;

        /// <summary>
        /// Print-to-form is offered only after completion, with preprint enabled and a customer
        /// attached.
        /// </summary>
        public bool CanPrintToForm => IsDone && InvoicePreprintEnabled && HasCustomer;

        public string ConfirmLabel => IsBusy ? "Processing…" : IsPosRoute ? "Complete Sale (Enter)" : "Complete Order (Enter)";
        public string ResultText { get => _resultText; private set => SetProperty(ref _resultText, value); }
        public string ErrorText { get => _errorText; set => SetProperty(ref _errorText, value); }

        /// <summary>
        /// Clears busy before setting IsDone, so the label updates and the screen ends
        /// non-editable. The text shows the invoice's own total, not the local Total.
        /// </summary>
        public void MarkCompleted(Order order, Invoice invoice)
        {
            ErrorText = "";
            IsBusy = false;
            ResultText = $"Order {order.OrderNo}  ·  Invoice {invoice.InvoiceNo}  ·  Total {invoice.Total.ToString("N2", CultureInfo.InvariantCulture)}";
            IsDone = true;
        }

        /// <summary>
        /// Shows the change when there is any; otherwise it shows the locally computed total.
        /// </summary>
        public void MarkCompletedSale(string transactionNo, decimal change)
        {
            ErrorText = "";
            IsBusy = false;
            ResultText = change > 0m
                ? $"Sale {transactionNo}  ·  Change {change.ToString("N2", CultureInfo.InvariantCulture)}"
                : $"Sale {transactionNo}  ·  Total {TotalText}";
            IsDone = true;
        }

        /// <summary>
        /// Shared helper that turns blank or whitespace text into null and trims everything else.
        /// </summary>
        internal static string TrimOrNull(string s) =>
            string.IsNullOrWhiteSpace(s) ? null : s.Trim();

        /// <summary>A credit the customer can apply to this order.</summary>
        public class CreditLine : ViewModelBase
        {
            /// <summary>
            /// _onChanged is invoked without a null check, so the callback passed in must not be
            /// null.
            /// </summary>
            private readonly ApplicableCredit _credit;
            private readonly Action _onChanged;
            private bool _isSelected;
            private string _amountText;

            public CreditLine(ApplicableCredit credit, Action onChanged)
            {
                _credit = credit;
                _onChanged = onChanged;
                // Pre-filled with the whole remaining balance, so selecting a credit applies all
                // of it by default.
                _amountText = credit.RemainingAmount.ToString("N2", CultureInfo.InvariantCulture);
            }

            public string Id => _credit.Id;
            /// <summary>
            /// A missing credit note number becomes "" instead of null.
            /// </summary>
            public string CreditNoteNo => _credit.CreditNoteNo ?? "";
            public string ReasonLabel => _credit.ReasonLabel;
            public decimal RemainingAmount => _credit.RemainingAmount;
            public string RemainingText => _credit.RemainingAmount.ToString("N2", CultureInfo.InvariantCulture);
            public string ExpiryDate => _credit.ExpiryDate;
            public bool HasExpiry => !string.IsNullOrWhiteSpace(_credit.ExpiryDate);

            public bool IsSelected
            {
                get => _isSelected;
                set
                {
                    // The parent is told only on a real change, so it recomputes only then.
                    if (SetProperty(ref _isSelected, value))
                    {
                        OnPropertyChanged(nameof(Applied));
                        _onChanged();
                    }
                }
            }

            public string AmountText
            {
                get => _amountText;
                set
                {
                    if (SetProperty(ref _amountText, value))
                    {
                        OnPropertyChanged(nameof(Applied));
                        // Amount edits on an unselected line do not reach the parent, because such
                        // a line applies nothing.
                        if (IsSelected) _onChanged();
                    }
                }
            }

            /// <summary>What this credit will absorb — capped, per line, at its remaining balance.</summary>
            public decimal Applied
            {
                get
                {
                    // Example with a remaining balance of 40: typing "55" applies 40, and typing
                    // "abc" or "-3" applies 0.
                    if (!IsSelected) return 0m;
                    var typed = decimal.TryParse(_amountText, System.Globalization.NumberStyles.Number,
                                    CultureInfo.InvariantCulture, out var v) && v > 0m ? v : 0m;
                    return Math.Min(typed, RemainingAmount);
                }
            }
        }

        /// <summary>
        /// One payment channel choice; "no payment" (no method) takes no money now.
        /// </summary>
        public class PayOption : ViewModelBase
        {
            private bool _isSelected;

            /// <summary>
            /// A null method marks the "No Payment" choice.
            /// </summary>
            public PayOption(PaymentMethod method, string name)
            {
                Method = method;
                Name = name;
            }

            public PaymentMethod Method { get; }
            public string Name { get; }
            public bool IsNoPayment => Method == null;
            /// <summary>
            /// Compares Type case-sensitively with lowercase values. Any other type is none of
            /// cash, bank or cheque and so counts as a reference-requiring channel.
            /// </summary>
            public bool IsCash => Method?.Type == "cash";
            public bool IsBank => Method?.Type == "bank";
            public bool IsCheck => Method?.Type == "check";

            public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }
        }
    }
}
