using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.Core.Cart;

/// <summary>Per-pack tier prices derived from each tier's base rate - the PC port of web cart.ts
/// baseTierToPack. A pack line's unit is derived from base x pack size, so the terminal's quoted
/// unit is identical to the unit sent with the sale.</summary>
public static class PackPricing
{
    /// <summary>A tier at base x multiplier. Display and derivation only - never persisted.</summary>
    public static PosPriceTier Rescale(PosPriceTier tier, decimal multiplier)
        => new()
        {
            PriceLevelId = tier.PriceLevelId,
            Name = tier.Name,
            Code = tier.Code,
            IsDefault = tier.IsDefault,
            Price = Round(tier.Price * multiplier),
        };

    /// <summary>Picker presets rescaled together.</summary>
    public static List<PosPriceTier> RescaleAll(IEnumerable<PosPriceTier> tiers, decimal multiplier)
        => tiers.Select(t => Rescale(t, multiplier)).ToList();

    /// <summary>Converts a unit price between conversion bases, e.g. a base-unit rate to the pack
    /// value the terminal computes and rings at. A non-positive source multiplier leaves the price as is.</summary>
    public static decimal Convert(decimal price, decimal fromMultiplier, decimal toMultiplier)
        => fromMultiplier <= 0 ? price : Round(price / fromMultiplier * toMultiplier);

    /// <summary>
    /// Rounded to 2 places, midpoint away from zero. Example: Convert(10.005, 1, 1) gives 10.01.
    /// </summary>
    private static decimal Round(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);
}
