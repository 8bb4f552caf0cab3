using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.Core.Cart;

/// <summary>Which named price rung a cart line records - the PC port of apps/web ordersConvert.ts
/// linePriceLevelId. A custom price records nothing; an explicit unit pick, or an order channel's
/// default rung, tags the line, while a plain counter sale at the default rung records nothing.</summary>
public static class LinePriceLevel
{
    public static string? For(PosPriceTier? tier, bool hasCustomPrice, bool isOrderChannel)
    {
        // A custom price or no tier always records no level, even on an order channel.
        if (hasCustomPrice || tier is null)
        {
            return null;
        }
        // The default rung is recorded only on an order channel; elsewhere any non-default rung is
        // recorded.
        return !isOrderChannel && tier.IsDefault ? null : tier.PriceLevelId;
    }
}
