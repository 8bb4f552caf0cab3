/*
 * A customer's statement as deserialized: totals, balance, and invoice and payment lists that
 * default to empty when their keys are absent.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Seldarix.Terminal.Core.Api;

/// <summary>
/// A customer's statement — invoices, payments and balance.
/// </summary>
public class CustomerStatement
{
	[JsonPropertyName("total_invoiced")] public decimal TotalInvoiced { get; set; }
	[JsonPropertyName("total_paid")] public decimal TotalPaid { get; set; }
	public decimal Balance { get; set; }
	public List<Invoice> Invoices { get; set; } = [];
	public List<Payment> Payments { get; set; } = [];
}
