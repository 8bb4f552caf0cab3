using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Seldarix.Terminal.Core.Api;

/// <summary>One cart line of an order request.</summary>
public class OrderItemPayload
{
    [JsonPropertyName("product_id")] public string ProductId { get; set; } = "";
    [JsonPropertyName("variant_id")] public string? VariantId { get; set; }
    [JsonPropertyName("product_batch_id")] public string? ProductBatchId { get; set; }
    public decimal Quantity { get; set; }
    public string? Unit { get; set; }
    [JsonPropertyName("sell_uom")] public string SellUom { get; set; } = "base";
    [JsonPropertyName("unit_price")] public decimal UnitPrice { get; set; }
    [JsonPropertyName("price_level_id")] public string? PriceLevelId { get; set; }
    [JsonPropertyName("discount_type_id")] public string? DiscountTypeId { get; set; }
    /// <summary>Null when the line has no discount.</summary>
    [JsonPropertyName("discount_amount")] public decimal? DiscountAmount { get; set; }
}

/// <summary>
/// Request body for POST /orders/complete: the order, its invoice and an optional first payment
/// in one call. The payment fields stay null when no payment is taken.
/// </summary>
public class CompleteOrderRequest : CreateOrderRequest
{
    [JsonPropertyName("vat_inclusive")] public bool VatInclusive { get; set; }
    [JsonPropertyName("discount_type_id")] public string? DiscountTypeId { get; set; }
    [JsonPropertyName("discount_id_number")] public string? DiscountIdNumber { get; set; }
    [JsonPropertyName("discount_approved_by")] public string? DiscountApprovedBy { get; set; }

    [JsonPropertyName("payment_method_id")] public string? PaymentMethodId { get; set; }
    public decimal? Amount { get; set; }
    [JsonPropertyName("amount_tendered")] public decimal? AmountTendered { get; set; }
    /// <summary>Payment date as yyyy-MM-dd.</summary>
    [JsonPropertyName("payment_date")] public string? PaymentDate { get; set; }
    [JsonPropertyName("reference_no")] public string? ReferenceNo { get; set; }
    [JsonPropertyName("bank_details")] public BankDetailsPayload? BankDetails { get; set; }
    /// <summary>Left null, the key is not written at all.</summary>
    [JsonPropertyName("credit_applications"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<CreditApplicationPayload>? CreditApplications { get; set; }
}
