using System.Globalization;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>One-field picker for a manual percentage discount — the amount is
/// derived and the net total previewed live, so the cashier never types the
/// money.</summary>
public class PercentDiscountViewModel : ViewModelBase
{
    private readonly decimal _baseAmount;

    /// <summary>Percentage, 0 < x ≤ 100. View applies its own dialog result.</summary>
    public Action<decimal>? Applied;
    public Action? Cancelled;

    public PercentDiscountViewModel(string title, decimal baseAmount, decimal? initialPercent = null)
    {
        Title = title;
        _baseAmount = baseAmount;
        // An initial percent of zero, negative or null leaves the field empty rather than
        // prefilled, so the picker opens with no error shown.
        _percentText = initialPercent is > 0 ? initialPercent.Value.ToString("0.##", CultureInfo.InvariantCulture) : "";
        ApplyCommand = new RelayCommand(_ => Apply(), _ => CanApply);
        CancelCommand = new RelayCommand(_ => Cancelled?.Invoke());
    }

    public string Title { get; }

    // ── Money primitives: top-level strings (gotchas: no Tuple, no ?.ToString) ──
    public string BaseText => _baseAmount.ToString("N2", CultureInfo.InvariantCulture);
    private string _percentText;

    public string PercentText
    {
        get => _percentText;
        set
        {
            // Every derived figure reads PercentText, so each is raised here; one missed would
            // leave the preview or Apply state stale.
            if (SetProperty(ref _percentText, value))
            {
                OnPropertyChanged(nameof(PreviewText));
                OnPropertyChanged(nameof(NetText));
                OnPropertyChanged(nameof(HasError));
                OnPropertyChanged(nameof(ErrorText));
                OnPropertyChanged(nameof(CanApply));
            }
        }
    }

    // TryParse IS the field's validation: no stray letters get stripped or
    // shift the number under the cashier's fingers.
    private decimal? Parsed => decimal.TryParse(PercentText, NumberStyles.Number,
        CultureInfo.InvariantCulture, out var p) ? p : null;

    // The preview and the order line round identically
    // (MidpointRounding.AwayFromZero): a half-centavo tier (10% of ₱98.05) must
    // preview the very amount the order discounts, in every locale.
    public decimal PreviewAmount => Parsed is > 0 ? Math.Round(_baseAmount * Parsed.Value / 100m, 2, MidpointRounding.AwayFromZero) : 0m;
    public string PreviewText => "−" + PreviewAmount.ToString("N2", CultureInfo.InvariantCulture);
    /// <summary>
    /// Clamped at zero, so a 100% discount previews a net of 0.00 and never a negative total.
    /// </summary>
    public string NetText => Math.Max(0m, _baseAmount - PreviewAmount).ToString("N2", CultureInfo.InvariantCulture);

    public string? ErrorText
    {
        get
        {
            if (Parsed is { } p)
            {
                if (p <= 0) return "Percentage must be more than zero";
                if (p > 100) return "Percentage cannot exceed 100";
                return null;
            }
            // Blank input is not an error, only unparseable text; Apply stays disabled either way
            // because Parsed is null.
            return PercentText.Trim().Length == 0 ? null : "Enter a percentage";
        }
    }

    public bool HasError => ErrorText is not null;
    /// <summary>
    /// Same bounds as ErrorText and Apply: greater than zero, at most 100.
    /// </summary>
    public bool CanApply => Parsed is { } p && p > 0 && p <= 100;

    public RelayCommand ApplyCommand { get; }
    public RelayCommand CancelCommand { get; }

    private void Apply()
    {
        // Rechecks the bounds even though CanApply gates the command, so a direct call cannot emit
        // an out-of-range percentage.
        if (Parsed is { } p && p > 0 && p <= 100) Applied?.Invoke(p);
    }
}
