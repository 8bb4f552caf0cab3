namespace Seldarix.Terminal.Core.Cart;

using System.Globalization;

/// <summary>Manual price entry at the terminal — allowed only online, with
/// <see cref="Permission"/>.</summary>
public static class PriceOverrideRules
{
    /// <summary>
    /// Permission name checked through ApiUser.HasPermission, so tenant admins always pass.
    /// </summary>
    public const string Permission = "pos.price.override";

    /// <summary>
    /// Offline blocks manual prices even with the permission.
    /// </summary>
    public static bool IsAvailable(bool hasPermission, bool isOffline) =>
        hasPermission && !isOffline;

    /// <summary>Invariant-culture decimal parse for a typed price. Null when
    /// the text is not a number — the caller decides what an absent price
    /// means.</summary>
    public static decimal? ParsePrice(string? text) =>
        decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture,
            out var value) ? value : null;
}
