using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Seldarix.Terminal.Core.Api;

/// <summary>A tender type of GET /payment-methods (cash, bank, e-wallet, card, check, other).</summary>
public class PaymentMethod
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Type { get; set; } = "";
    [JsonPropertyName("sort_order")] public int? SortOrder { get; set; }
    [JsonPropertyName("is_active")] public bool IsActive { get; set; } = true;
}

/// <summary>The issuing business on a payment acknowledgement slip.</summary>
public class ReceiptCompany
{
    public string? Name { get; set; }
    public string? Address { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? Tin { get; set; }
}

/// <summary>The paying customer on a payment acknowledgement slip.</summary>
public class ReceiptCustomer
{
    public string? Name { get; set; }
    public string? Address { get; set; }
    public string? Phone { get; set; }
    public string? Tin { get; set; }
}

/// <summary>
/// POST /payments/customers/{id}/allocate: one payment the server spreads over the customer's
/// open invoices, oldest first. A null InvoiceIds means all open invoices.
/// </summary>
public class AllocatePaymentRequest : ApplyPaymentRequest
{
    [JsonPropertyName("invoice_ids"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<string>? InvoiceIds { get; set; }
}
