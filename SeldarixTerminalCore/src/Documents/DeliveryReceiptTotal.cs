/*
 * Totals row: label and value text, plus a style left at its enum default.
 */
namespace Seldarix.Terminal.Core.Documents;

public class DeliveryReceiptTotal
{
    public string Label { get; init; } = "";
    public string Value { get; init; } = "";

    public DeliveryReceiptTotalStyle Style { get; init; }
}
