namespace Seldarix.Terminal.Core.Cart;

/// <summary>
/// Which route a sale takes: walk-in + cash → the POS route; a customer or a
/// non-cash tender → the order route.
/// </summary>
public static class SaleRouting
{
    /// <summary>Walk-in and cash → the POS route.</summary>
    public static bool IsPosRoute(bool hasCustomer, bool tenderIsCash) =>
        !hasCustomer && tenderIsCash;

    /// <summary>
    /// Any customer or any non-cash tender lands here; for example, a walk-in paying by card.
    /// </summary>
    public static bool IsOrderRoute(bool hasCustomer, bool tenderIsCash) =>
        !IsPosRoute(hasCustomer, tenderIsCash);

    /// <summary>The order route needs a customer attached.</summary>
    public static bool NeedsCustomer(bool hasCustomer, bool tenderIsCash) =>
        IsOrderRoute(hasCustomer, tenderIsCash) && !hasCustomer;
}
