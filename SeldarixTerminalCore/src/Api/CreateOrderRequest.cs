using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Seldarix.Terminal.Core.Api;

/// <summary>
/// Request body for POST /orders. Every field not set here keeps its
/// server default.
/// </summary>
public class CreateOrderRequest
{
    [JsonPropertyName("customer_id")] public string CustomerId { get; set; } = "";
    /// <summary>Order date as yyyy-MM-dd.</summary>
    [JsonPropertyName("order_date")] public string? OrderDate { get; set; }
    /// <summary>
    /// Null keeps the server default, while 0 sends an explicit zero.
    /// </summary>
    [JsonPropertyName("discount_amount")] public decimal? DiscountAmount { get; set; }
    [JsonPropertyName("shipping_amount")] public decimal? ShippingAmount { get; set; }
    public string? Notes { get; set; }
    public List<OrderItemPayload> Items { get; set; } = new();
}
