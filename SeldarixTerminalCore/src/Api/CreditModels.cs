using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Seldarix.Terminal.Core.Api;

/// <summary>
/// Payment — a payment against one invoice.
/// </summary>
public class Payment
{
	public string Id { get; set; } = "";
	[JsonPropertyName("payment_no")] public string? PaymentNo { get; set; }
	public decimal Amount { get; set; }

	/// <summary>
	/// Null when the payment arrives without its method relation.
	/// </summary>
	[JsonPropertyName("payment_method")] public PaymentMethod? PaymentMethod { get; set; }
	[JsonPropertyName("payment_date")] public DateTime? PaymentDate { get; set; }
	[JsonPropertyName("reference_no")] public string? ReferenceNo { get; set; }
	public string? Status { get; set; }

	/// <summary>
	/// Only present for check payments.
	/// </summary>
	[JsonPropertyName("check_payment")] public CheckPayment? CheckPayment { get; set; }
	public Invoice? Invoice { get; set; }

}

/// <summary>
/// CheckPayment — the check details of a check payment.
/// </summary>
public class CheckPayment
{
	[JsonPropertyName("bank_name")] public string? BankName { get; set; }
	[JsonPropertyName("account_name")] public string? AccountName { get; set; }
	[JsonPropertyName("account_number")] public string? AccountNumber { get; set; }
	[JsonPropertyName("check_number")] public string? CheckNumber { get; set; }
	[JsonPropertyName("check_date")] public DateTime? CheckDate { get; set; }
	/// <summary>
	/// Nullable: the check amount can be absent even when check details are present.
	/// </summary>
	[JsonPropertyName("check_amount")] public decimal? CheckAmount { get; set; }
}

/// <summary>
/// CheckCollection — one bank deposit: one or more check slips deposited
/// together, each allocated across one or more invoices. allocations[] are
/// the check payment rows.
/// </summary>
public class CheckCollection
{
	public string Id { get; set; } = "";
	[JsonPropertyName("collection_no")] public string? CollectionNo { get; set; }
	public Customer? Customer { get; set; }
	[JsonPropertyName("bank_name")] public string? BankName { get; set; }
	[JsonPropertyName("account_name")] public string? AccountName { get; set; }
	[JsonPropertyName("account_number")] public string? AccountNumber { get; set; }
	[JsonPropertyName("check_number")] public string? CheckNumber { get; set; }
	[JsonPropertyName("check_date")] public DateTime? CheckDate { get; set; }
	[JsonPropertyName("payment_date")] public DateTime? PaymentDate { get; set; }
	[JsonPropertyName("created_at")] public DateTime? CreatedAt { get; set; }
	[JsonPropertyName("payment_method")] public PaymentMethod? PaymentMethod { get; set; }
	/// <summary>
	/// Invoice totals applied may differ from the deposited checks; Change holds the difference
	/// returned.
	/// </summary>
	[JsonPropertyName("applied_total")] public decimal AppliedTotal { get; set; }
	/// <summary>
	/// Null when the service does not send a face value; use CheckTotal then.
	/// </summary>
	[JsonPropertyName("face_value")] public decimal? FaceValue { get; set; }
	[JsonPropertyName("check_total")] public decimal CheckTotal { get; set; }
	public decimal Change { get; set; }
	[JsonPropertyName("cash_total")] public decimal CashTotal { get; set; }
	[JsonPropertyName("credit_note_total")] public decimal CreditNoteTotal { get; set; }
	[JsonPropertyName("invoice_count")] public int InvoiceCount { get; set; }
	[JsonPropertyName("credit_notes")] public List<CollectionCreditNote> CreditNotes { get; set; } = [];
	/// <summary>
	/// Ids of the payment rows this collection created, matching Allocations.
	/// </summary>
	[JsonPropertyName("payment_ids")] public List<string> PaymentIds { get; set; } = [];
	public List<CheckAllocation> Allocations { get; set; } = [];
}

