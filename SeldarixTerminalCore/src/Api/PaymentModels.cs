using System.Text.Json.Serialization;

namespace Seldarix.Terminal.Core.Api;

/// <summary>
/// Portal payment-allocation chips — <c>data[].allocations[]</c> on
/// <c>GET /metrics/client-transactions</c>. Only the identity the cashier portal sends (UUID
/// string or, later, <c>{ id = "pending" }</c>) is kept; the mirror stores it as JSON text so an
/// online/offline portal receives chips identical to the server wire shape.
/// </summary>
public class AllocatedPayment
{
    /// <summary>
    /// Defaults to an empty string when the chip carries no id. It is stored as JSON text and sent
    /// back unchanged, so it must keep the wire shape.
    /// </summary>
    public string Id { get; set; } = "";
}

/// <summary>
/// The embedded receipt of the offline oplog <c>payment.recorded</c> event — the
/// journal/invoice twin of <c>PosReceiptDocument</c> (POS) and <c>InvoiceReceiptDocument</c>
/// (order invoice). Backward-compatible: older events carry no <c>receipt</c> at all
/// (degraded remittance slip off the event envelope) or a v1 slip with no
/// <c>account</c>/<c>open_invoices</c>/<c>credit_notes</c>; a present <c>receipt</c> always
/// wins over the envelope. Version-gated: the terminal renders only slips whose
/// <c>receipt.version</c> it understands and otherwise falls back to the envelope.
/// </summary>
public class PaymentReceiptDocument
{
    /// <summary>
    /// Each section starts as an empty object, so a slip missing any section still deserializes,
    /// and renderers never see a null section from the constructor.
    /// </summary>
    public ReceiptCompany Company { get; set; } = new();
    public ReceiptDetails Receipt { get; set; } = new();
    public ReceiptCustomer Customer { get; set; } = new();
    /// <summary>
    /// Starts as an empty list, so a payment with no allocations renders zero rows instead of
    /// failing.
    /// </summary>
    public List<ReceiptAllocation> Allocations { get; set; } = new();

    /// <summary>Account position for the customer's remittance (v2+); nullable on v1 slips.</summary>
    public ReceiptAccount Account { get; set; } = new();

    /// <summary>Post-payment open-invoice list for "apply by hand" (v2+); empty on v1 slips.</summary>
    public List<ReceiptOpenInvoice> OpenInvoices { get; set; } = new();

    /// <summary>
    /// Nullable, so a slip with no generation time stays null and is not shown as the default
    /// DateTime.
    /// </summary>
    public DateTime? GeneratedAt { get; set; }
}

public class ReceiptDetails
{
    public string? Number { get; set; }
    public DateTime? PaidAt { get; set; }
    public string? PaidAtTime { get; set; }
    public string? Method { get; set; }
    public string? Reference { get; set; }
    public string? ReceivedBy { get; set; }
    /// <summary>
    /// A non-nullable decimal, so a missing amount reads as 0 and cannot be told apart from a real
    /// zero payment.
    /// </summary>
    public decimal Amount { get; set; }
    public string? AmountInWords { get; set; }
    public string? Notes { get; set; }
    /// <summary>
    /// Cash and credit-note parts are separate amounts. When one is missing from the JSON it reads
    /// as 0, which leaves the other part standing alone.
    /// </summary>
    public decimal CashAmount { get; set; }
    public decimal CreditNoteAmount { get; set; }

    /// <summary>Offline cash-in-words (lowercase + currency suffix) — the server reads the
    /// client's copy verbatim, so offline grammar stays correct where the server English
    /// balance grammar would not. Null on older slips: omitted when null, server fallback.</summary>
    public string? CashInWords { get; set; }
    /// <summary>
    /// Starts as an empty list, so a slip that applies no credit notes has nothing to iterate.
    /// </summary>
    public List<ReceiptCreditNote> CreditNotes { get; set; } = new();
}

public class ReceiptCreditNote
{
    public string? Number { get; set; }
    public decimal Amount { get; set; }
}

public class ReceiptAllocation
{
    public string? InvoiceNumber { get; set; }
    public DateTime? IssuedAt { get; set; }
    public DateTime? DueAt { get; set; }
    /// <summary>
    /// Nullable, unlike AmountApplied: an unknown invoice total, prior payment or balance stays
    /// null instead of printing as 0.
    /// </summary>
    public decimal? InvoiceTotal { get; set; }
    public decimal? PaidBefore { get; set; }
    public decimal AmountApplied { get; set; }
    public decimal? BalanceAfter { get; set; }
}

/// <summary>The customer's remittance link — account position before/after the payment (v2+).</summary>
public class ReceiptAccount
{
    public decimal BalanceBefore { get; set; }
    public decimal BalanceAfter { get; set; }
}

/// <summary>One unallocated open invoice after the payment — "apply by hand" candidates (v2+).</summary>
public class ReceiptOpenInvoice
{
    public string? InvoiceNumber { get; set; }
    public DateTime? DueAt { get; set; }
    /// <summary>
    /// Non-nullable, so an open invoice always shows a balance figure, 0 when it is missing.
    /// </summary>
    public decimal Balance { get; set; }
}
