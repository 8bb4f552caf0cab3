using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>One tendered method line for a drawer-close summary. Immutable.</summary>
public sealed record PosMethodLine(string Name, string AmountText);

public static class PosMoney
{
    /// <summary>₱-formatted figure with two decimals.</summary>
    public static string Format(decimal value) => $"₱{value.ToString("N2", System.Globalization.CultureInfo.InvariantCulture)}";

    /// <summary>Cash-count variance copy: over / short / balanced / unknown.
    /// Token drives the green/red/neutral tint.</summary>
    public static (string Text, string Token) Variance(decimal? v) => v switch
    {
        null => ("—", "neutral"),
        0m => ("Balanced", "neutral"),
        > 0m => ($"Over {Format(v.Value)}", "green"),
        _ => ($"Short {Format(-v.Value)}", "red"),
    };
}