/// <summary>A credit note applied alongside the check payments.</summary>
public class CollectionCreditNote
{
	public string? Number { get; set; }
	public decimal Amount { get; set; }
}

/// <summary>
/// CheckAllocation — one check payment row of a check collection: the
/// deposited slip toward one invoice.
/// </summary>
public class CheckAllocation
{
	/// <summary>
	/// Key linking this row to a Payment by its Id.
	/// </summary>
	[JsonPropertyName("payment_id")] public string PaymentId { get; set; } = "";
	[JsonPropertyName("payment_no")] public string? PaymentNo { get; set; }
	[JsonPropertyName("invoice_no")] public string? InvoiceNo { get; set; }
	public decimal Amount { get; set; }
	[JsonPropertyName("payment_date")] public DateTime? PaymentDate { get; set; }
	public string? Status { get; set; }
}

// Credit notes envelope: {data: CreditNote[], summary: {total_available}}.
public class CreditNotesResponse
{
	/// <summary>
	/// Notes matching the request filter; Summary covers every matching note, not just this list.
	/// </summary>
	public List<CreditNote> Data { get; set; } = [];

	/// <summary>Sum of remaining_amount over every note matching the filter.</summary>
	public CreditNotesSummary? Summary { get; set; }
}

public class CreditNotesSummary
{
	[JsonPropertyName("total_available")] public decimal TotalAvailable { get; set; }
}

/// <summary>
/// CreditNote — credit toward a customer's account (sales return, billing
/// adjustment).
/// </summary>
public class CreditNote
{
	public string Id { get; set; } = "";

	[JsonPropertyName("credit_note_no")] public string? CreditNoteNo { get; set; }
	[JsonPropertyName("customer_id")] public string? CustomerId { get; set; }
	public Customer? Customer { get; set; }
	public string? Status { get; set; }
	public string? Reason { get; set; }
	[JsonPropertyName("issue_date")] public DateTime? IssueDate { get; set; }

	/// <summary>Null = never expires.</summary>
	[JsonPropertyName("expiry_date")] public DateTime? ExpiryDate { get; set; }

	/// <summary>
	/// Flag is sent by the service, not computed here from ExpiryDate.
	/// </summary>
	[JsonPropertyName("is_expired")] public bool IsExpired { get; set; }
	public decimal Amount { get; set; }
	/// <summary>
	/// Amount still unapplied; Amount is the original credit.
	/// </summary>
	[JsonPropertyName("remaining_amount")] public decimal RemainingAmount { get; set; }
	public List<CreditNoteInvoiceApplication> Applications { get; set; } = [];

	// Applications to POS transactions appear under a separate key.
	[JsonPropertyName("pos_applications")] public List<CreditNotePosApplication> PosApplications { get; set; } = [];
}

/// <summary>Application of a credit note to an invoice.</summary>
public class CreditNoteInvoiceApplication
{
	public string Id { get; set; } = "";
	public Invoice? Invoice { get; set; }

	[JsonPropertyName("amount_applied")] public decimal AmountApplied { get; set; }
	[JsonPropertyName("applied_at")] public DateTime? AppliedAt { get; set; }
	public string? Notes { get; set; }
}

/// <summary>
/// Application of a credit note to a POS transaction — the relation is
/// serialized as "pos_transaction".
/// </summary>
public class CreditNotePosApplication
{
	public string Id { get; set; } = "";

	[JsonPropertyName("pos_transaction")] public PosTransactionRef? PosTransaction { get; set; }

	[JsonPropertyName("amount_applied")] public decimal AmountApplied { get; set; }
	[JsonPropertyName("applied_at")] public DateTime? AppliedAt { get; set; }
}

/// <summary>A POS transaction as linked by credit notes.</summary>
public class PosTransactionRef
{
	[JsonPropertyName("transaction_no")] public string? TransactionNo { get; set; }
}
