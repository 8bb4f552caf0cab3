namespace Seldarix.Terminal.Core.Cart;

using Seldarix.Terminal.Core.Api;

/// <summary>The picked price level OR the amount that will go on the line —
/// a listed tier, or a typed manual price when custom prices are allowed.
/// Pure state, built by <see cref="PriceEntryResolver.Resolve"/>.</summary>
public sealed record PriceEntry(
    PosPriceTier? Tier,
    decimal? CustomPrice,
    string? Error)
{
    /// <summary>
    /// Error is the only validity signal; a valid entry carries exactly one of Tier or CustomPrice.
    /// </summary>
    public bool IsValid => Error is null;

    /// <summary>The line takes a typed manual price rather than a listed tier.</summary>
    public bool IsCustom => CustomPrice is not null;
}

public static class PriceEntryResolver
{
    public static PriceEntry Resolve(string? text, IReadOnlyList<PosPriceTier> tiers,
        bool allowCustom)
    {
        // Null text becomes empty, so it matches no tier and fails the price parse.
        var trimmed = text?.Trim() ?? "";

        // Tier names match case-insensitively after trimming, and a tier wins over a numeric parse
        // of the same text.
        var tier = tiers.FirstOrDefault(t =>
            string.Equals(t.Display, trimmed, StringComparison.OrdinalIgnoreCase));
        if (tier is not null) return new PriceEntry(tier, null, null);

        if (!allowCustom) return new PriceEntry(null, null, "Pick a price tier");

        var custom = PriceOverrideRules.ParsePrice(trimmed);
        if (custom is null) return new PriceEntry(null, null, "Enter a price or pick a tier");
        // Zero and negative prices are refused even though they parse.
        if (custom.Value <= 0) return new PriceEntry(null, null, "Custom price must be more than zero");

        return new PriceEntry(null, custom, null);
    }
}
