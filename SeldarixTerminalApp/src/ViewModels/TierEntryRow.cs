/*
 * Holds one editable sell-price entry for a price level, with display texts fixed at construction
 * and the price kept as the raw text the user types. Each change to that text calls the supplied
 * callback so the owner can react, and PriceValue turns the text back into a number when needed.
 */
using System;
using System.Globalization;
using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>
/// One price-level row of the per-item tier-pricing card. The parent model seeds
/// <see cref="Price"/> and reads <see cref="PriceValue"/> when committing.
/// </summary>
public sealed class TierEntryRow : ViewModelBase
{
    private readonly Action _onEdited;
    private string _price;

    public TierEntryRow(PriceLevelRef level, decimal markup, decimal? was, decimal seededPrice, Action onEdited)
    {
        Level = level;
        Markup = markup;
        // Example: markup 12.5 gives "+12.5%", 10 gives "+10%".
        MarkupText = "+" + markup.ToString("0.##", CultureInfo.InvariantCulture) + "%";
        // A previous price of 1234.5 shows as "₱1,234.50"; null shows "—".
        WasText = was is { } w ? "₱" + w.ToString("N2", CultureInfo.InvariantCulture) : "—";
        // Uses the level code when present, else up to the first three letters of the name in
        // upper case ("Wholesale" gives "WHO"), else "TIER".
        Code = !string.IsNullOrEmpty(level.Code)
            ? level.Code
            : (level.Name is { Length: > 0 } n ? n[..Math.Min(3, n.Length)].ToUpperInvariant() : "TIER");
        Name = level.Name ?? "Tier";
        IsBase = level.IsDefault;
        _onEdited = onEdited;
        // Seeded with at most two decimals, so 99.999 starts as "100".
        _price = seededPrice.ToString("0.##", CultureInfo.InvariantCulture);
    }

    public PriceLevelRef Level { get; }
    public decimal Markup { get; }
    public string MarkupText { get; }
    public string WasText { get; }
    public string Code { get; }
    public string Name { get; }
    public bool IsBase { get; }

    public string Price
    {
        get => _price;
        set
        {
            // The callback fires only when the text really changes.
            if (SetProperty(ref _price, value)) _onEdited();
        }
    }

    /// <summary>
    /// Empty or unparsable text yields 0; thousands separators are accepted, so "1,250.50" gives
    /// 1250.50.
    /// </summary>
    public decimal PriceValue => decimal.TryParse(_price, NumberStyles.Number,
        CultureInfo.InvariantCulture, out var v) ? v : 0m;
}
