using System.Text.Json.Serialization;

namespace Seldarix.Terminal.Core.Api;

/// <summary>Manual AR adjustment; the sign of Amount carries its direction.</summary>
public class AdjustmentRequest
{
    public decimal Amount { get; set; }
    public string Description { get; set; } = "";
    public string? Notes { get; set; }
}

/// <summary>POST /credit-notes: a manual credit note. Dates are yyyy-MM-dd.</summary>
public class CreateCreditNoteRequest
{
    [JsonPropertyName("customer_id")] public string CustomerId { get; set; } = "";
    public string Reason { get; set; } = "";
    public decimal Amount { get; set; }
    [JsonPropertyName("issue_date")] public string IssueDate { get; set; } = "";
    [JsonPropertyName("expiry_date")] public string? ExpiryDate { get; set; }
    /// <summary>Empty notes are left out rather than sent as null.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Notes { get; set; }
}

/// <summary>Void requests for a credit note carry the same void_reason as an invoice's.</summary>
public class VoidCreditNoteRequest : VoidInvoiceRequest
{
}
