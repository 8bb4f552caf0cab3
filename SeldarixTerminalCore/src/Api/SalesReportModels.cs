using System.Text.Json.Serialization;

namespace Seldarix.Terminal.Core.Api;

/// <summary>One slice of the sales-by-payment-method donut.</summary>
public class SalesPaymentMethod
{
    [JsonPropertyName("payment_method_name")] public string? PaymentMethodName { get; set; }
    [JsonPropertyName("total_amount")] public decimal TotalAmount { get; set; }
    /// <summary>Server-computed share of the total, shown in the legend as-is.</summary>
    public decimal Percentage { get; set; }
}

/// <summary>One AR collection row of the printed sales report; Datetime is display text.</summary>
public class SalesPrintArPayment
{
    public string? Reference { get; set; }
    public string? Datetime { get; set; }
    public string? Customer { get; set; }
    [JsonPropertyName("applied_to")] public string? AppliedTo { get; set; }
    public string? Method { get; set; }
    public decimal Amount { get; set; }
}
