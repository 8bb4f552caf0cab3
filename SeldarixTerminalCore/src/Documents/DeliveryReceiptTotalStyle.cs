namespace Seldarix.Terminal.Core.Documents;

/// <summary>
/// How the totals block is emphasized.
/// </summary>
public enum DeliveryReceiptTotalStyle { Normal, Grand, Paid, Balance }
