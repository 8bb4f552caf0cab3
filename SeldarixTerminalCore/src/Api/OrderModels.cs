/*
 * Defines the order-side request and response shapes. These are orders with items and invoices, a
 * payment request that can carry bank details and credit-note applications, a credit-limit check,
 * the order-plus-invoice result of completing an order, and credits available to apply. JsonIgnore
 * conditions decide which null fields are left out when a request is written. Property defaults
 * decide what a response yields when a key is missing. OrderCreatedByConverter is also used by the
 * invoice models, and it reads created_by as a user only when the JSON value is an object.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Seldarix.Terminal.Core.Api;

/// <summary>
/// One element of ApplyPaymentRequest.CreditApplications, pairing a credit note id with the amount
/// to draw from that note.
/// </summary>
public class CreditApplicationPayload
{
    [JsonPropertyName("credit_note_id")] public string CreditNoteId { get; set; } = "";
    public decimal Amount { get; set; }
}

/// <summary>
/// Issue and expiry dates stay as the raw payload strings rather than being parsed into DateTime
/// like the dates on Order. IsExpired arrives as its own flag.
/// </summary>
public class ApplicableCredit
{
    public string Id { get; set; } = "";
    [JsonPropertyName("credit_note_no")] public string? CreditNoteNo { get; set; }
    [JsonPropertyName("reason_label")] public string? ReasonLabel { get; set; }
    [JsonPropertyName("remaining_amount")] public decimal RemainingAmount { get; set; }
    [JsonPropertyName("issue_date")] public string? IssueDate { get; set; }
    [JsonPropertyName("expiry_date")] public string? ExpiryDate { get; set; }
    [JsonPropertyName("is_expired")] public bool IsExpired { get; set; }
}

/// <summary>
/// Both parts default to fresh instances, so when either key is absent from the response the caller
/// gets an empty object rather than null.
/// </summary>
public class OrderCompletionResult
{
    public Order Order { get; set; } = new();
    public Invoice Invoice { get; set; } = new();
}

/// <summary>
/// CashTendered and CreditApplications are dropped from the written JSON when null. The other
/// nullable fields, BankDetails included, are written as explicit nulls.
/// </summary>
public class ApplyPaymentRequest
{
    public decimal Amount { get; set; }
    [JsonPropertyName("payment_method_id")] public string? PaymentMethodId { get; set; }
    [JsonPropertyName("payment_date")] public string? PaymentDate { get; set; }
    [JsonPropertyName("reference_no")] public string? ReferenceNo { get; set; }
    public string? Notes { get; set; }
    [JsonPropertyName("cash_tendered"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public decimal? CashTendered { get; set; }
    /// <summary>
    /// Check fields sit beside the account fields in one object; each is nullable and is written as
    /// null when unset.
    /// </summary>
    [JsonPropertyName("bank_details")] public BankDetailsPayload? BankDetails { get; set; }
    [JsonPropertyName("credit_applications"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<CreditApplicationPayload>? CreditApplications { get; set; }
}

public class BankDetailsPayload
{
    [JsonPropertyName("bank_name")] public string? BankName { get; set; }
    [JsonPropertyName("account_name")] public string? AccountName { get; set; }
    [JsonPropertyName("account_number")] public string? AccountNumber { get; set; }
    [JsonPropertyName("check_number")] public string? CheckNumber { get; set; }
    [JsonPropertyName("check_date")] public string? CheckDate { get; set; }
    [JsonPropertyName("check_amount")] public decimal? CheckAmount { get; set; }
}

/// <summary>
/// Carries both a single Invoice and an Invoices list, each bound to its own key and filled
/// independently. Items and Invoices default to empty lists.
/// </summary>
public class Order
{
    public string Id { get; set; } = "";
    [JsonPropertyName("order_no")] public string? OrderNo { get; set; }
    public string Status { get; set; } = "";
    [JsonPropertyName("return_status")] public string? ReturnStatus { get; set; }
    [JsonPropertyName("created_by"), JsonConverter(typeof(OrderCreatedByConverter))]
    public OrderUser? CreatedBy { get; set; }
    [JsonPropertyName("customer_id")] public string? CustomerId { get; set; }
    public decimal Subtotal { get; set; }
    [JsonPropertyName("discount_amount")] public decimal DiscountAmount { get; set; }
    [JsonPropertyName("shipping_amount")] public decimal ShippingAmount { get; set; }
    [JsonPropertyName("tax_amount")] public decimal TaxAmount { get; set; }
    public decimal Total { get; set; }
    [JsonPropertyName("amount_paid")] public decimal AmountPaid { get; set; }
    [JsonPropertyName("amount_due")] public decimal AmountDue { get; set; }
    [JsonPropertyName("payment_status")] public string? PaymentStatus { get; set; }
    [JsonPropertyName("order_date")] public DateTime? OrderDate { get; set; }
    [JsonPropertyName("expected_delivery_date")] public DateTime? ExpectedDeliveryDate { get; set; }
    [JsonPropertyName("delivered_at")] public DateTime? DeliveredAt { get; set; }
    public OrderPlaceRef? Warehouse { get; set; }
    public OrderPlaceRef? Branch { get; set; }
    public string? Notes { get; set; }
    public Customer? Customer { get; set; }
    public Invoice? Invoice { get; set; }
    public List<OrderItem> Items { get; set; } = new();
    public List<Invoice> Invoices { get; set; } = new();
}

public class OrderPlaceRef
{
    public string Id { get; set; } = "";
    public string? Name { get; set; }
}

/// <summary>
/// Allowed defaults to true, so a response that omits it is read as permitting the order.
/// Applicable defaults to false, and the amounts stay null when absent.
/// </summary>
public class OrderCreditCheck
{
    public bool Applicable { get; set; }
    [JsonPropertyName("credit_limit")] public decimal? CreditLimit { get; set; }
    public decimal? Outstanding { get; set; }
    [JsonPropertyName("order_total")] public decimal? OrderTotal { get; set; }
    [JsonPropertyName("over_by")] public decimal? OverBy { get; set; }
    public bool Allowed { get; set; } = true;
}

/// <summary>
/// Handles created_by fields that may hold either a user object or some other JSON value.
/// Non-objects are mapped to null so that the enclosing model still deserializes.
/// </summary>
public class OrderCreatedByConverter : JsonConverter<OrderUser?>
{
    public override OrderUser? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Any non-object token, such as a string, a number, null or an array, is skipped and read
        // as null. For an array, Skip advances to its closing bracket so the reader stays aligned
        // for the next property.
        if (reader.TokenType != JsonTokenType.StartObject) { reader.Skip(); return null; }
        // Reads the object as an OrderUser using the caller's options, which leaves the reader on
        // the closing brace as a converter must.
        return JsonSerializer.Deserialize<OrderUser>(ref reader, options);
    }

    /// <summary>
    /// Writes the user through the serializer with the same options; a null value is written as
    /// JSON null.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, OrderUser? value, JsonSerializerOptions options)
        => JsonSerializer.Serialize(writer, value, options);
}

public class OrderItem
{
    public decimal Quantity { get; set; }
    public string? Unit { get; set; }
    [JsonPropertyName("unit_price")] public decimal UnitPrice { get; set; }
    [JsonPropertyName("discount_amount")] public decimal DiscountAmount { get; set; }
    [JsonPropertyName("line_total")] public decimal LineTotal { get; set; }
    public InvoiceItemProduct? Product { get; set; }
    public InvoiceItemVariant? Variant { get; set; }
    [JsonPropertyName("batch")] public InvoiceItemBatch? Batch { get; set; }
    /// <summary>
    /// Nullable, so a payload without returned_quantity stays null, distinct from an explicit 0.
    /// </summary>
    [JsonPropertyName("returned_quantity")] public decimal? ReturnedQuantity { get; set; }
    [JsonPropertyName("price_level")] public PriceLevelRef? PriceLevel { get; set; }
}
