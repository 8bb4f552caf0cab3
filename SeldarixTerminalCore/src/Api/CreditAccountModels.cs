/*
 * Read models for a customer's credit account: balance and settings, aging buckets, ledger
 * entries, a dated statement and an audit log of setting changes. ArLedgerEntry serves both the
 * recent-entries preview and the full statement, and UserRef names who made an entry or change.
 * When a key is absent, list properties default to empty and nested Account and Summary objects to
 * new instances. Aging and the user refs stay null.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Seldarix.Terminal.Core.Api;

/// <summary>A credit account with its most recent ledger entries.</summary>
public class CreditAccountResponse
{
	public CreditAccount Account { get; set; } = new();
	[JsonPropertyName("recent_entries")] public List<ArLedgerEntry> RecentEntries { get; set; } = [];
}

public class CreditAccount
{
	public string Id { get; set; } = "";

	/// <summary>
	/// Balance and AvailableCredit are read as sent; nothing here derives one from the other or
	/// from CreditLimit.
	/// </summary>
	public decimal Balance { get; set; }

	[JsonPropertyName("available_credit")] public decimal AvailableCredit { get; set; }

	// Editable account settings.
	[JsonPropertyName("credit_limit")] public decimal CreditLimit { get; set; }

	[JsonPropertyName("payment_terms")] public string? PaymentTerms { get; set; }

	[JsonPropertyName("credit_hold")] public bool CreditHold { get; set; }

	// Editable interest settings.
	[JsonPropertyName("interest_rate")] public decimal InterestRate { get; set; }

	[JsonPropertyName("grace_period_days")] public int GracePeriodDays { get; set; }

	/// <summary>
	/// The C# name differs from the JSON key credit_hold_reason, so the attribute, not the property
	/// name, drives the mapping.
	/// </summary>
	[JsonPropertyName("credit_hold_reason")] public string? HoldReason { get; set; }

	public CreditAging? Aging { get; set; }
}

public class CreditAging
{
	public decimal Current { get; set; }
	/// <summary>
	/// The JSON keys begin with digits, which C# identifiers cannot, so each bucket is mapped by
	/// attribute.
	/// </summary>
	[JsonPropertyName("1_30")] public decimal Days1To30 { get; set; }
	[JsonPropertyName("31_60")] public decimal Days31To60 { get; set; }
	[JsonPropertyName("61_90")] public decimal Days61To90 { get; set; }
	[JsonPropertyName("over_90")] public decimal Over90 { get; set; }
}

/// <summary>A ledger entry, shared by the recent_entries preview and a full statement.</summary>
public class ArLedgerEntry
{
	public string Id { get; set; } = "";

	[JsonPropertyName("entry_no")] public string? EntryNo { get; set; }
	[JsonPropertyName("reference_no")] public string? ReferenceNo { get; set; }
	[JsonPropertyName("entry_type")] public string? EntryType { get; set; }
	[JsonPropertyName("transaction_date")] public DateTime? TransactionDate { get; set; }
	public string? Description { get; set; }
	[JsonPropertyName("debit_amount")] public decimal DebitAmount { get; set; }
	[JsonPropertyName("credit_amount")] public decimal CreditAmount { get; set; }
	/// <summary>
	/// Read as sent, not recomputed from the debit and credit amounts.
	/// </summary>
	[JsonPropertyName("running_balance")] public decimal RunningBalance { get; set; }
	[JsonPropertyName("is_void")] public bool IsVoid { get; set; }
	[JsonPropertyName("created_by")] public UserRef? CreatedBy { get; set; }
}

/// <summary>A credit account statement over a date range.</summary>
public class CreditStatement
{
	/// <summary>
	/// From and To stay as the raw strings sent, unlike the DateTime fields on entries, so no
	/// parsing or time-zone shift is applied.
	/// </summary>
	public string? From { get; set; }
	public string? To { get; set; }

	[JsonPropertyName("opening_balance")] public decimal OpeningBalance { get; set; }

	[JsonPropertyName("closing_balance")] public decimal ClosingBalance { get; set; }

	public CreditAccount Account { get; set; } = new();

	public List<ArLedgerEntry> Entries { get; set; } = [];

	public CreditStatementSummary Summary { get; set; } = new();
}

public class CreditStatementSummary
{
	[JsonPropertyName("total_charges")] public decimal TotalCharges { get; set; }
	[JsonPropertyName("total_payments")] public decimal TotalPayments { get; set; }
	[JsonPropertyName("total_interest")] public decimal TotalInterest { get; set; }
	[JsonPropertyName("total_credits")] public decimal TotalCredits { get; set; }
}

/// <summary>A credit-account audit-trail entry.</summary>
public class CreditLog
{
	public string Id { get; set; } = "";
	/// <summary>
	/// Old and new values are strings whatever the type of the changed field.
	/// </summary>
	[JsonPropertyName("field_changed")] public string? FieldChanged { get; set; }
	[JsonPropertyName("old_value")] public string? OldValue { get; set; }
	[JsonPropertyName("new_value")] public string? NewValue { get; set; }
	public string? Reason { get; set; }
	[JsonPropertyName("changed_by")] public UserRef? ChangedBy { get; set; }
	[JsonPropertyName("created_at")] public DateTime? CreatedAt { get; set; }
}
