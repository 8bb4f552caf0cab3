using Seldarix.Terminal.Core.Api;

namespace Seldarix.Terminal.App.ViewModels;

/// <summary>How an order was completed and paid.</summary>
public record CompleteOrderResult(
    bool IsPosRoute,
    decimal ShippingAmount,
    string? Notes,
    string PaymentMethodId,
    bool PaymentIsCash,
    decimal AmountTendered,
    decimal PaymentAmount,
    decimal ChangeAmount,
    string? ReferenceNo,
    BankDetailsPayload? BankDetails,
    IReadOnlyList<CreditApplicationPayload> CreditApplications,
    decimal CreditApplied,
    // Credit notes consumed as tender, with the amount each contributed.
    IReadOnlyList<CreditNoteApplication> CreditNoteApplications);
