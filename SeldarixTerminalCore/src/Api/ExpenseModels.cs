using System.Text.Json.Serialization;

namespace Seldarix.Terminal.Core.Api;

/// <summary>An expense category; also embedded in <see cref="Expense"/>.</summary>
public class ExpenseCategory
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    /// <summary>
    /// A hex colour such as "#64748b"; null when none is set.
    /// </summary>
    public string? Color { get; set; }
    [JsonPropertyName("is_active")] public bool IsActive { get; set; }
}

/// <summary>GET /expense-categories — one page of categories.</summary>
public class ExpenseCategoryListResponse : Paginated<ExpenseCategory>
{
}

/// <summary>Create/update body for an expense category.</summary>
public class UpsertExpenseCategoryRequest
{
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public string? Color { get; set; }
    [JsonPropertyName("is_active")] public bool IsActive { get; set; } = true;
}

/// <summary>GET /expenses — one page of expenses.</summary>
public class ExpenseListResponse : Paginated<Expense>
{
}

/// <summary>
/// Create/update body for an expense. ExpenseDate is a yyyy-MM-dd string; TotalAmount is sent as
/// entered and not derived here from Amount and TaxAmount.
/// </summary>
public class UpsertExpenseRequest
{
    [JsonPropertyName("category_id")]       public string? CategoryId { get; set; }
    [JsonPropertyName("payment_method_id")] public string? PaymentMethodId { get; set; }
    [JsonPropertyName("expense_date")]      public string ExpenseDate { get; set; } = "";
    public decimal Amount { get; set; }
    [JsonPropertyName("tax_amount")]        public decimal TaxAmount { get; set; }
    [JsonPropertyName("total_amount")]      public decimal TotalAmount { get; set; }
    public string? Vendor { get; set; }
    [JsonPropertyName("reference_no")]      public string? ReferenceNo { get; set; }
    public string Description { get; set; } = "";
    public string? Notes { get; set; }
}

/// <summary>Body for PATCH /expenses/{id}/approve.</summary>
public class ApproveExpenseRequest
{
    [JsonPropertyName("review_notes")] public string? ReviewNotes { get; set; }
}
