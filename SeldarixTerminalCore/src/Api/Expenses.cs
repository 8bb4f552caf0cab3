/*
 * Represents an expense as returned by the API, with its amounts, its approval and void-request
 * trail, and nested category, payment method, branch and user references, along with the body for
 * rejecting one. BranchRef is the minimal id-and-name shape used for the branch.
 */
using System.Text.Json.Serialization;

namespace Seldarix.Terminal.Core.Api;

public class BranchRef
{
    public string Id { get; set; } = "";
    public string? Name { get; set; }
}

public class Expense
{
    public string Id { get; set; } = "";
    [JsonPropertyName("expense_no")]       public string? ExpenseNo { get; set; }
    public string? Description { get; set; }
    public decimal Amount { get; set; }
    [JsonPropertyName("tax_amount")]       public decimal TaxAmount { get; set; }
    /// <summary>
    /// All three amounts are read as sent; nothing here checks that TotalAmount equals Amount plus
    /// TaxAmount.
    /// </summary>
    [JsonPropertyName("total_amount")]     public decimal TotalAmount { get; set; }
    [JsonPropertyName("expense_date")]     public DateTime? ExpenseDate { get; set; }
    public string? Vendor { get; set; }
    [JsonPropertyName("reference_no")]     public string? ReferenceNo { get; set; }
    public string? Status { get; set; }
    public string? Notes { get; set; }
    [JsonPropertyName("rejection_reason")] public string? RejectionReason { get; set; }
    [JsonPropertyName("review_notes")]     public string? ReviewNotes { get; set; }
    [JsonPropertyName("approved_at")]      public DateTime? ApprovedAt { get; set; }
    /// <summary>
    /// Void state lives in its own fields beside Status, so an expense can carry an approval status
    /// and a separate void request with its own requester, authoriser and times.
    /// </summary>
    [JsonPropertyName("void_status")]      public string? VoidStatus { get; set; }
    [JsonPropertyName("void_reason")]      public string? VoidReason { get; set; }
    [JsonPropertyName("void_requested_at")]public DateTime? VoidRequestedAt { get; set; }
    [JsonPropertyName("void_authorized_at")]public DateTime? VoidAuthorizedAt { get; set; }

    // Embedded refs
    public ExpenseCategory? Category { get; set; }
    [JsonPropertyName("payment_method")]   public PaymentMethod? PaymentMethod { get; set; }
    public BranchRef? Branch { get; set; }
    [JsonPropertyName("created_by")]       public UserRef? CreatedBy { get; set; }
    [JsonPropertyName("approved_by")]      public UserRef? ApprovedBy { get; set; }
    [JsonPropertyName("void_requested_by")]public UserRef? VoidRequestedBy { get; set; }
    [JsonPropertyName("void_authorized_by")]public UserRef? VoidAuthorizedBy { get; set; }
}

public class RejectExpenseRequest
{
    /// <summary>
    /// Has no JsonPropertyName, so its key follows the property name and serializer options, unlike
    /// the snake_case keys above.
    /// </summary>
    public string Reason { get; set; } = "";
}
