namespace Seldarix.Terminal.Core.Cart;

using Seldarix.Terminal.Core.Api;

/// <summary>
/// The pre-selected tier in the terminal price picker: the selected customer's
/// own level, then the active channel's default level, then the tier flagged
/// as default, then the first tier. It is only a default — the cashier may
/// pick any tier.
/// </summary>
public static class PriceTierSelection
{
    public static PosPriceTier? Default(IReadOnlyList<PosPriceTier> tiers,
        string? customerPriceLevelId, string? channelDefaultLevelId = null)
    {
        // Blank ids are skipped so they never match a tier with an empty level id.
        if (!string.IsNullOrWhiteSpace(customerPriceLevelId))
        {
            var own = tiers.FirstOrDefault(t => t.PriceLevelId == customerPriceLevelId);
            // An id that matches no tier falls through to the next rule instead of returning null.
            if (own is not null) return own;
        }

        if (!string.IsNullOrWhiteSpace(channelDefaultLevelId))
        {
            var channel = tiers.FirstOrDefault(t => t.PriceLevelId == channelDefaultLevelId);
            if (channel is not null) return channel;
        }

        // An empty tier list returns null; callers must handle no default.
        return tiers.FirstOrDefault(t => t.IsDefault) ?? tiers.FirstOrDefault();
    }
}
