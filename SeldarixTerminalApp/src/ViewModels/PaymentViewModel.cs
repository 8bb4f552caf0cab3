/*
 * Drives the payment dialog: it derives the total from subtotal minus discount, parses the
 * cashier's typed amount into tendered and change, and enables completion only when an active
 * method was found and the amount covers the total. Completing hands one payment line to the
 * Confirmed callback; the host then sets ErrorText on failure or calls MarkCompleted, which locks
 * the dialog in its done state. Each change to AmountText re-raises every derived figure so bound
 * controls and the command's enabled state stay current.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// Payment modal — cashier keys the tendered amount, sees change, and pays
/// with the cash method (the only runtime method).
/// The host posts the sale on <c>Confirmed</c> and calls <see cref="MarkCompleted"/>;
/// the modal stays open (Done state) through the post-checkout steps.
/// </summary>
public class PaymentViewModel : ViewModelBase
{
    /// <summary>
    /// Id put on every payment line; stays null when no active method was supplied, which keeps
    /// completion disabled.
    /// </summary>
    private readonly string? _cashMethodId;
    private string _amountText;
    private bool _isBusy;
    private bool _isDone;
    private string _errorText;

    public Action<IReadOnlyList<TransactionPaymentPayload>>? Confirmed;
    public Action? Cancelled;

    public RelayCommand CompleteCommand { get; }
    public RelayCommand CancelCommand { get; }

    public PaymentViewModel(
        decimal subtotal,
        decimal discountAmount,
        IEnumerable<PaymentMethod> methods,
        bool isOffline)
    {
        Subtotal = subtotal;
        DiscountAmount = discountAmount;
        // Clamped so a discount larger than the subtotal yields zero, not a negative total: 50
        // minus 60 gives 0.
        Total = Math.Max(0m, subtotal - discountAmount);
        IsOffline = isOffline;
        var active = methods.Where(m => m.IsActive).ToList();
        // Prefers an active method typed "cash" or named "cash" in any letter case, and otherwise
        // takes the first active method of any type.
        _cashMethodId = (active.FirstOrDefault(m => m.Type == "cash" || m.Name.Equals("cash", StringComparison.OrdinalIgnoreCase)) ?? active.FirstOrDefault())?.Id;

        _amountText = "";
        _errorText = "";
        // Default the tendered amount to the total; the cashier overrides for change.
        AmountText = Total.ToString("N2", CultureInfo.InvariantCulture);

        CompleteCommand = new RelayCommand(_ => Complete(), _ => CanComplete);
        CancelCommand = new RelayCommand(_ => Cancelled?.Invoke(), _ => !IsBusy);
    }

    /// <summary>Grand total due.</summary>
    public decimal Total { get; }
    public string TotalText => Total.ToString("N2", CultureInfo.InvariantCulture);

    public bool IsOffline { get; }

    public decimal Subtotal { get; }
    public decimal DiscountAmount { get; }
    public string SubtotalText => Subtotal.ToString("N2", CultureInfo.InvariantCulture);
    public string DiscountText => DiscountAmount.ToString("N2", CultureInfo.InvariantCulture);
    public bool HasDiscount => DiscountAmount > 0;

    public string AmountText
    {
        get => _amountText;
        set { if (SetProperty(ref _amountText, value)) RaiseTotals(); }
    }

    private static decimal Parse(string? text)
        => decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var v) && v > 0 ? v : 0m;

    public decimal Tendered => Parse(AmountText);
    public string TenderedText => Tendered.ToString("N2", CultureInfo.InvariantCulture);

    /// <summary>
    /// Never negative: a short tender shows 0.00 change rather than a negative amount.
    /// </summary>
    public decimal Change => Math.Max(0m, Tendered - Total);
    public string ChangeText => Change.ToString("N2", CultureInfo.InvariantCulture);
    public bool HasChange => Change > 0.001m;
    /// <summary>
    /// The 0.001 margin treats differences below a tenth of a cent as equal, so 10.00 tendered
    /// against 10.00 due is neither short nor owed change.
    /// </summary>
    public bool IsShort => Tendered < Total - 0.001m;

    /// <summary>
    /// Apart from the busy, done and method checks, this is exactly the opposite of IsShort.
    /// </summary>
    public bool CanComplete => IsEditable && _cashMethodId != null && Tendered >= Total - 0.001m;

    public bool IsEditable => !IsBusy && !IsDone;

    public bool IsBusy
    {
        get => _isBusy;
        set
        {
            // IsBusy is only set from outside or by MarkCompleted; Complete itself never sets it.
            if (SetProperty(ref _isBusy, value))
            {
                OnPropertyChanged(nameof(CanComplete));
                OnPropertyChanged(nameof(CompleteLabel));
                OnPropertyChanged(nameof(IsEditable));
            }
        }
    }
    public string CompleteLabel => IsBusy ? "Processing…" : "Complete Sale (Enter)";

    /// <summary>Sale is done; stays open for post-checkout actions.</summary>
    public bool IsDone
    {
        get => _isDone;
        private set
        {
            if (SetProperty(ref _isDone, value))
            {
                OnPropertyChanged(nameof(CanComplete));
                OnPropertyChanged(nameof(IsEditable));
            }
        }
    }

    /// <summary>Host calls this once the sale posts (online or queued).</summary>
    public void MarkCompleted()
    {
        // Clears a failure message from an earlier attempt so it does not linger in the done
        // state.
        ErrorText = "";
        IsBusy = false;
        IsDone = true;
    }

    /// <summary>Host sets this to surface a posting failure.</summary>
    public string ErrorText
    {
        get => _errorText;
        set => SetProperty(ref _errorText, value);
    }

    private void Complete()
    {
        // Repeats the guard so a direct call cannot confirm a short or locked sale.
        if (!CanComplete || _cashMethodId == null) return;
        Confirmed?.Invoke(new[]
        {
            new TransactionPaymentPayload { PaymentMethodId = _cashMethodId, Amount = Tendered },
        });
    }

    /// <summary>
    /// Re-raises everything derived from AmountText, including CanComplete so the bound button
    /// refreshes.
    /// </summary>
    private void RaiseTotals()
    {
        OnPropertyChanged(nameof(Tendered));
        OnPropertyChanged(nameof(TenderedText));
        OnPropertyChanged(nameof(Change));
        OnPropertyChanged(nameof(ChangeText));
        OnPropertyChanged(nameof(HasChange));
        OnPropertyChanged(nameof(IsShort));
        OnPropertyChanged(nameof(CanComplete));
    }
}
