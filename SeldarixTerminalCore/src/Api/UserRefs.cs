namespace Seldarix.Terminal.Core.Api;

/// <summary>The user who created an order, invoice or payment, or rang a sale up.</summary>
public class OrderUser : UserRef
{
}

/// <summary>The cashier on a POS session envelope.</summary>
public class SessionCashier : UserRef
{
}
