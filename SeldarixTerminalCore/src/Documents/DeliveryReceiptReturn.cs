// Seldarix.MobilePOS.Terminal/Core/Documents/DocumentModels/DeliveryReceiptReturn.cs
using System;
using System.Collections.Generic;

namespace Seldarix.Terminal.Core.Documents;

/// <summary>
/// One return entry, all preformatted text; Items defaults to an empty array, so it can be counted
/// without a null check.
/// </summary>
public class DeliveryReceiptReturn
{
    public string ReturnNo { get; init; } = "—";

    public string DateText { get; init; } = "";

    public string ValueText { get; init; } = "";

    /// <summary>
    /// Only reason and credit action are nullable here.
    /// </summary>
    public string? ReasonText { get; init; }

    public string? CreditActionText { get; init; }

    public IReadOnlyList<DeliveryReceiptReturnItem> Items { get; init; } = Array.Empty<DeliveryReceiptReturnItem>();
}
