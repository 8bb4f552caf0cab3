/*
 * One returned line: quantity-and-product text with its value text.
 */
namespace Seldarix.Terminal.Core.Documents;

public class DeliveryReceiptReturnItem
{
    public string QtyProductText { get; init; } = "";
    public string ValueText { get; init; } = "";
}
