/*
 * Describes the invoice JSON shapes exchanged with the API through System.Text.Json. These are a
 * full invoice with its items, payments and credit-note applications, a lighter payable-invoice
 * row, a payment record and the body of a void request. Snake_case wire names are bound with
 * JsonPropertyName. Every created_by goes through OrderCreatedByConverter, so a value that is not
 * an object reads as null. PayableInvoice adds display strings built from its deserialized fields,
 * and these are kept out of written JSON.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json.Serialization;
using Seldarix.Terminal.Core.Formatting;

namespace Seldarix.Terminal.Core.Api;

public class Invoice
{
    /// <summary>
    /// Id, Status and the collections have non-null defaults, so an invoice whose payload omits
    /// them still gives empty strings and empty lists to callers.
    /// </summary>
    public string Id { get; set; } = "";
    [JsonPropertyName("invoice_no")] public string? InvoiceNo { get; set; }
    [JsonPropertyName("order_id")] public string? OrderId { get; set; }
    [JsonPropertyName("issue_date")] public DateTime? IssueDate { get; set; }
    public string Status { get; set; } = "";
    public decimal Subtotal { get; set; }
    [JsonPropertyName("discount_amount")] public decimal DiscountAmount { get; set; }
    [JsonPropertyName("tax_amount")] public decimal TaxAmount { get; set; }
    public decimal Total { get; set; }
    [JsonPropertyName("amount_paid")] public decimal AmountPaid { get; set; }
    [JsonPropertyName("amount_due")] public decimal AmountDue { get; set; }
    [JsonPropertyName("void_status")] public string? VoidStatus { get; set; }
    [JsonPropertyName("void_reason")] public string? VoidReason { get; set; }
    [JsonPropertyName("void_requested_at")] public DateTime? VoidRequestedAt { get; set; }
    [JsonPropertyName("due_date")] public DateTime? DueDate { get; set; }
    [JsonPropertyName("created_at")] public DateTime? CreatedAt { get; set; }
    public string? Notes { get; set; }
    public string? Terms { get; set; }
    /// <summary>
    /// Read through OrderCreatedByConverter, so a created_by sent as a bare string, number or null
    /// leaves CreatedBy null instead of making deserialization throw.
    /// </summary>
    [JsonPropertyName("created_by"), JsonConverter(typeof(OrderCreatedByConverter))]
    public OrderUser? CreatedBy { get; set; }
    public OrderPlaceRef? Branch { get; set; }
    public InvoiceOrderRef? Order { get; set; }
    public Customer? Customer { get; set; }
    public List<InvoiceItem> Items { get; set; } = new();
    public List<InvoicePayment> Payments { get; set; } = new();
    /// <summary>
    /// Each entry pairs the amount taken from one credit note with a reference to that note; the
    /// list is empty when the key is absent.
    /// </summary>
    [JsonPropertyName("credit_note_applications")] public List<InvoiceCreditApplication> CreditNoteApplications { get; set; } = new();
}

public class InvoiceOrderRef
{
    public string Id { get; set; } = "";
    [JsonPropertyName("order_no")] public string? OrderNo { get; set; }
}

public class InvoiceCreditApplication
{
    [JsonPropertyName("amount_applied")] public decimal AmountApplied { get; set; }
    [JsonPropertyName("credit_note")] public CreditNoteRef? CreditNote { get; set; }
}

/// <summary>
/// A payable-invoice row carries only the amounts and dates needed to pick an invoice to pay, plus
/// the customer that feeds the display properties below.
/// </summary>
public class PayableInvoice
{
    public string Id { get; set; } = "";
    [JsonPropertyName("invoice_no")] public string? InvoiceNo { get; set; }
    [JsonPropertyName("issue_date")] public DateTime? IssueDate { get; set; }
    [JsonPropertyName("due_date")] public DateTime? DueDate { get; set; }
    public decimal Total { get; set; }
    [JsonPropertyName("amount_paid")] public decimal AmountPaid { get; set; }
    [JsonPropertyName("amount_due")] public decimal AmountDue { get; set; }
    public string? Status { get; set; }
    public Customer? Customer { get; set; }

    // Computed, not serialized.
    [JsonIgnore]
    public string CustomerName => Customer?.DisplayName is { } n && !string.IsNullOrWhiteSpace(n) ? n : "Walk-in";
    /// <summary>
    /// Label, RowTitle and RowMeta all build on CustomerName, which returns "Walk-in" when Customer
    /// is null or its DisplayName is null or whitespace. JsonIgnore keeps these getter-only
    /// properties out of serialized output, which would otherwise include them.
    /// </summary>
    [JsonIgnore]
    public string Label => $"{InvoiceNo} — {CustomerName}";
    [JsonIgnore]
    public string RowTitle => $"{InvoiceNo}  ·  {CustomerName}";
    /// <summary>
    /// The "Issued …" part is added only when IssueDate has a value. With no date and AmountDue
    /// 1234.5 the result is "Due ₱1,234.50".
    /// </summary>
    [JsonIgnore]
    public string RowMeta => $"{(IssueDate is { } d ? "Issued " + DateFmt.Date(d) + "  ·  " : "")}Due {Money(AmountDue)}";

    /// <summary>
    /// The invariant culture fixes comma grouping and a period decimal point whatever the machine
    /// locale, and N2 always gives two places, so 5 becomes "₱5.00".
    /// </summary>
    private static string Money(decimal v) => "₱" + v.ToString("N2", CultureInfo.InvariantCulture);
}

public class VoidInvoiceRequest
{
    /// <summary>
    /// The whole void request body; VoidReason defaults to an empty string, so void_reason is
    /// always written as a string and never as null.
    /// </summary>
    [JsonPropertyName("void_reason")]
    public string VoidReason { get; set; } = "";
}

public class InvoicePayment
{
    public string Id { get; set; } = "";
    [JsonPropertyName("payment_no")] public string? PaymentNo { get; set; }
    [JsonPropertyName("payment_date")] public DateTime? PaymentDate { get; set; }
    [JsonPropertyName("created_by"), JsonConverter(typeof(OrderCreatedByConverter))]
    public OrderUser? CreatedBy { get; set; }
    public decimal Amount { get; set; }
    /// <summary>
    /// Nullable, so a payment whose payload omits or nulls the cash fields keeps them null rather
    /// than zero.
    /// </summary>
    [JsonPropertyName("cash_tendered")] public decimal? CashTendered { get; set; }
    [JsonPropertyName("change_amount")] public decimal? ChangeAmount { get; set; }
    [JsonPropertyName("reference_no")] public string? ReferenceNo { get; set; }
    [JsonPropertyName("payment_method")] public PaymentMethod? PaymentMethod { get; set; }
}
